using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using O365Comm.Columns;
using O365Comm.Data;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    /// <summary>
    /// Connector for one SharePoint list or library of a site: its type, schema (fields), views
    /// and content types, and the reads of its items. The container is the Site.
    /// </summary>
    public class List : BaseConnector
    {
        #region Enums

        /// <summary>
        /// The list template (SharePoint's BaseTemplate number).
        /// </summary>
        public enum ListTypes
        {
            Unknown = -1,
            GenericList = 100,
            DocumentLibrary = 101,
            Survey = 102,
            Hyperlinks = 103,
            Announcements = 104,
            Contacts = 105,
            Events = 106,
            Tasks = 107,
            DiscussionBoard = 108,
            PictureLibrary = 109,
            IssueTracking = 1100
        }

        #endregion

        #region Constants

        private const string cListsApi = "_api/web/lists";
        private const string cFieldsApi = "fields";
        private const string cViewsApi = "views";
        private const string cItemsApi = "items";
        private const string cGetItemsApi = "getitems";

        private const string cListExpand = "?$expand=RootFolder,ContentTypes";
        private const string cItemExpand = "?$expand=FieldValuesAsText,ContentType,AttachmentFiles";

        /// <summary>The entries of a feed, without the inline entries of expanded properties.</summary>
        private const string cFeedEntriesPath = "/atom:feed/atom:entry";
        private const string cRootFolderPath =
            "./atom:link[@title='RootFolder']/m:inline/atom:entry/atom:content/m:properties/d:ServerRelativeUrl";
        private const string cContentTypesPath = "./atom:link[@title='ContentTypes']/m:inline/atom:feed/atom:entry";

        private const string cBaseTemplate = "BaseTemplate";
        private const string cListItemEntityTypeFullName = "ListItemEntityTypeFullName";
        private const string cStringId = "StringId";
        private const string cInternalName = "InternalName";
        private const string cTitle = "Title";
        private const string cEntityPropertyName = "EntityPropertyName";
        private const string cUniqueId = "UniqueId";

        /// <summary>Tasks keep their description in the Body column.</summary>
        private const string cTaskDescription = "Body";

        private const string cCamlQueryType = "SP.CamlQuery";
        private const string cScopeRecursiveAll = "RecursiveAll";
        private const string cScopeRecursive = "Recursive";

        /// <summary>
        /// Fields every item read needs (file and folder handling, identification), added to an
        /// explicit list of view fields.
        /// </summary>
        private static readonly string[] cMandatoryViewFields = { cFileRef, cFileLeafRef, cFSObjType, cUniqueId, cItemID };

        #endregion

        #region Fields

        private ListTypes mListType = ListTypes.Unknown;
        private string mRootPath = string.Empty;
        private string mMetaDataType = string.Empty;
        private int mLCID = Columns.Factory.cUnknownLCID;
        private Dictionary<string, BaseColumn> mSchema = new Dictionary<string, BaseColumn>();
        private IReadOnlyDictionary<string, BaseColumn> mReadOnlySchema =
            new ReadOnlyDictionary<string, BaseColumn>(new Dictionary<string, BaseColumn>());
        private Dictionary<string, string> mColumnTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private List<FieldSwitch> mFieldSwitches = new List<FieldSwitch>();
        private List<View> mViews = new List<View>();
        private Dictionary<string, string> mContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Constructors

        /// <summary>
        /// A list of a site, known by its title or its id (a GUID). Read() fetches its data.
        /// </summary>
        /// <param name="activityReporter">Activity monitoring of the library's caller.</param>
        /// <param name="container">The site holding the list.</param>
        /// <param name="id">The title of the list, or its GUID.</param>
        public List(IActivityReporter activityReporter, BaseConnector container, string id)
            : base(activityReporter, container, id)
        {
            System.Guid guid;
            if (!string.IsNullOrEmpty(id) && !System.Guid.TryParse(id.Trim(), out guid))
            {
                mDisplayName = id;
            }

            RestID = buildListApi(container?.Uri, id);
            if (RestID == null)
            {
                Logger.LogError("List '" + id + "' has no site or no id.");
            }
        }

        /// <summary>
        /// A list read from its Atom entry (SP.List). Read() fetches the rest of its data.
        /// </summary>
        public List(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
            : base(activityReporter, container, node)
        {
        }

        #endregion

        #region Properties

        /// <summary>The list template; Unknown until the list is read, or for other templates.</summary>
        public ListTypes ListType
        {
            get { return mListType; }
        }

        /// <summary>The server relative URL of the list's root folder ("/sites/demo/Shared Documents").</summary>
        public string RootPath
        {
            get { return mRootPath; }
        }

        /// <summary>The fields of the list keyed by internal name; empty until the list is read.</summary>
        public IReadOnlyDictionary<string, BaseColumn> Schema
        {
            get { return mReadOnlySchema; }
        }

        /// <summary>The __metadata type of the list's items (ListItemEntityTypeFullName).</summary>
        public string MetaDataType
        {
            get { return mMetaDataType; }
        }

        /// <summary>The column that holds an item's description for this type of list.</summary>
        public string DescriptionColumnName
        {
            get
            {
                switch (mListType)
                {
                    case ListTypes.IssueTracking:
                        return IssuesData.cDescription;
                    case ListTypes.Announcements:
                        return AnnouncementData.cDescription;
                    case ListTypes.DiscussionBoard:
                        return DiscussionData.cBody;
                    case ListTypes.Tasks:
                        return cTaskDescription;
                    case ListTypes.Hyperlinks:
                        return HyperlinksData.cDescription;
                    default:
                        return ImagingData.cDescription;
                }
            }
        }

        /// <summary>One field switch per schema field (SPName is the internal name).</summary>
        public IEnumerable<FieldSwitch> FieldSwitches
        {
            get { return mFieldSwitches; }
        }

        /// <summary>The views of the list; empty until the list is read.</summary>
        public List<View> Views
        {
            get { return mViews; }
        }

        /// <summary>
        /// The page of the list's default view; the root folder when there is no default view.
        /// </summary>
        public override Uri DisplayUri
        {
            get
            {
                View defaultView = mViews.FirstOrDefault(v => v != null && v.IsDefault && !string.IsNullOrEmpty(v.ServerRelativeUrl));
                Uri result = defaultView?.DisplayUri;
                return result ?? base.DisplayUri;
            }
        }

        #endregion

        #region build

        /// <summary>
        /// Reads the list's entry: the common values, the template, the item type, the root
        /// folder and the content types (when expanded).
        /// </summary>
        protected override void build()
        {
            Logger.EnteringMethod();

            base.build();

            if (_xmlNode == null)
            {
                Logger.ExitingMethod(false, "_node is not exists.");
                return;
            }

            string baseTemplate = findValue(cEntryPropertiesPath + cBaseTemplate);
            if (!string.IsNullOrEmpty(baseTemplate))
            {
                mListType = parseListType(baseTemplate);
            }

            string metaDataType = findValue(cEntryPropertiesPath + cListItemEntityTypeFullName);
            if (!string.IsNullOrEmpty(metaDataType))
            {
                mMetaDataType = metaDataType;
            }

            int lcid;
            if (int.TryParse(findValue(cEntryPropertiesPath + Columns.Factory.cLCID), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out lcid))
            {
                mLCID = lcid;
            }

            string rootPath = findValue(cRootFolderPath);
            if (!string.IsNullOrEmpty(rootPath))
            {
                mRootPath = rootPath;
                mServerRelativeUrl = rootPath;
            }

            XmlNodeList contentTypeNodes = IO.SelectNodes(_xmlNode, cContentTypesPath);
            if (contentTypeNodes != null && contentTypeNodes.Count > 0)
            {
                var contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlNode contentTypeNode in contentTypeNodes)
                {
                    string stringId = findXmlValue(contentTypeNode, cEntryPropertiesPath + cStringId);
                    string name = findXmlValue(contentTypeNode, cEntryPropertiesPath + cName);
                    if (!string.IsNullOrEmpty(stringId) && !string.IsNullOrEmpty(name))
                    {
                        contentTypes[stringId] = name;
                    }
                }
                mContentTypes = contentTypes;
            }

            Logger.ExitingMethod();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the list from the server: the list entity (with its root folder and content
        /// types), then its fields (the schema and field switches) and its views.
        /// </summary>
        /// <returns>True when everything was read.</returns>
        public bool Read()
        {
            Logger.EnteringMethod();
            Message = "read List";
            mSuccess = true;

            try
            {
                if (string.IsNullOrEmpty(RestID))
                {
                    throw new InvalidOperationException("The list has no REST address.");
                }

                var auth = AuthorizationsManager.GetAuthorization(Uri);

                Uri listApi = new Uri(RestID + cListExpand);
                XmlDocument listDocument = IO.Get(auth, listApi);
                if (listDocument?.DocumentElement == null)
                {
                    throw new InvalidOperationException("The list gave no answer: " + listApi);
                }
                _xmlNode = listDocument.DocumentElement;
                build();

                readSchema(IO.Get(auth, General.AppendUriPath(RestID, cFieldsApi)));

                readViews(IO.Get(auth, General.AppendUriPath(RestID, cViewsApi)));

                Successful();
            }
            catch (Exception e)
            {
                handleException(e);
            }

            Logger.ExitingMethod(mSuccess);
            return mSuccess;
        }

        /// <summary>
        /// The name of the list content type with the given id (a content type StringId such as
        /// an item's ContentTypeId). An id derived from a list content type gives that content
        /// type's name. Empty when unknown.
        /// </summary>
        public string GetContentType(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return string.Empty;
            }

            string id = ids.Trim();
            string name;
            if (mContentTypes.TryGetValue(id, out name))
            {
                return name;
            }

            // The nearest ancestor among the list's content types: the longest id that starts
            // the given one.
            string result = string.Empty;
            int bestLength = 0;
            foreach (KeyValuePair<string, string> contentType in mContentTypes)
            {
                if (contentType.Key.Length > bestLength && id.StartsWith(contentType.Key, StringComparison.OrdinalIgnoreCase))
                {
                    bestLength = contentType.Key.Length;
                    result = contentType.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Whether the schema has the column (see FindSchemaColumn).
        /// </summary>
        public bool SchemaContainsColumn(string columnName, bool alsoByOtherNames)
        {
            return FindSchemaColumn(columnName, alsoByOtherNames) != null;
        }

        /// <summary>
        /// The schema column with the given internal name; with alsoByOtherNames, else the column
        /// with that entity (REST property) name, else the column with that title
        /// (case-insensitive). Null when none.
        /// </summary>
        public BaseColumn FindSchemaColumn(string columnName, bool alsoByOtherNames)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                return null;
            }

            Dictionary<string, BaseColumn> schema = mSchema;
            BaseColumn column;
            if (schema.TryGetValue(columnName, out column))
            {
                return column;
            }

            if (alsoByOtherNames)
            {
                column = schema.Values.FirstOrDefault(c => c != null && c.EntityName == columnName);
                if (column != null)
                {
                    return column;
                }

                string internalName;
                if (mColumnTitles.TryGetValue(columnName, out internalName) && schema.TryGetValue(internalName, out column))
                {
                    return column;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads one item by its id (items(id), with its text values, content type and
        /// attachments). Errors (such as SPException for a missing item) are logged and thrown.
        /// </summary>
        /// <param name="cancellationToken">Cancels the read.</param>
        /// <param name="id">The item id (its ID field).</param>
        /// <param name="viewId">
        /// Optional id or title of a view of this list whose fields become the item's
        /// RequiredFields when viewFields is empty; empty for none.
        /// </param>
        /// <param name="viewFields">The fields the caller needs (comma separated), kept in the item's RequiredFields.</param>
        /// <returns>The item (a File or Folder where the entry says so).</returns>
        public async Task<Item> ReadItemAsync(CancellationToken cancellationToken, string id, string viewId, string viewFields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Argument can't be empty!", nameof(id));
            }

            Item item = null;
            Uri api = null;
            try
            {
                if (string.IsNullOrEmpty(RestID))
                {
                    throw new InvalidOperationException("The list has no REST address.");
                }

                var auth = AuthorizationsManager.GetAuthorization(Uri);
                api = General.AppendUriPath(RestID, cItemsApi + "(" + Uri.EscapeDataString(id.Trim()) + ")" + cItemExpand);

                XmlDocument document = await IO.GetAsync(auth, api, cancellationToken).ConfigureAwait(false);
                XmlNode entry = document?.DocumentElement;
                if (entry != null)
                {
                    item = Factory.CreateItem(this, entry);
                }

                if (item != null)
                {
                    item.RequiredFields = requiredFields(viewId, viewFields);
                }
                else
                {
                    Logger.LogError(api, "Read item operation failed.");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogException(api ?? Uri, e);
                throw;
            }

            return item;
        }

        /// <summary>
        /// Reads the items a CAML query selects (getitems, with their text values, content types
        /// and attachments). Items inside a folder that is also in the result are put in that
        /// folder's SubItems; the others are returned. A server error is thrown as the
        /// SPException IO.ThrowIfError raises.
        /// </summary>
        /// <param name="cancellationToken">Cancels the read.</param>
        /// <param name="requestParams">
        /// The query (conditions, order, recursion, row limit), the view (its fields, and its
        /// query when there is none), the view fields and the folder (a name under the root
        /// folder, or a server relative URL) to read.
        /// </param>
        public async Task<List<Item>> ReadItemsAsync(CancellationToken cancellationToken, RequestParams requestParams)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequestParams parameters = requestParams ?? new RequestParams();

            Uri api = null;
            try
            {
                if (string.IsNullOrEmpty(RestID))
                {
                    throw new InvalidOperationException("The list has no REST address.");
                }

                var auth = AuthorizationsManager.GetAuthorization(Uri);

                View view = null;
                if (parameters.HasViewId)
                {
                    view = await findViewAsync(auth, parameters.ViewId, cancellationToken).ConfigureAwait(false);
                    if (view == null)
                    {
                        Logger.LogError(Uri, "View '" + parameters.ViewId + "' not found; the items are read without it.");
                    }
                }

                string body = buildCamlQueryBody(parameters, view);
                api = General.AppendUriPath(RestID, cGetItemsApi + cItemExpand);

                XmlDocument document = await IO.PostAsync(auth, Uri, api, body, null, cancellationToken).ConfigureAwait(false);
                if (document == null)
                {
                    throw new InvalidOperationException("Read items operation failed.");
                }
                IO.ThrowIfError(document, api);

                var items = new List<Item>();
                XmlNodeList entries = IO.SelectNodes(document, cFeedEntriesPath);
                if (entries != null)
                {
                    foreach (XmlNode entry in entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Item item = Factory.CreateItem(this, entry);
                        if (item != null)
                        {
                            items.Add(item);
                        }
                    }
                }

                return nestItems(items);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogException(api ?? Uri, e);
                throw;
            }
        }

        /// <summary>
        /// The item with the given server relative URL (FileRef, case-insensitive), searched
        /// depth-first through the items and their SubItems; null when none.
        /// </summary>
        public static Item FindItemByFileReference(IEnumerable<Item> items, string fileReference)
        {
            if (items == null || string.IsNullOrEmpty(fileReference))
            {
                return null;
            }

            foreach (Item item in items)
            {
                if (item == null)
                {
                    continue;
                }
                if (string.Equals(item.FileReference, fileReference, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
                Item found = FindItemByFileReference(item.SubItems, fileReference);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the schema, the titles and the field switches from the fields feed.
        /// </summary>
        private void readSchema(XmlDocument fieldsDocument)
        {
            var schema = new Dictionary<string, BaseColumn>();
            var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var fieldSwitches = new List<FieldSwitch>();

            XmlNodeList entries = fieldsDocument != null ? IO.SelectNodes(fieldsDocument, cFeedEntriesPath) : null;
            if (entries != null)
            {
                foreach (XmlNode entry in entries)
                {
                    BaseColumn column = null;
                    try
                    {
                        column = Columns.Factory.CreateColumn(entry);
                    }
                    catch (Exception e)
                    {
                        // One field the columns cannot read does not stop the list.
                        Logger.LogException(Uri, e);
                    }
                    if (column == null)
                    {
                        continue;
                    }

                    string internalName = findXmlValue(entry, cEntryPropertiesPath + cInternalName);
                    string name = !string.IsNullOrEmpty(column.Name) ? column.Name : internalName;
                    if (string.IsNullOrEmpty(name) || schema.ContainsKey(name))
                    {
                        continue;
                    }
                    schema.Add(name, column);

                    string title = findXmlValue(entry, cEntryPropertiesPath + cTitle);
                    if (!string.IsNullOrEmpty(title) && !titles.ContainsKey(title))
                    {
                        titles.Add(title, name);
                    }

                    string typeAsString = findXmlValue(entry, cEntryPropertiesPath + Columns.Factory.cTypeAsString);
                    string entityName = findXmlValue(entry, cEntryPropertiesPath + cEntityPropertyName);
                    if (string.IsNullOrEmpty(entityName))
                    {
                        entityName = !string.IsNullOrEmpty(column.EntityName) ? column.EntityName : name;
                    }

                    fieldSwitches.Add(new FieldSwitch(title, name, title, typeAsString, entityName, mLCID));
                }
            }

            mSchema = schema;
            mReadOnlySchema = new ReadOnlyDictionary<string, BaseColumn>(schema);
            mColumnTitles = titles;
            mFieldSwitches = fieldSwitches;
        }

        /// <summary>
        /// Builds the views from the views feed.
        /// </summary>
        private void readViews(XmlDocument viewsDocument)
        {
            var views = new List<View>();

            XmlNodeList entries = viewsDocument != null ? IO.SelectNodes(viewsDocument, cFeedEntriesPath) : null;
            if (entries != null)
            {
                foreach (XmlNode entry in entries)
                {
                    views.Add(new View(ActivityReporter, this, entry));
                }
            }

            mViews = views;
        }

        /// <summary>
        /// A view of this list by id (GUID) or title: one already read, else read from the server.
        /// </summary>
        private async Task<View> findViewAsync(REST.Authorization auth, string viewId, CancellationToken cancellationToken)
        {
            string wanted = viewId.Trim();
            System.Guid guid;
            bool isGuid = System.Guid.TryParse(wanted, out guid);

            View view = isGuid
                ? mViews.FirstOrDefault(v => v != null && sameGuid(v.ID, guid))
                : mViews.FirstOrDefault(v => v != null && string.Equals(v.DisplayName, wanted, StringComparison.OrdinalIgnoreCase));
            if (view != null)
            {
                return view;
            }

            string path = isGuid
                ? cViewsApi + "(guid'" + guid.ToString("D") + "')"
                : cViewsApi + "/getbytitle('" + escapeODataLiteral(wanted) + "')";
            XmlDocument document = await IO.GetAsync(auth, General.AppendUriPath(RestID, path), cancellationToken)
                .ConfigureAwait(false);
            if (document?.DocumentElement != null)
            {
                view = new View(ActivityReporter, this, document.DocumentElement);
            }
            return view;
        }

        /// <summary>
        /// The fields kept as an item's RequiredFields: the caller's, else those of the view.
        /// </summary>
        private string requiredFields(string viewId, string viewFields)
        {
            if (!string.IsNullOrEmpty(viewFields))
            {
                return viewFields;
            }
            if (!string.IsNullOrEmpty(viewId))
            {
                string wanted = viewId.Trim();
                System.Guid guid;
                bool isGuid = System.Guid.TryParse(wanted, out guid);
                View view = isGuid
                    ? mViews.FirstOrDefault(v => v != null && sameGuid(v.ID, guid))
                    : mViews.FirstOrDefault(v => v != null && string.Equals(v.DisplayName, wanted, StringComparison.OrdinalIgnoreCase));
                if (view != null)
                {
                    return string.Join(",", view.FieldNames);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The JSON body of getitems: an SP.CamlQuery with the ViewXml and, when a folder is
        /// asked for, its server relative URL.
        /// </summary>
        private string buildCamlQueryBody(RequestParams parameters, View view)
        {
            var camlQuery = new JObject(
                new JProperty("__metadata", new JObject(new JProperty("type", cCamlQueryType))),
                new JProperty("ViewXml", buildViewXml(parameters, view)));

            string folder = folderServerRelativeUrl(parameters);
            if (!string.IsNullOrEmpty(folder))
            {
                camlQuery.Add(new JProperty("FolderServerRelativeUrl", folder));
            }

            return new JObject(new JProperty("query", camlQuery)).ToString();
        }

        /// <summary>
        /// The CAML View: scope, query, view fields and row limit. Without view fields (none
        /// given and no view) the ViewFields element is left out, so that every field comes back.
        /// </summary>
        private string buildViewXml(RequestParams parameters, View view)
        {
            Query query = parameters.Query;

            var fields = new List<string>();
            if (parameters.HasCustomViewFields)
            {
                fields.AddRange(parameters.CustomViewFields.Split(',').Select(f => f.Trim()));
            }
            else if (view != null)
            {
                fields.AddRange(view.FieldNames);
            }
            fields = fields.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.Ordinal).ToList();
            if (fields.Count > 0 && (query?.IncludeMandatoryColumns ?? true))
            {
                foreach (string mandatoryField in cMandatoryViewFields)
                {
                    if (!fields.Contains(mandatoryField))
                    {
                        fields.Add(mandatoryField);
                    }
                }
            }

            string scope = null;
            if (query != null)
            {
                scope = query.IsRecursive ? cScopeRecursiveAll : null;
            }
            else if (view != null && view.IsFlatView)
            {
                scope = cScopeRecursive;
            }

            string innerQuery = query != null ? query.ToInnerCaml(true) : (view?.Query ?? string.Empty);

            int rowLimit = query != null ? query.RowLimit : (view != null ? view.RowLimit : 0);

            using (var stringWriter = new System.IO.StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = new XmlTextWriter(stringWriter))
                {
                    writer.WriteStartElement("View");
                    if (scope != null)
                    {
                        writer.WriteAttributeString("Scope", scope);
                    }

                    writer.WriteStartElement("Query");
                    writer.WriteRaw(innerQuery ?? string.Empty);
                    writer.WriteFullEndElement();

                    if (fields.Count > 0)
                    {
                        writer.WriteStartElement("ViewFields");
                        foreach (string field in fields)
                        {
                            writer.WriteStartElement(cFieldRef);
                            writer.WriteAttributeString(cName, field);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }

                    if (rowLimit > 0)
                    {
                        writer.WriteElementString("RowLimit", rowLimit.ToString(CultureInfo.InvariantCulture));
                    }

                    writer.WriteEndElement();
                    writer.Flush();
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// The folder to read: a name starting with "/" is a server relative URL, any other name
        /// is under the list's root folder. Null when no folder is asked for.
        /// </summary>
        private string folderServerRelativeUrl(RequestParams parameters)
        {
            if (!parameters.HasFolderName)
            {
                return null;
            }

            string folderName = parameters.FolderName.Trim();
            string result = folderName.StartsWith("/")
                ? folderName.TrimEnd('/')
                : (RootPath ?? string.Empty).TrimEnd('/') + "/" + folderName.Trim('/');
            return result.Length > 0 ? result : null;
        }

        /// <summary>
        /// Puts the items whose parent folder is a folder item of the same result into that
        /// folder's SubItems, with the folder as their container (Item.RootPath, DisplayUri and
        /// ContainingList walk up through it), and returns the others.
        /// </summary>
        private static List<Item> nestItems(List<Item> items)
        {
            var folders = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (Item item in items)
            {
                string fileReference = item.FileReference;
                if (item.CanContainSubItems && !string.IsNullOrEmpty(fileReference) && !folders.ContainsKey(fileReference))
                {
                    folders.Add(fileReference, item);
                }
            }

            var result = new List<Item>();
            foreach (Item item in items)
            {
                Item parent = null;
                string parentReference = parentFileReference(item.FileReference);
                if (parentReference != null && folders.TryGetValue(parentReference, out parent) && !ReferenceEquals(parent, item))
                {
                    item.Container = parent;
                    parent.SubItems.Add(item);
                }
                else
                {
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// The FileRef without its last segment; null when it has none.
        /// </summary>
        private static string parentFileReference(string fileReference)
        {
            if (string.IsNullOrEmpty(fileReference))
            {
                return null;
            }
            int position = fileReference.TrimEnd('/').LastIndexOf('/');
            return position > 0 ? fileReference.Substring(0, position) : null;
        }

        private static ListTypes parseListType(string baseTemplate)
        {
            int template;
            if (int.TryParse(baseTemplate, NumberStyles.Integer, CultureInfo.InvariantCulture, out template)
                && Enum.IsDefined(typeof(ListTypes), template))
            {
                return (ListTypes)template;
            }
            return ListTypes.Unknown;
        }

        private static bool sameGuid(string text, System.Guid guid)
        {
            System.Guid other;
            return !string.IsNullOrEmpty(text) && System.Guid.TryParse(text.Trim(), out other) && other == guid;
        }

        /// <summary>
        /// The REST URL of a list of the site: lists(guid'G') for a GUID, else
        /// lists/getbytitle('T'). Null without a site or an id.
        /// </summary>
        private static string buildListApi(Uri siteUri, string id)
        {
            if (siteUri == null || string.IsNullOrEmpty(id))
            {
                return null;
            }

            System.Guid guid;
            string path = System.Guid.TryParse(id.Trim(), out guid)
                ? cListsApi + "(guid'" + guid.ToString("D") + "')"
                : cListsApi + "/getbytitle('" + escapeODataLiteral(id) + "')";
            return General.AppendUriPath(siteUri, path).AbsoluteUri;
        }

        /// <summary>
        /// A text for a quoted OData literal in a URL path: single quotes doubled, and the
        /// characters a Uri would take as an escape, a query or a fragment escaped.
        /// </summary>
        private static string escapeODataLiteral(string text)
        {
            return text.Replace("'", "''").Replace("%", "%25").Replace("#", "%23").Replace("?", "%3F");
        }

        #endregion
    }
}

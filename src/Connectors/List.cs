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

        private const string cRootFolderPath =
            "./atom:link[@title='RootFolder']/m:inline/atom:entry/atom:content/m:properties/d:ServerRelativeUrl";
        private const string cContentTypesPath = "./atom:link[@title='ContentTypes']/m:inline/atom:feed/atom:entry";

        private const string cBaseTemplate = "BaseTemplate";
        private const string cListItemEntityTypeFullName = "ListItemEntityTypeFullName";
        private const string cStringId = "StringId";
        private const string cUniqueId = "UniqueId";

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
        private ReadOnlyDictionary<string, BaseColumn> mSchema =
            new ReadOnlyDictionary<string, BaseColumn>(new Dictionary<string, BaseColumn>());
        private List<FieldSwitch> mFieldSwitches = new List<FieldSwitch>();
        private List<View> mViews = new List<View>();

        /// <summary>The names of the list's content types, keyed by their StringId.</summary>
        private Dictionary<string, string> mContentTypes = new Dictionary<string, string>();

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
            string path = System.Guid.TryParse(id, out guid)
                ? cListsApi + "(guid'" + guid.ToString("D") + "')"
                : cListsApi + "/getbytitle('" + id.Replace("'", "''") + "')";
            RestID = General.AppendUriPath(Uri, path).AbsoluteUri;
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
            get { return mSchema; }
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
                    case ListTypes.Hyperlinks:
                        return HyperlinksData.cDescription;
                    case ListTypes.Announcements:
                    case ListTypes.DiscussionBoard:
                    case ListTypes.Tasks:
                        return BaseData.cDescription;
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

        /// <summary>The page of the list's default view; null until the list is read.</summary>
        public override Uri DisplayUri
        {
            get { return mViews.FirstOrDefault(v => v.IsDefault)?.DisplayUri; }
        }

        #endregion

        #region build

        /// <summary>
        /// Reads the list's entry: the common values, the template, the item type, the root
        /// folder and the content types.
        /// </summary>
        protected override void build()
        {
            base.build();

            if (_xmlNode == null)
            {
                return;
            }

            int template;
            int.TryParse(findValue(cEntryPropertiesPath + cBaseTemplate), NumberStyles.Integer, CultureInfo.InvariantCulture, out template);
            mListType = Enum.IsDefined(typeof(ListTypes), template) ? (ListTypes)template : ListTypes.Unknown;

            mMetaDataType = findValue(cEntryPropertiesPath + cListItemEntityTypeFullName);

            mRootPath = findValue(cRootFolderPath);
            mServerRelativeUrl = mRootPath;

            var contentTypes = new Dictionary<string, string>();
            foreach (XmlNode contentType in IO.SelectNodes(_xmlNode, cContentTypesPath))
            {
                contentTypes[findXmlValue(contentType, cEntryPropertiesPath + cStringId)] =
                    findXmlValue(contentType, cEntryPropertiesPath + cName);
            }
            mContentTypes = contentTypes;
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
            return readEntry(new Uri(RestID + cListExpand), auth =>
            {
                readSchema(IO.Get(auth, General.AppendUriPath(RestID, cFieldsApi)));
                mViews = feedEntries(IO.Get(auth, General.AppendUriPath(RestID, cViewsApi)))
                    .Select(entry => new View(ActivityReporter, this, entry))
                    .ToList();
            });
        }

        /// <summary>
        /// The name of the list content type with the given id (a content type StringId such as
        /// an item's ContentTypeId), or of the nearest list content type it derives from (the
        /// longest StringId that starts it). Empty when unknown.
        /// </summary>
        public string GetContentType(string contentTypeId)
        {
            return mContentTypes
                .Where(contentType => contentTypeId.StartsWith(contentType.Key, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(contentType => contentType.Key.Length)
                .Select(contentType => contentType.Value)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Whether the schema has the column (see FindSchemaColumn).
        /// </summary>
        public bool SchemaContainsColumn(string columnName, bool alsoByTitle)
        {
            return FindSchemaColumn(columnName, alsoByTitle) != null;
        }

        /// <summary>
        /// The schema column with the given internal name; with alsoByTitle, else the first
        /// column with that title (case-insensitive). Null when none.
        /// </summary>
        public BaseColumn FindSchemaColumn(string columnName, bool alsoByTitle)
        {
            BaseColumn column;
            if (!mSchema.TryGetValue(columnName, out column) && alsoByTitle)
            {
                FieldSwitch field = mFieldSwitches.FirstOrDefault(
                    f => string.Equals(f.DisplayName, columnName, StringComparison.OrdinalIgnoreCase));
                column = field != null ? mSchema[field.SPName] : null;
            }
            return column;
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
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Argument can't be empty!", nameof(id));
            }

            Uri api = General.AppendUriPath(RestID, cItemsApi + "(" + id + ")" + cItemExpand);
            try
            {
                XmlDocument document = await IO.GetAsync(AuthorizationsManager.GetAuthorization(Uri), api, cancellationToken)
                    .ConfigureAwait(false);
                Item item = Factory.CreateItem(this, document.DocumentElement);
                if (item != null)
                {
                    View view = findView(viewId);
                    item.RequiredFields = string.IsNullOrEmpty(viewFields) && view != null
                        ? string.Join(",", view.FieldNames)
                        : viewFields;
                }
                return item;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Logger.LogException(api, e);
                throw;
            }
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
            Uri api = General.AppendUriPath(RestID, cGetItemsApi + cItemExpand);
            try
            {
                string body = buildCamlQueryBody(requestParams, findView(requestParams.ViewId));
                XmlDocument document = await IO.PostAsync(AuthorizationsManager.GetAuthorization(Uri), Uri, api, body, null, cancellationToken)
                    .ConfigureAwait(false);
                if (document == null)
                {
                    throw new InvalidOperationException("Read items operation failed.");
                }
                IO.ThrowIfError(document, api);

                return nestItems(feedEntries(document).Select(entry => Factory.CreateItem(this, entry)).ToList());
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Logger.LogException(api, e);
                throw;
            }
        }

        /// <summary>
        /// The item with the given server relative URL (FileRef, case-insensitive), searched
        /// depth-first through the items and their SubItems; null when none.
        /// </summary>
        public static Item FindItemByFileReference(IEnumerable<Item> items, string fileReference)
        {
            foreach (Item item in items)
            {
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
        /// Builds the schema (keyed by internal name) and one field switch per field from the
        /// fields feed.
        /// </summary>
        private void readSchema(XmlDocument fieldsDocument)
        {
            var schema = new Dictionary<string, BaseColumn>();
            var fieldSwitches = new List<FieldSwitch>();

            foreach (XmlNode entry in feedEntries(fieldsDocument))
            {
                BaseColumn column = Columns.Factory.CreateColumn(entry);
                string title = findXmlValue(entry, cEntryPropertiesPath + cTitle);
                string typeAsString = findXmlValue(entry, cEntryPropertiesPath + Columns.Factory.cTypeAsString);

                schema.Add(column.Name, column);
                fieldSwitches.Add(new FieldSwitch(title, column.Name, title, typeAsString, column.EntityName, Columns.Factory.cUnknownLCID));
            }

            mSchema = new ReadOnlyDictionary<string, BaseColumn>(schema);
            mFieldSwitches = fieldSwitches;
        }

        /// <summary>
        /// The view of this list with the given id (GUID) or title; null when there is none.
        /// </summary>
        private View findView(string viewId)
        {
            if (string.IsNullOrEmpty(viewId))
            {
                return null;
            }
            return mViews.FirstOrDefault(v => string.Equals(v.ID, viewId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(v.DisplayName, viewId, StringComparison.OrdinalIgnoreCase));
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
                fields.AddRange(cMandatoryViewFields.Except(fields).ToList());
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
                    writer.WriteRaw(innerQuery);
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
            return folderName.StartsWith("/")
                ? folderName.TrimEnd('/')
                : RootPath.TrimEnd('/') + "/" + folderName.Trim('/');
        }

        /// <summary>
        /// Puts the items whose parent folder is a folder item of the same result into that
        /// folder's SubItems, with the folder as their container (Item.RootPath, DisplayUri and
        /// ContainingList walk up through it), and returns the others.
        /// </summary>
        private static List<Item> nestItems(List<Item> items)
        {
            Dictionary<string, Item> folders = items
                .Where(item => item.CanContainSubItems)
                .ToDictionary(item => item.FileReference, StringComparer.OrdinalIgnoreCase);

            var result = new List<Item>();
            foreach (Item item in items)
            {
                Item parent;
                int position = item.FileReference.LastIndexOf('/');
                if (position > 0 && folders.TryGetValue(item.FileReference.Substring(0, position), out parent))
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

        #endregion
    }
}

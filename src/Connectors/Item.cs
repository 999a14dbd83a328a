/*
 * Represents one list item, folder or file read from a REST response, built either from Atom XML
 * (build) or from JSON (buildFromJson). Column values go into two sorted lists: raw values, and
 * display values from the FieldValuesAsText inline entry. Lookups try the display list first
 * unless raw values are asked for, then fall back through several key variants. Writes turn the
 * changed columns into a JSON payload, post it through REST.IO, and then read the item again
 * through its containing list. The permission properties test bits of a hexadecimal mask parsed
 * during the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using O365Comm.Columns;
using O365Comm.Data;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    public class Item : BaseConnector
    {
        #region Structs

        /// <summary>
        /// Holds the three attribute keys used to read one user from the column pairs; null keys
        /// become empty strings, so a missing key makes GetAttributeData return null rather than
        /// throw.
        /// </summary>
        private struct UserInfoFields
        {
            internal UserInfoFields(string id, string name, string login)
            {
                Id = id ?? string.Empty;
                Name = name ?? string.Empty;
                Login = login ?? string.Empty;
            }

            internal string Id { get; }

            internal string Name { get; }

            internal string Login { get; }
        }

        #endregion

        #region Constants

        public const string cPermissionMask = "PermMask";

        private const string cDisplayForm = "DispForm.aspx?ID=";
        private const string cEditForm = "EditForm.aspx?ID=";

        /// <summary>
        /// Bit values ANDed with PermissionMask by IsFlagSet: CanOpen tests 0x20, CanEdit tests 0x4
        /// and CanDelete tests 0x8.
        /// </summary>
        private const long c_openFlag = 0x0000000000000020;
        private const long c_editFlag = 0x0000000000000004;
        private const long c_deleteFlag = 0x0000000000000008;

        public const string cPrefix = "ows_";
        public const string cContentType = "ContentType";
        public const string cFileSize = "File_x0020_Size";

        #endregion

        #region ENUMS
        private enum UserInfoType
        {
            Creator,
            Modifier,
            Checkout
        }

        #endregion 

        #region Fields

        /// <summary>
        /// Child items searched depth-first by FindItem; this class only reads the list, and
        /// callers fill it through SubItems.
        /// </summary>
        private readonly List<Item> mSubItems = new List<Item>();
        private bool mCanContainSubItems;
        protected string mFilename;
        protected string mFileReference;
        /// <summary>
        /// Raw values keyed by the XML property local name or the JSON property name; rebuilt by
        /// build, buildFromJson and the KeyValuePairs getter, and changed by the checkout methods.
        /// </summary>
        private SortedList<string, ColumnData> mKeyValuePairs = new SortedList<string, ColumnData>();
        /// <summary>
        /// Display values from the FieldValuesAsText entry, looked up before mKeyValuePairs when a
        /// raw value is not asked for; it stays empty for items built from JSON.
        /// </summary>
        private SortedList<string, ColumnData> mKeyValueAsTextPairs = new SortedList<string, ColumnData>();

        #endregion

        #region Properties


        /// <summary>
        /// Each access builds a new UserInfo from the current pairs; nothing is cached, so
        /// AddCheckoutInfo and CleanCheckoutInfo show up on the next read.
        /// </summary>
        public UserInfo CreatorInfo => GetUserInfo(UserInfoType.Creator);
        public UserInfo ModifierInfo => GetUserInfo(UserInfoType.Modifier);

        public UserInfo CheckOutInfo => GetUserInfo(UserInfoType.Checkout);

        public List ContainingList
        {
            get
            {
                // Walks up the Container chain past folder items; for an item inside folder A of
                // list L, it checks A (an Item) and then returns L. It returns null when no List
                // is an ancestor.
                var container = Container;
                while (container != null && !(container is List))
                {
                    container = container.Container;
                }

                return container as List;
            }
        }

        public string RootPath
        {
            get
            {
                // Only folders add their own name; a file adds an empty segment, so a file in
                // folder "A" under list path "/lib" gets "/lib/a/" with a trailing slash.
                var rootPath = CanContainSubItems ? DocumentData.GetFileName(this) : string.Empty;
                if (Container is Item)
                {
                    rootPath = ((Item) Container).RootPath + "/" + rootPath;
                }
                else if (Container is List)
                {
                    rootPath = ((List) Container).RootPath + "/" + rootPath;
                }
                // The result is lowercased at every level of the recursion, so paths compare
                // without regard to case.
                if (rootPath != null)
                    rootPath = rootPath.ToLowerInvariant();
                return rootPath;
            }
        }

        public override Uri DisplayUri
        {
            get
            {
                Uri rv = null;
                // An item placed directly in a list gets the list's DisplayUri with
                // "DispForm.aspx?ID=" and its ID; an item inside a folder reuses the folder's URI,
                // which resolves the same way. Any other container gives null.
                if (mContainer is List)
                {
                    string path = cDisplayForm + mID;
                    rv = RebuildPath(mContainer.DisplayUri, path);
                }
                else if (mContainer is Item)
                {
                    rv = mContainer.DisplayUri;
                }
                return rv;
            }
        }

        public override Uri EditUri
        {
            get
            {
                Uri rv = null;
                // Like DisplayUri, but the form path is "EditForm.aspx?ID=" and the base is the
                // list's DisplayUri; nested items reuse the folder's EditUri.
                if (mContainer is List)
                {
                    string path = cEditForm + mID;
                    rv = RebuildPath(mContainer.DisplayUri, path);
                }
                else if (mContainer is Item)
                {
                    rv = mContainer.EditUri;
                }
                return rv;
            }
        }

        public Uri FileUri => RebuildPath(mUri, EscapedFileReference);

        public Uri ThumbnailUri
        {
            get
            {
                // Inserts "_t" before the file name and turns the extension into part of the name.
                // For example, "/lib/sub/report.docx" becomes "report_docx.jpg", resolved as
                // "{ParentFileReference}/_t/report_docx.jpg" against mUri. It returns null when
                // the reference has no '/' or the last segment has no '.'.
                var escapedRef = EscapedFileReference;
                var posAt = escapedRef.LastIndexOf('/');
                if (posAt == -1)
                    return null;
                var documentName = escapedRef.Substring(posAt+1);
                posAt = documentName.LastIndexOf('.');
                if (posAt == -1)
                    return null;
                documentName = documentName.Substring(0, posAt) + "_" + documentName.Substring(posAt + 1) + ".jpg";
                Uri thumbnailUri = null;
                try
                {
                    thumbnailUri = new Uri(mUri, $"{ParentFileReference}/_t/{documentName}");
                }
                catch (Exception ex)
                {
                    mActivityReporter.Message = ex.Message;
                    Logger.LogException(ex);
                }
                return thumbnailUri;
            }
        }

        public string FileExtension => DocumentData.GetFileExtension(this);

        public bool CanContainSubItems => mCanContainSubItems;

        public List<Item> SubItems => mSubItems;

        public IReadOnlyDictionary<string, BaseColumn> Schema
        {
            get
            {
                // Schema comes from the nearest List up the chain through parent folders; when
                // there is no list or item container, the result is an empty read-only dictionary,
                // never null.
                if (mContainer is List)
                {
                    return ((List) mContainer).Schema;
                }
                if (mContainer is Item)
                {
                    return ((Item) mContainer).Schema;
                }
                return Elnerex.ReadOnlyDictionary<string, BaseColumn>.Empty();
            }
        }

        public string FileName
        {
            get => mFilename;
            set => mFilename = value;
        }

        public string FileReference
        {
            // Never returns null, so EscapedFileReference and ThumbnailUri can work on the string
            // directly.
            get => mFileReference ?? string.Empty;
            set => mFileReference = value;
        }

        public string EscapedFileReference => General.EscapeSpUriString(FileReference);

        public string ParentFileReference => DocumentData.GetParentFileReference(this);

        public ulong FileSize
        {
            get
            {
                // Folders always report 0. For a file, an empty or unparsable File_x0020_Size
                // value also gives 0, because TryParse sets size to 0 when it fails.
                var size = 0UL;
                if (!CanContainSubItems)
                {
                    var fileSizeString = GetAttributeValue(cFileSize);
                    if (!string.IsNullOrEmpty(fileSizeString))
                        ulong.TryParse(fileSizeString, out size);
                }
                return size;
            }
        }

        public SortedList<string, ColumnData> KeyValuePairs
        {
            get
            {
                // Parses _xmlNode again only while the list is empty. For an item built from JSON,
                // _xmlNode is null, so this parse yields another empty list.
                if (mKeyValuePairs.Count == 0)
                    mKeyValuePairs = parseKeyValuePairs(_xmlNode);
                return mKeyValuePairs;
            }
        }

        /// <summary>
        /// Null when the item carried no PermMask or the value was not hexadecimal; see
        /// ParsePermission.
        /// </summary>
        public long? PermissionMask { get; private set; }

        /// <summary>
        /// With no mask, IsFlagSet treats every flag as granted, so CanOpen, CanEdit and CanDelete
        /// all return true.
        /// </summary>
        public bool HasPermission => PermissionMask != null;

        public bool CanOpen => IsFlagSet(c_openFlag);

        public bool CanEdit => IsFlagSet(c_editFlag);

        public bool CanDelete => IsFlagSet(c_deleteFlag);

        /// <summary>
        /// Set only by parseAttachments during an XML build; it is null when no attachment names
        /// were found.
        /// </summary>
        public IEnumerable<string> Attachments { get;  private set; }

        /// <summary>
        /// Passed to ContainingList.ReadItemAsync when the item is read again after a create or
        /// update.
        /// </summary>
        public string RequiredFields { get; set; } = string.Empty;

        #endregion

        #region Constructors

        public Item(IActivityReporter activityReporter, BaseConnector container)
            : base(activityReporter, container)
        {
        }

        public Item(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
            : base(activityReporter, container, node)
        {
        }

        public Item(IActivityReporter activityReporter, BaseConnector container, JObject jObject)
            : base(activityReporter, container, jObject)
        {
        }
        #endregion

        #region Overriden members

        protected override void build()
        {
            Logger.EnteringMethod();

            // The base build must run first: it sets _xmlNode and the base fields
            // (mServerRelativeUrl, mDisplayName) that the fallbacks below check before
            // overwriting.
            base.build();

            if (_xmlNode == null)
            {
                Logger.ExitingMethod(false, "_node is not exists.");
                return;
            }

            // Each property is looked up first among the entry's own properties, then inside an
            // expanded inline entry, for responses where the values sit in a nested entry.
            var propsPath = ".//d:";
            var inlinePropsPath = ".//m:inline/atom:entry/atom:content/m:properties/d:";

            mFilename = findValue(propsPath + cFileLeafRef);
            if (string.IsNullOrEmpty(mFilename))
                mFilename = findValue(inlinePropsPath + cFileLeafRef);
            mFileReference = findValue(propsPath + cFileRef);
            if (string.IsNullOrEmpty(mFileReference))
                mFileReference = findValue(inlinePropsPath + cFileRef);
            // Server-relative URL and display name fall back to the file reference and file name
            // only when the base build left them empty.
            if (string.IsNullOrEmpty(mServerRelativeUrl))
                mServerRelativeUrl = mFileReference;
            if (string.IsNullOrEmpty(mDisplayName))
                mDisplayName = mFilename;

            // An FSObjType of "1" marks a folder; every other value, including a missing one, is
            // treated as a file.
            mCanContainSubItems = findValue(propsPath + cFSObjType) == "1";

            var permMask = findValue(propsPath + cPermissionMask);
            if (string.IsNullOrEmpty(permMask))
                permMask = findValue(inlinePropsPath + cPermissionMask);
            PermissionMask = ParsePermission(permMask);

            mKeyValuePairs = parseKeyValuePairs(_xmlNode);
            var xpathForTextValueInlineEntry = ".//atom:link[@title='FieldValuesAsText']/m:inline/atom:entry";
            var entryNode = REST.IO.SelectSingleNode(_xmlNode, xpathForTextValueInlineEntry);
            // Property names in the text entry have every "_x005f" removed before they become
            // keys, and TryGetValue looks them up under the same attribute name used for the raw
            // pairs.
            mKeyValueAsTextPairs = parseKeyValuePairs(entryNode, "_x005f", string.Empty);

            parseAttachments();

            // For hyperlink lists, the display name becomes the URL's Description text. The URL
            // column's value becomes the Url text, with all child nodes of the URL property kept
            // on the ColumnData.
            if (ContainingList != null && ContainingList.ListType == List.ListTypes.Hyperlinks)
            {
                var urlNode = REST.IO.SelectSingleNode(_xmlNode, cEntryPropertiesPath + "URL");
                if (urlNode != null)
                {
                    var urlValue = REST.IO.SelectSingleNode(urlNode, "d:Url");
                    var descriptionValue = REST.IO.SelectSingleNode(urlNode, "d:Description");
                    if (null != descriptionValue && null != urlValue)
                    {
                        mDisplayName = descriptionValue.InnerText;

                        List<XmlNode> nodeList = new List<XmlNode>();
                        foreach(XmlNode n in urlNode.ChildNodes)
                            nodeList.Add(n);

                        mKeyValuePairs["URL"] = new ColumnData(urlValue.InnerText, nodeList);
                    }
                }
            }

            // A ContentType value is added from the expanded ContentType entry's Name only when
            // the item's own properties did not supply one, so an existing value is never
            // overwritten.
            if (!mKeyValuePairs.ContainsKey(cContentType))
            {
                var contentTypeInlineProps = ".//atom:link[@title='ContentType']/m:inline/atom:entry/atom:content/m:properties/d:";
                var ctNameNode = REST.IO.SelectSingleNode(_xmlNode, contentTypeInlineProps + cName);
                if (ctNameNode != null)
                    mKeyValuePairs[cContentType] = new ColumnData(ctNameNode.InnerText, null);
            }

            Logger.ExitingMethod();
        }

        protected override void buildFromJson()
        {
            Logger.EnteringMethod();
            base.buildFromJson();

            if (_jsonNode == null)
            {
                Logger.ExitingMethod(false, "_node is not exists.");
                return;
            }

            // JSON properties are flat, so names are used directly, with no inline-entry fallback;
            // display pairs and attachments are not filled on this path.
            mFilename = findValue(cFileLeafRef);
            mFileReference = findValue(cFileRef);
            if (string.IsNullOrEmpty(mServerRelativeUrl))
                mServerRelativeUrl = mFileReference;
            if (string.IsNullOrEmpty(mDisplayName))
                mDisplayName = mFilename;

            mCanContainSubItems = findValue(cFSObjType) == "1";
            var permMask = findValue(cPermissionMask);
            PermissionMask = ParsePermission(permMask);
            mKeyValuePairs = parseKeyValuePairs(_jsonNode);
            // The REST address is composed from the list's: a list RestID "L" and an ID "5" give
            // "L/Items(5)".
            RestID = $"{ContainingList.RestID}/Items({ID})";
            Logger.ExitingMethod();
        }

        #endregion

        #region Methods

        private bool addJsonColumn(JObject jObject, BaseColumn bc, object theValue)
        {
            // The column converts the value into its server form, using the containing list's site
            // when it has one, and the result is compared with the item's current raw value. Only
            // a changed value is added, so the return value tells callers whether anything needs
            // writing. For example, with current "Draft" and new "Final" the column is added and
            // true is returned.
            var site = ContainingList?.Container as Site;
            var newValue = bc.GetServerValue(theValue, site);
            if (GetAttributeValue(bc, true) != newValue)
            {
                if (newValue == null)
                {
                    jObject.Add(bc.GetServerName(), JValue.CreateNull());
                }
                else if (newValue.StartsWith("{") && newValue.EndsWith("}"))
                {
                    var objProp = JObject.Parse(newValue);
                    jObject.Add(bc.GetServerName(), objProp);
                }
                else
                {
                    var newProp = JValue.CreateString(newValue);
                    jObject.Add(bc.GetServerName(), newProp);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the item again from its list by ID and returns a new Item; this instance keeps its
        /// old values.
        /// </summary>
        private async Task<Item> refreshAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await ContainingList.ReadItemAsync(cancellationToken, ID, string.Empty, RequiredFields).ConfigureAwait(false);
        }

        private async Task<Item> createAsync(JObject jSrcObject, CancellationToken cancellationToken)
        {
            Item refreshedItem = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var list = ContainingList;
                if (list == null)
                    throw new Exception("Need a containing list to create item");
                // The body is {"__metadata":{"type":MetaDataType}} merged with the column values,
                // and it is posted to the list's RestID plus "/items".
                var metaType = new JProperty("type", list.MetaDataType);
                var jMetaData = new JObject();
                jMetaData.Add(metaType);
                var createJsonObject = new JObject();
                var property = new JProperty("__metadata", jMetaData);
                createJsonObject.Add(property);
                createJsonObject.Merge(jSrcObject);
                var authorization = AuthorizationsManager.GetAuthorization(Uri);
                var api = General.AppendUriPath(list.RestID, "items");
                var returnedXml = await REST.IO.PostAsync(authorization, Uri, api, createJsonObject.ToString(),
                    null, cancellationToken).ConfigureAwait(false);
                if (returnedXml != null)
                {
                    var errorMessage = REST.IO.GetErrorInfo(returnedXml);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Logger.LogError(api, errorMessage);
                        throw new Exception(errorMessage);
                    }
                    string restId = string.Empty;
                    // The new item's address is taken from a Location node, together with its Id
                    // when one is present. Without a Location node, the returned entry is parsed
                    // into a temporary Item to read its RestID and ID. When neither gives an
                    // address, the create is treated as failed.
                    var locationNode = REST.IO.SelectSingleNode(returnedXml, "//Location");
                    if (locationNode != null)
                    {
                        restId = locationNode.InnerText;
                        var idNode = REST.IO.SelectSingleNode(returnedXml, "//Id");
                        if (!string.IsNullOrEmpty(idNode?.InnerText))
                            ID = idNode.InnerText;
                    }
                    else
                    {
                        var newEntryNode = REST.IO.SelectSingleNode(returnedXml, cItemFeedEntryDeepPath);
                        if (newEntryNode != null)
                        {
                            var newItem = Factory.CreateItem(list, newEntryNode);
                            if (newItem != null)
                            {
                                restId = newItem.RestID;
                                ID = newItem.ID;
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(restId))
                    {
                        // RestID, and ID when found, are written onto this instance before the
                        // re-read, because refreshAsync reads by ID.
                        RestID = restId;
                        refreshedItem = await refreshAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        Logger.LogError(api, "Unable to get 'restId' of created item.");
                        throw new InvalidOperationException();
                    }
                }
                else
                {
                    Logger.LogError(api, "Create item operation failed.");
                    throw new InvalidOperationException();
                }
            }
            catch (OperationCanceledException)
            {
                mCancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                handleException(ex);
                throw;
            }
            return refreshedItem;
        }

        private async Task<Item> updateAsync(JObject jSrcObject, CancellationToken cancellationToken)
        {
            Item res = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var list = ContainingList;
                if (list == null)
                    throw new Exception("Need a containing list to update item");
                var metaType = new JProperty("type", list.MetaDataType);
                var jMetaData = new JObject();
                jMetaData.Add(metaType);
                var updateJsonObject = new JObject();
                var property = new JProperty("__metadata", jMetaData);
                updateJsonObject.Add(property);
                updateJsonObject.Merge(jSrcObject);
                var authorization = AuthorizationsManager.GetAuthorization(Uri);
                // RestID must hold an absolute URI string, otherwise the Uri constructor throws;
                // that exception is passed to handleException and rethrown. Unlike createAsync,
                // the post passes "*" as its fifth argument.
                var api = new Uri(RestID);
                var returnedXml = await REST.IO.PostAsync(authorization, Uri, api, updateJsonObject.ToString(),
                    "*", cancellationToken).ConfigureAwait(false);
                if (returnedXml != null)
                {
                    REST.IO.ThrowIfError(returnedXml, api);
                    // A Location node in the response replaces RestID. When RestID ends up empty,
                    // the error is logged and null is returned without an exception.
                    var locationNode = REST.IO.SelectSingleNode(returnedXml, "//Location");
                    if (locationNode != null)
                    {
                        RestID = locationNode.InnerText;
                    }
                    if (!string.IsNullOrEmpty(RestID))
                    {
                        res = await refreshAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        Logger.LogError(api, "Unable to get RestID of updated item.");
                    }
                }
                else
                {
                    Logger.LogError(api, "Update item operation failed.");
                    throw new InvalidOperationException();
                }
            }
            catch (OperationCanceledException)
            {
                mCancelled = true;
                throw;
            }
            catch (Exception ex)
            {
                handleException(ex);
                throw;
            }
            return res;
        }

        /// <summary>
        /// Parse the key-value pairs from the xml node.
        /// </summary>
        /// <param name="node">Xml node from which the pairs will be extracted.</param>
        /// <returns>The collection of Key-Value pairs parsed from the input node.</returns>
        private static SortedList<string, ColumnData> parseKeyValuePairs(XmlNode node, string oldSubstr = null, string newSubstr = null)
        {
            var columnPairs = new SortedList<string, ColumnData>();

            if (node == null)
                return columnPairs;

            XmlNode contentNode = null;

            // Direct children other than link and content become pairs by local name; the content
            // node is set aside and its m:properties are read afterwards, so a property there
            // overwrites a direct child with the same name.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name == "link")
                    continue;

                if (childNode.Name == "content")
                {
                    contentNode = childNode;
                    continue;
                }

                var attrName = string.IsNullOrEmpty(oldSubstr) ? childNode.LocalName : childNode.LocalName.Replace(oldSubstr, newSubstr);
                columnPairs[attrName] = new ColumnData(childNode.InnerText, null);
            }

            if (contentNode != null)
            {
                var propertiesNode = REST.IO.SelectSingleNode(contentNode, "m:properties");
                if (propertiesNode != null)
                {
                    foreach (XmlNode attr in propertiesNode.ChildNodes)
                    {
                        string value = string.Empty;
                        List<XmlNode> childList = null;
                        // A property with fewer than two child nodes, such as one text node, takes
                        // its InnerText and keeps no node list. With more children, their texts
                        // are joined by ", " and the nodes are kept: Url "a" and Description "b"
                        // give "a, b".
                        if ((attr.ChildNodes?.Count ?? 0) < 2)
                        {
                            value = attr.InnerText;
                        }
                        else
                        {
                            foreach (XmlNode childNode in attr.ChildNodes)
                            {
                                if (childList == null)
                                {
                                    childList = new List<XmlNode>();
                                    childList.Add(childNode);
                                    value = childNode.InnerText;
                                }
                                else
                                {
                                    value += ", " + childNode.InnerText;
                                    childList.Add(childNode);
                                }
                            }
                        }
                        var attrName = string.IsNullOrEmpty(oldSubstr) ? attr.LocalName : attr.LocalName.Replace(oldSubstr, newSubstr);
                        columnPairs[attrName] = new ColumnData(value, childList);
                    }
                }
            }

            return columnPairs;
        }

        private static SortedList<string, ColumnData> parseKeyValuePairs(JObject node)
        {
            var columnPairs = new SortedList<string, ColumnData>();

            if (node == null)
                return columnPairs;
 
            // Every top-level JSON property becomes a pair. String values give their plain text,
            // nested objects and arrays give their JSON text, and the node list is always null.
            foreach (KeyValuePair<string, JToken> pair in node)
            {
                columnPairs[pair.Key] = new ColumnData(pair.Value?.ToString(), null);
            }

            return columnPairs;
        }

        private bool IsFlagSet(long bitMask)
        {
            // Grants the flag when no mask was parsed. Otherwise the mask is ANDed with the bit: a
            // mask of 0x24 gives CanOpen and CanEdit true and CanDelete false.
            bool rv = true;
            if (HasPermission)
            {
                var flags = PermissionMask & bitMask;
                rv = (flags != 0);
            }
            return rv;
        }

        private UserInfo GetUserInfo(UserInfoType infoType)
        {
            var infoFields = GetUserInfoFields(infoType);
            // The id is read raw; the name prefers the display value. For XML items the login key
            // is empty, so login starts empty and is filled from the site member whose ID matches,
            // or left empty when no member matches.
            var id = GetAttributeValue(infoFields.Id, true);
            var name = GetAttributeValue(infoFields.Name);
            var login = GetAttributeValue(infoFields.Login);
            if (string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(id))
            {
                var site = ContainingList?.Container as Site;
                login = site?.Members.FirstOrDefault(m => m.ID == id)?.AccountName ?? string.Empty;
            }
            return new UserInfo(id, name) { Login = login };
        }

        private UserInfoFields GetUserInfoFields(UserInfoType infoType)
        {
            string baseName = string.Empty;
            switch (infoType)
            {
                case UserInfoType.Creator:
                    baseName = cCreatedBy;
                    break;
                case UserInfoType.Modifier:
                    baseName = cModifiedBy;
                    break;
                case UserInfoType.Checkout:
                    baseName = cCheckoutBy;
                    break;
            }

            // JSON items expose user fields as dotted sub-properties (".id", ".title", ".email").
            // XML items use the base name plus cID for the id, the base name for the name, and no
            // login key.
            bool isJson = (_jsonNode != null);
            string id = isJson ? baseName + ".id" : baseName + cID;
            string name = isJson ? baseName + ".title" : baseName;
            string login = isJson ? baseName + ".email" : string.Empty;
            return new UserInfoFields(id, name, login);
        }

        public string ColumnNameToEntityName(string columnName)
        {
            // Returns the given name unchanged when there is no containing list or no matching
            // schema column.
            string rv = columnName;
            var column = ContainingList?.FindSchemaColumn(columnName, true);
            if (column != null)
                rv = column.EntityName;
            return rv;
        }

        public string GetAttributeValue(BaseColumn column, bool getRawValue = false)
        {
            string rv = string.Empty;
            if (column != null)
            {
                var resultValue = GetAttributeData(column.EntityName, getRawValue);
                if (resultValue != null)
                {
                    rv = resultValue.Value;
                    // Location, HyperlinkOrPicture and Thumbnail columns are formatted by the
                    // column itself unless the raw value was asked for; every other type returns
                    // the stored string. A null column or a missing value gives an empty string.
                    if (!getRawValue)
                    {
                        if (column is Location || column is HyperlinkOrPicture || column is Thumbnail)
                            rv = column.GetFormattedValue(resultValue);
                    }
                }
            }
            return rv;
        }

        public string GetAttributeValue(string entityName, bool getRawValue = false)
        {
            // Same lookup by entity name, with no column-specific formatting; a missing value
            // gives an empty string.
            var resultValue = GetAttributeData(entityName, getRawValue);
            return resultValue?.Value ?? string.Empty;
        }

        public bool IncludesKeyword(string keyword)
        {
            return IncludesKeyword(keyword, false);
        }

        public bool IncludesKeyword(string keyword, bool caseSensitive)
        {
            bool includesKeyword = false;
            // Only text columns are searched, using their raw values; the case-insensitive form
            // uppercases both sides, and the search stops at the first match. The keyword must not
            // be null, because string.Contains throws on null.
            if (Schema != null && Schema.Count > 0)
            {
                foreach (var column in Schema)
                {
                    if (column.Value.IsText)
                    {
                        var value = GetAttributeValue(column.Value, true);
                        if (caseSensitive)
                            includesKeyword = value.Contains(keyword);
                        else
                            includesKeyword = value.ToUpper().Contains(keyword.ToUpper());
                        if (includesKeyword)
                            break;
                    }
                }
            }
            return includesKeyword;
        }

        public Item FindItem(string id)
        {
            // Depth-first search that checks this item before its sub items in list order; it
            // returns null when no item has the given ID.
            if (ID == id)
                return this;
            Item res = null;
            foreach (var item in mSubItems)
            {
                res = item.FindItem(id);
                if (res != null)
                    return res;
            }
            return res;
        }

        private ColumnData GetAttributeData(string entityName, bool getRawValue)
        {
            if (string.IsNullOrEmpty(entityName))
                return null;

            ColumnData resultValue;
            // Lookup falls back in order: the exact name, the name plus cID (for lookup or user
            // ids), the name plus "Ids", "OData_" plus the name, and finally the FileName and
            // "wMenu" special cases below.
            if (!TryGetValue(entityName, getRawValue, out resultValue))
            {
                if (TryGetValue(entityName + cID, getRawValue, out resultValue))
                {
                    var restIds = resultValue.Value;
                    if (!string.IsNullOrEmpty(restIds))
                    {
                        string contentType = null;
                        //Some times the ContentTypeId is not up to date. To make the behavior same as before.
                        if (entityName == cContentType && ContainingList != null)
                            contentType = ContainingList.GetContentType(restIds);
                        if (!string.IsNullOrEmpty(contentType))
                        {
                            restIds = contentType;
                        }
                        else
                        {
                            var multiValueRestIds = string.Empty;
                            // Comma-separated ids are each passed to backwardsCompatibleId with
                            // the site's members and groups, then joined with ';'; for example,
                            // "3,7" becomes the result for "3", then ';', then the result for "7".
                            foreach (var restId in restIds.Split(','))
                            {
                                if (multiValueRestIds.Length > 0)
                                    multiValueRestIds += ";";
                                var site = ContainingList.Container as Site;
                                multiValueRestIds +=
                                    backwardsCompatibleId(restId, site.Members, site.Groups);
                            }

                            restIds = multiValueRestIds;
                        }

                        resultValue.SetData(restIds, null);
                    }
                }
                else if (TryGetValue(entityName + "Ids", getRawValue, out resultValue))
                {
                    // A value found under the "Ids" key is cleared to an empty string rather than
                    // returned.
                    resultValue.SetData(string.Empty, null);
                }
                // If found, there will be just an id in resultValue.Value - done! We don't just use EntityName here, because 
                // entity names with underscores raise a 400011 error in ProjectServer.
                else if (!TryGetValue("OData_" + entityName, getRawValue, out resultValue))
                {
                    // Columns named LinkFilename... or NameOrTitle fall back to the item's
                    // FileName when they had no stored value and the file name is not empty.
                    if ((entityName.StartsWith("LinkFilename") || entityName == "NameOrTitle") && !string.IsNullOrEmpty(FileName))
                    {
                        resultValue = new ColumnData(FileName, null);
                    }
                    else if (entityName.EndsWith("wMenu"))
                    {
                        // This is to support the MenuFor* columns i.e MenuForTitle, MenuForLinkTitle etc.
                        var value = entityName.Replace("wMenu", string.Empty);
                        if (value.Length > 0)
                            TryGetValue(value, getRawValue, out resultValue);
                    }
                }
            }
            return resultValue;
        }

        private bool TryGetValue(string attributeName, bool getRawValue, out ColumnData resultValue)
        {
            var rv = false;
            resultValue = null;
            if (!getRawValue)
            {
                BaseColumn column = null;
                // In the non-raw case, an Attachments schema column of type Columns.Attachments
                // always counts as found. Its value is the attachment names joined by "; ", or
                // null when there are none, so the caller's fallback chain stops here.
                if (attributeName == "Attachments" && (Schema?.TryGetValue(attributeName, out column) ?? false)
                                                  && column is Columns.Attachments)
                {
                    rv = true;
                    if (Attachments?.Any() ?? false)
                        resultValue = new ColumnData(string.Join("; ", Attachments), null);
                }
                else
                {
                    rv = mKeyValueAsTextPairs.TryGetValue(attributeName, out resultValue);
                }
            }
            // Raw requests, and display lookups that missed, fall through to the raw pairs.
            if (!rv)
            {
                rv = mKeyValuePairs.TryGetValue(attributeName, out resultValue);
            }
            return rv;
        }

        private void parseAttachments()
        {
            // The node set is disposed after use. Each matching node's text becomes one attachment
            // name, and when none match Attachments is reset to null.
            using (var attachmentNodes = REST.IO.SelectNodes(_xmlNode, Columns.Attachments.cAttachmentNamePath))
            {
                if (attachmentNodes?.Count > 0)
                {
                    var attachments = new List<string>();
                    foreach (XmlNode node in attachmentNodes)
                    {
                        attachments.Add(node.InnerText);
                    }
                    Attachments = attachments;
                }
                else if (Attachments != null)
                {
                    Attachments = null;
                }
            }
        }

        public async Task<Item> CreateAsync(SortedList<BaseColumn, object> data,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            mSuccess = true;
            mCancelled = false;
            // A null or empty data list fails without a request: mSuccess is set false, Message is
            // set, and null is returned.
            if ((data?.Count ?? 0) == 0)
            {
                mSuccess = false;
                Message = (data == null) ? "Data list is null" : "Date list is empty";
                return null;
            }
            var jObject = new JObject();
            foreach (var item in data)
            {
                // Columns missing from the list schema are skipped. Values equal to this
                // instance's current raw value are also left out by addJsonColumn, and its result
                // is ignored here.
                if (ContainingList != null && ContainingList.SchemaContainsColumn(item.Key.Name, true))
                {
                    addJsonColumn(jObject, item.Key, item.Value);
                }
            }
            return await createAsync(jObject, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Item> WriteAsync(SortedList<BaseColumn, object> data,
            CancellationToken cancellationToken)
        {
            Item item = null;
            mSuccess = true;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                mCancelled = false;
                // Same empty-data rule as CreateAsync, checked inside the try so a cancellation
                // still sets mCancelled.
                if ((data?.Count ?? 0) == 0)
                {
                    mSuccess = false;
                    Message = (data == null) ? "Data list is null" : "Date list is empty";
                    return null;
                }
                bool hasData = false;
                var jObject = new JObject();
                foreach (var pair in data)
                {
                    if (ContainingList != null && ContainingList.SchemaContainsColumn(pair.Key.Name, true))
                    {
                        if (addJsonColumn(jObject, pair.Key, pair.Value))
                            hasData = true;
                    }
                }
                // When no column value differs from the current one, no request is sent;
                // mCancelled is set and null is returned, while mSuccess stays true.
                if (hasData)
                    item = await updateAsync(jObject, cancellationToken).ConfigureAwait(false);
                else
                    mCancelled = true;
            }
            catch (OperationCanceledException)
            {
                mCancelled = true;
                throw;
            }
            return item;
        }

        public async Task<Item> WriteAsync(SortedList<string, object> data,
            CancellationToken cancellationToken)
        {
            Item item = null;
            mSuccess = true;
            mCancelled = false;
            // Requires a schema to map names to columns, and fails without a request when it is
            // missing or empty.
            if (Schema == null || Schema.Count == 0)
            {
                mSuccess = false;
                Message = "Schema required for update";
                return item;
            }
            if ((data?.Count ?? 0) == 0)
            {
                mSuccess = false;
                Message = (data == null) ? "Data list is null" : "Data list is empty"; 
                return item;
            }
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sortedData = new SortedList<BaseColumn, object>();
                foreach (var pair in data)
                {
                    // Names the list schema does not know are dropped. If all of them are dropped,
                    // the column overload receives an empty list and reports it as empty.
                    var theColumn = ContainingList?.FindSchemaColumn(pair.Key, true);
                    if (theColumn != null)
                    {
                        sortedData[theColumn] = pair.Value;
                    }
                }
                item = await WriteAsync(sortedData, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                mCancelled = true;
                throw;
            }
            return item;
        }

        public bool CleanCheckoutInfo()
        {
            // Uses the same keys as GetUserInfo, so XML and JSON items remove their own key forms.
            var infoFields = GetUserInfoFields(UserInfoType.Checkout);
            // Reports true only if the id was removed and the name was removed from either list.
            // The name removal is skipped when there was no id; with one, both lists lose it.
            var result = mKeyValuePairs.Remove(infoFields.Id);
            return result && ( mKeyValuePairs.Remove(infoFields.Name) |
                               mKeyValueAsTextPairs.Remove(infoFields.Name));
        }

        public void AddCheckoutInfo(UserInfo userInfo)
        {
            var infoFields = GetUserInfoFields(UserInfoType.Checkout);
            // The display pair is removed first so that CheckOutInfo's name lookup falls through
            // to the raw value written below.
            mKeyValueAsTextPairs.Remove(infoFields.Name);
            mKeyValuePairs[infoFields.Id] = new ColumnData(userInfo.Id, null);
            mKeyValuePairs[infoFields.Name] = new ColumnData(userInfo.DisplayName, null);
        }

        public override string ToString()
        {
            // Returns the display name as set by the builds, which can be null.
            return mDisplayName;
        }

        #endregion
        
        private static long? ParsePermission(string permMask)
        {
            long? rv = null;
            if (!string.IsNullOrEmpty(permMask))
            {
                // Strips leading '0', 'x' and 'X' characters before parsing as hexadecimal:
                // "0x0000000000000020" becomes "20", which is 32. Text that is not hexadecimal
                // leaves the result null.
                var hexString = permMask.TrimStart('0', 'x', 'X');
                long valueAsLong = 0;
                if (long.TryParse(hexString,System.Globalization.NumberStyles.HexNumber, null, out valueAsLong))
                {
                    rv = valueAsLong;
                }
            }
            return rv;
        }

    }
}

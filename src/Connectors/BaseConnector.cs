using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    /// <summary>
    /// Base of every SharePoint connector (site, list, view, item, member, search ...). A connector
    /// knows its container, the site Uri it talks to, the activity reporter of the library's caller
    /// and, when it was built from a server reply, the Atom entry (or JSON object) it was read from.
    /// </summary>
    public abstract class BaseConnector
    {
        #region Constants

        /// <summary>Internal name of the file name field (file name plus extension).</summary>
        public const string cFileLeafRef = "FileLeafRef";

        /// <summary>Internal name of the server relative URL field of an item.</summary>
        public const string cFileRef = "FileRef";

        /// <summary>Internal name of the field telling a file (0) from a folder (1).</summary>
        public const string cFSObjType = "FSObjType";

        /// <summary>The name attribute of a FieldRef, and the d:Name property of a content type.</summary>
        public const string cName = "Name";

        /// <summary>Suffix of the id property of person and lookup fields, e.g. AuthorId.</summary>
        public const string cID = "Id";

        /// <summary>Internal name of the item id field.</summary>
        public const string cItemID = "ID";

        /// <summary>Internal name of the "Created By" field.</summary>
        public const string cCreatedBy = "Author";

        /// <summary>Internal name of the "Modified By" field.</summary>
        public const string cModifiedBy = "Editor";

        /// <summary>Internal name of the "Checked Out To" field.</summary>
        public const string cCheckoutBy = "CheckoutUser";

        /// <summary>XPath of an entry anywhere in a reply (feed entry or single entry).</summary>
        public const string cItemFeedEntryDeepPath = "//atom:entry";

        /// <summary>XPath of an entry anywhere in a reply.</summary>
        public const string cItemEntryDeepPath = "//atom:entry";

        /// <summary>The CAML field reference element.</summary>
        public const string cFieldRef = "FieldRef";

        /// <summary>The __metadata type of a folder created through the REST API.</summary>
        public const string cMetaDataTypeFolder = "SP.Folder";

        /// <summary>The ServerRelativeUrl property (JSON and Atom).</summary>
        public const string cServerRelativeUrl = "ServerRelativeUrl";

        /// <summary>
        /// The entry's own properties. Expanded inline entries sit inside the entry too (before
        /// the content element), so a deep path would find their values first.
        /// </summary>
        protected const string cEntryPropertiesPath = "./atom:content/m:properties/d:";

        private const string cEntryIdPath = "./atom:id";
        private const string cEntryEditLinkPath = "./atom:link[@rel='edit']/@href";
        private const string cXmlBase = "xml:base";
        private const string cJsonMetadata = "__metadata";
        private const string cJsonUri = "uri";
        private const string cTitle = "Title";

        #endregion

        #region Fields

        protected BaseConnector mContainer;
        protected string mID = string.Empty;
        protected Uri mUri;
        protected IActivityReporter mActivityReporter;
        protected LoginTypes mLoginType;
        protected bool mSuccess = true;
        protected bool mCancelled;
        protected string mServerRelativeUrl = string.Empty;
        protected string mDisplayName = string.Empty;

        /// <summary>The Atom entry this connector was built from (null when none).</summary>
        protected XmlNode _xmlNode;

        /// <summary>The JSON object this connector was built from (null when none).</summary>
        protected JObject _jsonNode;

        private string mRestID;
        private string mMessage = string.Empty;

        /// <summary>
        /// The context of the thread that created the connector; completion notifications are
        /// posted back to it.
        /// </summary>
        private readonly SynchronizationContext mSynchronizationContext = SynchronizationContext.Current;

        #endregion

        #region Constructors

        /// <summary>
        /// A connector inside a container: it shares the container's site Uri, and the
        /// container's activity reporter when none is given.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, BaseConnector container)
        {
            mContainer = container;
            mActivityReporter = activityReporter ?? container?.ActivityReporter;
            mUri = container?.Uri;
        }

        /// <summary>
        /// A connector read from an Atom entry. An XmlDocument stands for its document element.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
            : this(activityReporter, container)
        {
            XmlDocument document = node as XmlDocument;
            _xmlNode = document != null ? document.DocumentElement : node;
            build();
        }

        /// <summary>
        /// A connector read from a verbose JSON object.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, BaseConnector container, JObject jObject)
            : this(activityReporter, container)
        {
            _jsonNode = jObject;
            buildFromJson();
        }

        /// <summary>
        /// A connector inside a container, known by its id only.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, BaseConnector container, string id)
            : this(activityReporter, container)
        {
            mID = id ?? string.Empty;
        }

        /// <summary>
        /// A connector for a Uri. The Uri goes through the (virtual) Uri setter, so a connector
        /// that normalises its Uri does it here too.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, Uri uri)
        {
            mActivityReporter = activityReporter;
            if (uri != null)
            {
                Uri = uri;
            }
        }

        protected BaseConnector(IActivityReporter activityReporter, LoginTypes loginType, Uri uri)
            : this(activityReporter, uri)
        {
            mLoginType = loginType;
        }

        protected BaseConnector(IActivityReporter activityReporter, LoginTypes loginType, Uri uri, string id)
            : this(activityReporter, loginType, uri)
        {
            mID = id ?? string.Empty;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The connector holding this one (the site of a list, the list of an item, the folder of
        /// a nested item ...). The library sets it when it nests an item into its folder.
        /// </summary>
        public BaseConnector Container
        {
            get { return mContainer; }
            internal set { mContainer = value; }
        }

        /// <summary>The activity reporter handed in by the library's caller.</summary>
        public IActivityReporter ActivityReporter
        {
            get { return mActivityReporter; }
        }

        /// <summary>The SharePoint id (item number, list or view GUID, user id ...).</summary>
        public string ID
        {
            get { return mID; }
            set { mID = value; }
        }

        /// <summary>The absolute REST URL of the entity (the entry's atom:id).</summary>
        public string RestID
        {
            get { return mRestID; }
            set { mRestID = value; }
        }

        /// <summary>
        /// The last activity or error message; it is also handed to the activity reporter.
        /// </summary>
        public string Message
        {
            get { return mMessage; }
            set
            {
                mMessage = value;
                if (mActivityReporter != null)
                {
                    mActivityReporter.Message = value;
                }
            }
        }

        /// <summary>The server relative URL of the entity ("/sites/demo/Shared Documents").</summary>
        public string ServerRelativeUrl
        {
            get { return mServerRelativeUrl; }
        }

        /// <summary>The title or name shown for the entity.</summary>
        public string DisplayName
        {
            get { return mDisplayName; }
        }

        /// <summary>The site Uri the connector talks to.</summary>
        public virtual Uri Uri
        {
            get { return mUri; }
            set { mUri = value; }
        }

        /// <summary>
        /// The page showing the entity: its server relative URL on the site's host; null when
        /// either is unknown.
        /// </summary>
        public virtual Uri DisplayUri
        {
            get
            {
                Uri result = null;
                if (Uri != null && !string.IsNullOrEmpty(ServerRelativeUrl))
                {
                    try
                    {
                        result = new Uri(Uri, ServerRelativeUrl);
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(Uri, e);
                    }
                }
                return result;
            }
        }

        /// <summary>The page editing the entity; the display page unless a connector knows better.</summary>
        public virtual Uri EditUri
        {
            get { return DisplayUri; }
        }

        /// <summary>False after the last operation failed.</summary>
        public bool Success
        {
            get { return mSuccess; }
        }

        /// <summary>True after the last operation was cancelled.</summary>
        public bool Cancelled
        {
            get { return mCancelled; }
        }

        #endregion

        #region build

        /// <summary>
        /// Reads the common properties from the entry's own properties: ID (d:Id or d:ID),
        /// RestID (atom:id), display name (d:Title) and server relative URL. Values the entry
        /// does not carry are left as they are.
        /// </summary>
        protected virtual void build()
        {
            Logger.EnteringMethod();

            if (_xmlNode == null)
            {
                Logger.ExitingMethod(false, "_node is not exists.");
                return;
            }

            // A whole reply (View.Read) is built from its entry.
            if (_xmlNode is XmlDocument)
            {
                _xmlNode = ((XmlDocument)_xmlNode).DocumentElement;
            }

            string id = findValue(cEntryPropertiesPath + cID);
            if (string.IsNullOrEmpty(id))
            {
                id = findValue(cEntryPropertiesPath + cItemID);
            }
            if (!string.IsNullOrEmpty(id))
            {
                mID = id;
            }

            string restId = readRestId(_xmlNode);
            if (!string.IsNullOrEmpty(restId))
            {
                mRestID = restId;
            }

            string title = findValue(cEntryPropertiesPath + cTitle);
            if (!string.IsNullOrEmpty(title))
            {
                mDisplayName = title;
            }

            string serverRelativeUrl = findValue(cEntryPropertiesPath + cServerRelativeUrl);
            if (!string.IsNullOrEmpty(serverRelativeUrl))
            {
                mServerRelativeUrl = serverRelativeUrl;
            }

            Logger.ExitingMethod();
        }

        /// <summary>
        /// The JSON form of build: Id (or ID), __metadata.uri, Title and ServerRelativeUrl.
        /// </summary>
        protected virtual void buildFromJson()
        {
            Logger.EnteringMethod();

            if (_jsonNode == null)
            {
                Logger.ExitingMethod(false, "_node is not exists.");
                return;
            }

            string id = findValue(cID);
            if (string.IsNullOrEmpty(id))
            {
                id = findValue(cItemID);
            }
            if (!string.IsNullOrEmpty(id))
            {
                mID = id;
            }

            JObject metadata = _jsonNode[cJsonMetadata] as JObject;
            string restId = jsonText(metadata?[cJsonUri]);
            if (!string.IsNullOrEmpty(restId))
            {
                mRestID = restId;
            }

            string title = findValue(cTitle);
            if (!string.IsNullOrEmpty(title))
            {
                mDisplayName = title;
            }

            string serverRelativeUrl = findValue(cServerRelativeUrl);
            if (!string.IsNullOrEmpty(serverRelativeUrl))
            {
                mServerRelativeUrl = serverRelativeUrl;
            }

            Logger.ExitingMethod();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The text of a value of the node this connector was built from: an XPath (with the
        /// atom, d and m prefixes) on the Atom entry, or a plain key of the JSON object. Missing
        /// values give an empty string.
        /// </summary>
        protected string findValue(string path)
        {
            if (_xmlNode != null)
            {
                return findXmlValue(_xmlNode, path);
            }
            if (_jsonNode != null && !string.IsNullOrEmpty(path))
            {
                return jsonText(_jsonNode[path]);
            }
            return string.Empty;
        }

        /// <summary>
        /// The inner text of the first node the XPath selects (atom, d and m prefixes), or an
        /// empty string. An XmlDocument stands for its document element.
        /// </summary>
        public static string findXmlValue(XmlNode node, string xPath)
        {
            XmlDocument document = node as XmlDocument;
            if (document != null)
            {
                node = document.DocumentElement;
            }
            if (node == null || string.IsNullOrEmpty(xPath))
            {
                return string.Empty;
            }
            XmlNode found = IO.SelectSingleNode(node, xPath);
            return found?.InnerText ?? string.Empty;
        }

        /// <summary>
        /// Builds a Uri from another one and a path. A path starting with "/" is server relative
        /// and replaces the path of the uri. Any other path is relative to the uri taken as a
        /// folder; when the uri names a page (its last segment has an extension, such as
        /// ".../AllItems.aspx"), relative to the folder holding that page. Gives null when the uri
        /// is null or the result is not a valid Uri.
        /// </summary>
        protected static Uri RebuildPath(Uri uri, string path)
        {
            if (uri == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(path))
            {
                return uri;
            }

            Uri result = null;
            try
            {
                if (path.StartsWith("/"))
                {
                    result = new Uri(uri, path);
                }
                else
                {
                    Uri folderUri = uri;
                    string absolutePath = uri.AbsolutePath;
                    if (!absolutePath.EndsWith("/"))
                    {
                        string lastSegment = absolutePath.Substring(absolutePath.LastIndexOf('/') + 1);
                        if (lastSegment.IndexOf('.') < 0)
                        {
                            // a folder written without its trailing slash
                            folderUri = new Uri(uri.GetLeftPart(UriPartial.Path) + "/");
                        }
                    }
                    result = new Uri(folderUri, path);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(uri, e);
            }
            return result;
        }

        /// <summary>
        /// Records a failed operation: not successful, the message reported, the exception logged.
        /// </summary>
        protected void handleException(Exception e)
        {
            mSuccess = false;
            if (e != null)
            {
                Message = e.Message;
                Logger.LogException(Uri, e);
            }
        }

        /// <summary>
        /// Records a successful operation.
        /// </summary>
        protected void Successful()
        {
            mSuccess = true;
        }

        /// <summary>
        /// Runs the callback on the synchronization context of the thread that created the
        /// connector (posted, so it does not block), or directly when there was none.
        /// </summary>
        protected void callInSynchronizationContext(SendOrPostCallback callback, object state)
        {
            if (callback == null)
            {
                return;
            }

            if (mSynchronizationContext != null)
            {
                mSynchronizationContext.Post(callback, state);
            }
            else
            {
                callback(state);
            }
        }

        /// <summary>
        /// The id under which a person or group value is compared: the ID of the site member,
        /// else of the site group, whose ID is the REST id; the REST id itself otherwise. Members
        /// and groups read through the REST API carry their REST ids, so person and lookup values
        /// stay comparable with the values the columns write to the server.
        /// </summary>
        protected string backwardsCompatibleId(string restId, IEnumerable<Member> members, IEnumerable<Group> groups)
        {
            string id = restId?.Trim() ?? string.Empty;
            if (id.Length == 0)
            {
                return id;
            }

            Member member = members?.FirstOrDefault(m => m != null && m.ID == id);
            if (member != null)
            {
                return member.ID;
            }

            Group group = groups?.FirstOrDefault(g => g != null && g.ID == id);
            if (group != null)
            {
                return group.ID;
            }

            return id;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The REST URL of an entry: its atom:id when that is an absolute URL, else its edit link
        /// resolved against the xml:base in scope.
        /// </summary>
        private static string readRestId(XmlNode entry)
        {
            string id = findXmlValue(entry, cEntryIdPath);
            if (Uri.IsWellFormedUriString(id, UriKind.Absolute))
            {
                return id;
            }

            string editLink = findXmlValue(entry, cEntryEditLinkPath);
            if (!string.IsNullOrEmpty(editLink))
            {
                try
                {
                    if (Uri.IsWellFormedUriString(editLink, UriKind.Absolute))
                    {
                        return editLink;
                    }
                    string xmlBase = findXmlBase(entry);
                    if (!string.IsNullOrEmpty(xmlBase))
                    {
                        return new Uri(new Uri(xmlBase), editLink).ToString();
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }

            return id;
        }

        private static string findXmlBase(XmlNode node)
        {
            for (XmlNode current = node; current != null; current = current.ParentNode)
            {
                XmlElement element = current as XmlElement;
                if (element != null && element.HasAttribute(cXmlBase))
                {
                    return element.GetAttribute(cXmlBase);
                }
            }
            return null;
        }

        private static string jsonText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return string.Empty;
            }
            JValue value = token as JValue;
            if (value != null)
            {
                return Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
            return token.ToString();
        }

        #endregion
    }
}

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

        protected const string cTitle = "Title";

        private const string cEntryIdPath = "./atom:id";

        /// <summary>The entries of a feed, without the inline entries of expanded properties.</summary>
        private const string cFeedEntriesPath = "/atom:feed/atom:entry";

        #endregion

        #region Fields

        protected BaseConnector mContainer;
        protected string mID = string.Empty;
        protected Uri mUri;
        protected IActivityReporter mActivityReporter;
        protected bool mSuccess = true;
        protected bool mCancelled;
        protected string mServerRelativeUrl = string.Empty;
        protected string mDisplayName = string.Empty;

        /// <summary>The Atom entry this connector was built from (null when none).</summary>
        protected XmlNode _xmlNode;

        /// <summary>The JSON object this connector was built from (null when none).</summary>
        protected JObject _jsonNode;

        private string mMessage = string.Empty;

        /// <summary>
        /// The context of the thread that created the connector; completion notifications are
        /// posted back to it.
        /// </summary>
        private readonly SynchronizationContext mSynchronizationContext = SynchronizationContext.Current;

        #endregion

        #region Constructors

        /// <summary>
        /// A connector inside a container: it shares the container's site Uri.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, BaseConnector container)
        {
            mContainer = container;
            mActivityReporter = activityReporter;
            mUri = container?.Uri;
        }

        /// <summary>
        /// A connector read from an Atom entry.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
            : this(activityReporter, container)
        {
            _xmlNode = node;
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
            mID = id;
        }

        /// <summary>
        /// A connector for a Uri. The Uri goes through the (virtual) Uri setter, so a connector
        /// that normalises its Uri does it here too.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, Uri uri)
        {
            mActivityReporter = activityReporter;
            Uri = uri;
        }

        /// <summary>
        /// The login type is not kept: requests are authorized through AuthorizationsManager.
        /// </summary>
        protected BaseConnector(IActivityReporter activityReporter, LoginTypes loginType, Uri uri)
            : this(activityReporter, uri)
        {
        }

        protected BaseConnector(IActivityReporter activityReporter, LoginTypes loginType, Uri uri, string id)
            : this(activityReporter, uri)
        {
            mID = id;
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
        public string RestID { get; set; }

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

        /// <summary>The page showing the entity; null unless the connector knows it.</summary>
        public virtual Uri DisplayUri
        {
            get { return null; }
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
        /// Reads the common properties from the entry's own properties: ID (d:Id), RestID
        /// (atom:id), display name (d:Title) and server relative URL.
        /// </summary>
        protected virtual void build()
        {
            // A whole reply (Read) is built from its entry.
            if (_xmlNode is XmlDocument)
            {
                _xmlNode = ((XmlDocument)_xmlNode).DocumentElement;
            }
            if (_xmlNode == null)
            {
                return;
            }

            mID = findValue(cEntryPropertiesPath + cID);
            RestID = findValue(cEntryIdPath);
            mDisplayName = findValue(cEntryPropertiesPath + cTitle);
            mServerRelativeUrl = findValue(cEntryPropertiesPath + cServerRelativeUrl);
        }

        /// <summary>
        /// The JSON form of build: Id, Title and ServerRelativeUrl (an item makes its own RestID).
        /// </summary>
        protected virtual void buildFromJson()
        {
            mID = findValue(cID);
            mDisplayName = findValue(cTitle);
            mServerRelativeUrl = findValue(cServerRelativeUrl);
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
            JValue value = _jsonNode?[path] as JValue;
            return Convert.ToString(value?.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// The inner text of the first node the XPath selects (atom, d and m prefixes), or an
        /// empty string.
        /// </summary>
        public static string findXmlValue(XmlNode node, string xPath)
        {
            return IO.SelectSingleNode(node, xPath)?.InnerText ?? string.Empty;
        }

        /// <summary>
        /// The entries of a feed reply.
        /// </summary>
        protected static IEnumerable<XmlNode> feedEntries(XmlDocument feed)
        {
            return IO.SelectNodes(feed, cFeedEntriesPath).Cast<XmlNode>();
        }

        /// <summary>
        /// Reads the connector's own entry from api and builds from it, then lets readMore (when
        /// given) read the rest. False, with the error in Message, when any of it fails.
        /// </summary>
        protected bool readEntry(Uri api, Action<REST.Authorization> readMore)
        {
            Logger.EnteringMethod();
            Message = "read " + GetType().Name;

            try
            {
                REST.Authorization auth = AuthorizationsManager.GetAuthorization(Uri);
                _xmlNode = IO.Get(auth, api);
                build();
                readMore?.Invoke(auth);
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
        /// Builds a Uri from another one and a path: a path starting with "/" replaces the path
        /// of the uri, any other path is relative to the uri's folder (so a form next to a view
        /// page). Null when the uri is null.
        /// </summary>
        protected static Uri RebuildPath(Uri uri, string path)
        {
            if (uri == null || string.IsNullOrEmpty(path))
            {
                return uri;
            }
            return new Uri(uri, path);
        }

        /// <summary>
        /// Records a failed operation: not successful, the message reported, the exception logged.
        /// </summary>
        protected void handleException(Exception e)
        {
            mSuccess = false;
            Message = e.Message;
            Logger.LogException(Uri, e);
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
        /// The id under which a person or group value is compared. Members and groups read
        /// through the REST API carry their REST ids, so this is the REST id itself.
        /// </summary>
        protected string backwardsCompatibleId(string restId, IEnumerable<Member> members, IEnumerable<Group> groups)
        {
            return restId.Trim();
        }

        #endregion
    }
}

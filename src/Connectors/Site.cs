using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    /// <summary>
    /// Connector for one SharePoint site (web). Its Uri is the site URL, always with a trailing
    /// "/"; lists, members and groups of the site use it as their base.
    /// </summary>
    public class Site : BaseConnector
    {
        #region Constants

        private const string cWebApi = "_api/web";
        private const string cSiteUsersApi = "_api/web/siteusers";
        private const string cSiteGroupsApi = "_api/web/sitegroups";

        #endregion

        #region Fields

        private List<Member> mMembers;
        private List<Group> mGroups;

        #endregion

        #region Constructors

        /// <summary>
        /// A site known by its URL (for example http://server/sites/demo/).
        /// </summary>
        public Site(IActivityReporter activityReporter, Uri uri)
            : base(activityReporter, ensureSiteUri(uri))
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The users of the site (_api/web/siteusers), read on first use. An empty list when they
        /// cannot be read; the read is then tried again on the next use.
        /// </summary>
        public List<Member> Members
        {
            get
            {
                if (mMembers == null)
                {
                    mMembers = readPrincipals(cSiteUsersApi, node => new Member(ActivityReporter, this, node));
                }
                return mMembers ?? new List<Member>();
            }
        }

        /// <summary>
        /// The SharePoint groups of the site (_api/web/sitegroups), read on first use as Members are.
        /// </summary>
        public List<Group> Groups
        {
            get
            {
                if (mGroups == null)
                {
                    mGroups = readPrincipals(cSiteGroupsApi, node => new Group(ActivityReporter, this, node));
                }
                return mGroups ?? new List<Group>();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the site's own data (_api/web): id, title, server relative URL and REST id.
        /// </summary>
        /// <returns>True when the site was read.</returns>
        public bool Read()
        {
            return readEntry(General.AppendUriPath(Uri, cWebApi), null);
        }

        /// <summary>
        /// Tells whether the site answers a read of its data (see Read) with the current
        /// authorization. Never throws: a failure is logged and reported through Message.
        /// </summary>
        /// <param name="state">Not used; the callers pass null.</param>
        public bool TestConnection(object state)
        {
            return Read();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads a feed of users or groups; null when it cannot be read.
        /// </summary>
        private List<T> readPrincipals<T>(string path, Func<XmlNode, T> create)
        {
            try
            {
                XmlDocument document = IO.Get(AuthorizationsManager.GetAuthorization(Uri), General.AppendUriPath(Uri, path));
                return feedEntries(document).Select(create).ToList();
            }
            catch (Exception e)
            {
                Logger.LogException(Uri, e);
                return null;
            }
        }

        /// <summary>
        /// The site URL without query or fragment and with a trailing "/", so that relative
        /// paths (such as "_api/web" or "_layouts/...") land below the site.
        /// </summary>
        private static Uri ensureSiteUri(Uri uri)
        {
            string text = uri.GetLeftPart(UriPartial.Path);
            return new Uri(text.EndsWith("/") ? text : text + "/");
        }

        #endregion
    }
}

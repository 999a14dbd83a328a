using System;
using System.Collections.Generic;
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

        /// <summary>The entries of a feed, without the inline entries of expanded properties.</summary>
        private const string cFeedEntriesPath = "/atom:feed/atom:entry";

        #endregion

        #region Fields

        private readonly object mLock = new object();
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

        /// <summary>
        /// A site known by its URL, signed in to in the given way.
        /// </summary>
        public Site(IActivityReporter activityReporter, LoginTypes loginType, Uri uri)
            : base(activityReporter, loginType, ensureSiteUri(uri))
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
                lock (mLock)
                {
                    if (mMembers == null)
                    {
                        mMembers = readPrincipals(cSiteUsersApi, node => new Member(ActivityReporter, this, node));
                    }
                    return mMembers ?? new List<Member>();
                }
            }
        }

        /// <summary>
        /// The SharePoint groups of the site (_api/web/sitegroups), read on first use. An empty
        /// list when they cannot be read; the read is then tried again on the next use.
        /// </summary>
        public List<Group> Groups
        {
            get
            {
                lock (mLock)
                {
                    if (mGroups == null)
                    {
                        mGroups = readPrincipals(cSiteGroupsApi, node => new Group(ActivityReporter, this, node));
                    }
                    return mGroups ?? new List<Group>();
                }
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
            Logger.EnteringMethod();
            Message = "read Site";
            mSuccess = true;

            try
            {
                var auth = AuthorizationsManager.GetAuthorization(Uri);

                Uri api = General.AppendUriPath(Uri, cWebApi);

                XmlDocument document = IO.Get(auth, api);
                if (document?.DocumentElement == null)
                {
                    throw new InvalidOperationException("The site gave no answer: " + api);
                }

                _xmlNode = document.DocumentElement;

                build();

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
        /// Tells whether the site answers a request for its data (_api/web) with the current
        /// authorization. Never throws: a failure is logged and reported through Message.
        /// </summary>
        /// <param name="state">Not used; the callers pass null.</param>
        /// <returns>True when the site answered.</returns>
        public bool TestConnection(object state)
        {
            Logger.EnteringMethod();
            bool result = false;

            try
            {
                var auth = AuthorizationsManager.GetAuthorization(Uri);
                Uri api = General.AppendUriPath(Uri, cWebApi);

                XmlDocument document = IO.Get(auth, api);

                result = document?.DocumentElement != null;
                if (!result)
                {
                    Logger.LogError(api, "The site gave no answer.");
                }
                mSuccess = result;
            }
            catch (Exception e)
            {
                handleException(e);
                result = false;
            }

            Logger.ExitingMethod(result);
            return result;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads a feed of users or groups; null when it cannot be read.
        /// </summary>
        private List<T> readPrincipals<T>(string path, Func<XmlNode, T> create)
            where T : Member
        {
            List<T> result = null;
            Uri api = null;

            try
            {
                var auth = AuthorizationsManager.GetAuthorization(Uri);
                api = General.AppendUriPath(Uri, path);

                XmlDocument document = IO.Get(auth, api);

                result = new List<T>();
                XmlNodeList entries = document != null ? IO.SelectNodes(document, cFeedEntriesPath) : null;
                if (entries != null)
                {
                    foreach (XmlNode entry in entries)
                    {
                        T principal = create(entry);
                        if (principal != null)
                        {
                            result.Add(principal);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(api ?? Uri, e);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// The site URL without query or fragment and with a trailing "/", so that relative
        /// paths (such as "_api/web" or "_layouts/...") land below the site.
        /// </summary>
        private static Uri ensureSiteUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return uri;
            }

            string text = uri.GetLeftPart(UriPartial.Path);
            if (!text.EndsWith("/"))
            {
                text += "/";
            }
            return new Uri(text);
        }

        #endregion
    }
}

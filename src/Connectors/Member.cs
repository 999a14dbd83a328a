/*
 * Represents a SharePoint user or group read from the REST API, exposing login, account name,
 * email and principal type. GetCurrentUserAsync fetches the signed-in user for a site and
 * constructs a Member from the returned entry. Its build override fills these fields after the
 * base connector's build. Static filter lists, shared by every instance and seeded once by the
 * static constructor, drive a name check that flags system and service accounts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using O365Comm.Connectors.UserStates;
using O365Comm.REST;
using O365Comm.Utilities;

using static O365Comm.Utilities.Logger;

namespace O365Comm.Connectors
{
    public class Member : BaseConnector
    {
        /// <summary>
        /// Process-wide lists: a change made by any caller affects the filtering of every Member.
        /// Entries are compared against a lowercased name, so they must be lowercase to match.
        /// </summary>
        public static List<string> StartsWithFilters { get; } = new List<string>();
        public static List<string> EndsWithFilters { get; } = new List<string>();
        public static List<string> ContainsFilters { get; } = new List<string>();

        public const string cEmail = "Email";

        public const string cLoginName = "LoginName";

        public const string cPrincipalType = "PrincipalType";

        ///
        /// bug #4139 - strings to filter out specific users
        ///
        public const string cNTAuthority = "nt_authority";
        public const string cSystemAccount = "system account";
        public const string cSystemAdministrator = "administrator";
        public const string cSrchCtrl = "srchcrl";

        /// url segment of the user display page
        private const string cUserDisplayPageSegment = "_layouts/userdisp.aspx?ID=";

        /// <summary>
        /// Fields start empty or None and keep those values when there is no node or a property is
        /// missing.
        /// </summary>
        private string mAccountName = "";
        private string mLoginName = "";
        private string mEmail = "";
        private Uri mPersonalUrl;
        private Uri mPictureUrl;
        private PrincipalTypes mPrincipalType = PrincipalTypes.None;

        /// <summary>
        /// Each named member is a single bit and All is their sum, 15, so a parsed value may
        /// combine types, such as 5 for a user plus a security group.
        /// </summary>
        public enum PrincipalTypes
        {
            None = 0,
            User = 1,
            DistributionList = 2,
            SecurityGroup = 4,
            SharePointGroup = 8,
            All = 15
        }

        public Member(IActivityReporter activityReporter, Uri uri)
            : base(activityReporter, uri)
        {
        }

        public Member(IActivityReporter activityReporter, BaseConnector container, XmlNode n)
            : base(activityReporter, container, n)
        {
        }

        public Member(IActivityReporter activityReporter, BaseConnector container, String id)
            : base(activityReporter, container, id)
        {
        }

        /// <summary>
        /// Runs once before Member is first used. Names ending in "$", and names containing any of
        /// the four listed strings, are then filtered.
        /// </summary>
        static Member()
        {
            EndsWithFilters.Add("$");
            ContainsFilters.Add(cNTAuthority);
            ContainsFilters.Add(cSystemAccount);
            ContainsFilters.Add(cSystemAdministrator);
            ContainsFilters.Add(cSrchCtrl);
        }

        /// <summary>
        /// Returns null for a null site, an empty reply or any exception; a reply with no entry is
        /// logged with the server's error. Cancellation arrives as an exception caught here, so it
        /// also yields null instead of propagating.
        /// </summary>
        public static async Task<Member> GetCurrentUserAsync(Site site, CancellationToken cancellationToken)
        {
            Member result = null;

            if (site != null)
            {
                try
                {
                    // Fully qualified because the imported UserStates namespace has its own
                    // Authorization class.
                    REST.Authorization auth = AuthorizationsManager.GetAuthorization(site.Uri);

                    Uri api = General.AppendUriPath(site.Uri, "_api/web/CurrentUser");

                    XmlDocument document = await IO.GetAsync(auth, api, cancellationToken)
                        .ConfigureAwait(false);

                    if (document != null)
                    {
                        XmlNode node = IO.SelectSingleNode(document, cItemEntryDeepPath);

                        if (node != null)
                        {
                            // The site becomes the container of the new Member.
                            result = new Member(site.ActivityReporter, site, node);
                        }
                        else
                        {
                            // The server's error, when the reply holds one, else a fixed message.
                            Logger.LogError(api, IO.GetErrorInfo(document) ?? "Get current user operation failed.");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException(site.Uri, e);
                    result = null;
                }
            }

            return result;
        }

        #region build

        /// <summary>
        /// builds the attributes of the object
        /// </summary>
        protected override void build()
        {
            EnteringMethod();

            // Base parsing runs before the member properties are read.
            base.build();

            if (_xmlNode != null)
            {
                string xpath = ".//m:properties/d:";

                mEmail = findValue(xpath + cEmail);
                mLoginName = findValue(xpath + cLoginName);
                mAccountName = mLoginName;

                // The account name is the text after the last '|', so "a|b|c" gives "c". A name
                // with no '|', or with one only at position 0, is kept whole.
                int pos = mAccountName.LastIndexOf('|');

                if (pos > 0)
                {
                    mAccountName = mAccountName.Substring(pos + 1);
                }

                string s = findValue(xpath + cPrincipalType);

                if (!string.IsNullOrEmpty(s))
                {
                    int principalType = 0;

                    // Non-numeric text keeps None. Any integer is cast without a range check, so a
                    // value such as 16 is kept as is.
                    if (Int32.TryParse(s, out principalType))
                    {
                        mPrincipalType = (PrincipalTypes)principalType;
                    }
                }
            }

            ExitingMethod();
        }

        /// <summary>
        /// Expects a non-null name, since it lowercases it directly. Checks run starts-with, then
        /// ends-with, then contains, returning true at the first match; "Machine$" matches the "$"
        /// suffix.
        /// </summary>
        private bool filtered(string displayName)
        {
            displayName = displayName.ToLower();

            foreach (string filter in StartsWithFilters)
            {
                if (displayName.StartsWith(filter))
                {
                    return true;
                }
            }

            foreach (string filter in EndsWithFilters)
            {
                if (displayName.EndsWith(filter))
                {
                    return true;
                }
            }

            foreach (string filter in ContainsFilters)
            {
                if (displayName.Contains(filter))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion build


        #region properties

        public string AccountName
        {
            get
            {
                return (mAccountName);
            }

            set
            {
                mAccountName = value;
            }
        }

        public string LoginName
        {
            get
            {
                return (mLoginName);
            }

            set
            {
                mLoginName = value;
            }
        }

        public string Email
        {
            get
            {
                return (mEmail);
            }
            set
            {
                mEmail = value;
            }
        }

        public Uri PersonalUrl
        {
            get
            {
                return (mPersonalUrl);
            }
            set
            {
                mPersonalUrl = value;
            }
        }

        public Uri PictureUrl
        {
            get
            {
                return (mPictureUrl);
            }

            set
            {
                mPictureUrl = value;
            }
        }

        public PrincipalTypes PrincipalType
        {
            get
            {
                return mPrincipalType;
            }
        }

        /// <summary>
        /// Built by concatenating the text of mUri, the user display page segment and mID, so no
        /// separator is inserted; null when mUri is unset.
        /// </summary>
        public override Uri DisplayUri
        {
            get
            {
                if (mUri != null)
                {
                    return new Uri(mUri.ToString() + cUserDisplayPageSegment + mID);
                }

                return null;
            }
        }
        #endregion properties
    }
}

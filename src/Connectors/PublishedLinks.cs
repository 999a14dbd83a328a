using System;
using System.Collections.Generic;
using Microsoft.Win32;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    /// <summary>
    /// Communicates with the Published Links in the local Office installation
    /// </summary>
    public class PublishedLinks : BaseConnector
    {
        #region Constants

        /// <summary>
        /// These markers are declared for parsing link entries but are not read by any code shown.
        /// </summary>
        const string cURL = "URL=";
        const string cDavWWWRoot = "/davwwwroot";
        const string cFile = "file://";
        const string cHttp = "http://";
        const string cHttps = "https://";
        const string cSSL = "@ssl";

        /// <summary>
        /// Registry paths under which each Office version keeps its SharePoint tracking data, one
        /// per version from 11.0 to 15.0.
        /// </summary>
        public const string cOffice11Hive = "Software\\Microsoft\\Office\\11.0\\SharePointTracking";
        public const string cOffice12Hive = "Software\\Microsoft\\Office\\12.0\\SharePointTracking";
        public const string cOffice14Hive = "Software\\Microsoft\\Office\\14.0\\SharePointTracking";
        public const string cOffice15Hive = "Software\\Microsoft\\Office\\15.0\\SharePointTracking";
        #endregion

        #region Public Properties
        /// <summary>
        /// Get all the SharePoint Urls in Recently Open Files.
        /// </summary>
        public static List<string> SharePointLinks
        {
            // Always returns a new empty list; callers get a separate instance on every read.
            get 
            {
                List<string> locations = new List<string>();
                return locations;
            }
        }
        #endregion

        #region Public Constructor
        /// <summary>
        /// Create a new instance
        /// </summary>
		public PublishedLinks(IActivityReporter activityReporter, Uri uri)
			: base(activityReporter, General.EnsureContainerUri(uri))
        {
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Return all SharePoint Urls in Place Bar Items for Office11.
        /// </summary>
        /// <returns>A list of SharePoint Urls</returns>
        private static List<string> grabOffice11SharePointLinks()
        {
            // Returns a new empty list on every call, as do the other grab methods below.
            List<string> locations = new List<string>();
            return locations;
        }

        /// <summary>
        /// Return all SharePoint Urls in Place Bar Items for Office12.
        /// </summary>
        /// <returns>A list of SharePoint Urls</returns>
        private static List<string> grabOffice12SharePointLinks()
        {
            List<string> locations = new List<string>();
            return locations;
        }

        /// <summary>
        /// Return all SharePoint Urls in Place Bar Items for Office14.
        /// </summary>
        /// <returns>A list of SharePoint Urls</returns>
        private static List<string> grabOffice14SharePointLinks()
        {
            List<string> locations = new List<string>();
            return locations;
        }

        /// <summary>
        /// Return all SharePoint Urls in Place Bar Items for Office15.
        /// </summary>
        /// <returns>A list of SharePoint Urls</returns>
        private static List<string> grabOffice15SharePointLinks()
        {
            List<string> locations = new List<string>();
            return locations;
        }
        #endregion
    }
}

using System;
using System.Xml;
using O365Comm.REST;

namespace O365Comm.Utilities
{
    /// <summary>
    /// Tools to help work with SharePoint
    /// </summary>
    public class SharePoint
    {
        /// <summary>
        /// Layouts folder
        /// </summary>
        private const string cLayouts = "_layouts";

        /// <summary>
        /// Upload.aspx
        /// </summary>
        private const string cUploadForm = "Upload.aspx";

        /// <summary>
        /// RootFolder
        /// </summary>
        private const string cRootFolder = "RootFolder";


        /// <summary>
		/// Format a DateTime for SharePoint
		/// </summary>
		/// <param name="dt">DateTime to format</param>
		/// <param name="utcTime">If true, output in UTC time</param>
		/// <returns>String in SharePoint date format</returns>
		public static string ToDateTimeFormat(DateTime dt, bool utcTime)
        {
            // SharePointISODateTime does the formatting; this method only picks local or UTC
            // output.
            SharePointISODateTime sharePointDT = new SharePointISODateTime(dt);

            // False gives the SharePoint local-time string, true the Zulu (UTC) string.
            if (!utcTime)
            {
                return sharePointDT.ToSharePointDateTimeString();
            }
            else
            {
                return sharePointDT.ToZuluString();
            }
        }

        /// <summary>
        /// Format a date only datetime as an ISO string
        /// </summary>
        /// <param name="dt">DateTime to format</param>
        /// <returns>DateTime flormatted as an ISO constant</returns>
        public static string ToDateOnlyFormat(DateTime dt)
        {
            // Date-only output, so any time of day in dt does not appear in the result.
            SharePointISODateTime sharePointDT = new SharePointISODateTime(dt);

            return sharePointDT.ToSharePointDateOnlyString();
        }

        /// <summary>
        /// Build the URL for creating a new file
        /// </summary>
        /// <param name="containerUri">URL of container in which to create the file</param>
        /// <param name="path">Absolute path to the document library (leading /)</param>
        /// <param name="isFolder">Determines whether a folder or file is being built</param>
        /// <returns>URL to upload a new file</returns>
        public static Uri BuildCreateUri(Uri containerUri, string path, bool isFolder)
        {
            // Stays null and is returned as is when no container is given.
            Uri uploadUri = null;

            if (containerUri == null)
            {
                return uploadUri;
            }

            // See if there is a path
            if ((path == null) || (path.Length == 0) || (path.Trim().Length == 0))
            {
                // If not, add the trailing "?Type=1" and return the URI
                if (!isFolder)
                {
                    uploadUri = containerUri;
                }
                else
                {
                    // Type=1 marks a folder request; a file with no path uses the container
                    // address unchanged.
                    uploadUri = new Uri(containerUri.ToString() + "?Type=1");
                }
            }
            else
            {
                // Make sure the path has a leading '/'
                if (!path.StartsWith("/"))
                {
                    // RootFolder must be absolute, so "Docs/Sub" becomes "/Docs/Sub".
                    path = "/" + path;
                }
                // Encoded but for its slashes, so characters such as '&', '#' or '+' stay in the value.
                path = Uri.EscapeDataString(path).Replace("%2F", "/");
                
                if (!isFolder)
                {
                    uploadUri = new Uri(containerUri.ToString() + "?RootFolder=" + path);
                }
                else
                {
                    // Example: container ".../Lists/Docs", path "/Sub" gives
                    // ".../Lists/Docs?RootFolder=/Sub&Type=1".
                    uploadUri = new Uri(containerUri.ToString() + "?RootFolder=" + path + "&Type=1");
                }
            }

            return uploadUri;
        }

		/// <summary>
		/// Locate the first node that matches the provided element name
		/// </summary>
		/// <param name="node">First node to examine</param>
		/// <param name="elementName">Element name to search for</param>
		/// <returns>String contents of matched element</returns>
		public static string FindValue(XmlNode node, string elementName)
        {
            if (node == null)
            {
                // An empty string, never null, for a missing node, so callers can test with
                // IsNullOrEmpty.
                return "";
            }

            XmlNode sourceNode = IO.SelectSingleNode(node, elementName);

            if (sourceNode == null)
            {
                // A missing element also yields an empty string, so it cannot be told apart from
                // an element with empty text.
                return "";
            }
            else
            {
                return sourceNode.InnerText;
            }
        }

		/// <summary>
		/// Restrict found members to those with an Email
		/// </summary>
		/// <param name="node">Node to check</param>
		/// <returns>True if has an email, false otherwise</returns>
        public static bool PassMemberFilter(XmlNode node)
        {
            // Relies on the "m" and "d" prefixes being resolvable by IO.SelectSingleNode.
            string prefix = ".//m:properties/d:";

            // An absent Email element and an empty one both fail the filter.
            return (!string.IsNullOrEmpty(FindValue(node, prefix + "Email")));
        }

		/// <summary>
		/// Restrict found groups to those with an Email
		/// </summary>
		/// <param name="node">Node to check</param>
		/// <returns>True if has an email, false otherwise</returns>
        public static bool PassGroupFilter(XmlNode node)
        {
            string prefix = ".//m:properties/d:";

            return (!string.IsNullOrEmpty(FindValue(node, prefix + "Email")));
        }
    }
}

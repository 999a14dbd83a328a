using System;
using System.Xml;

using Newtonsoft.Json.Linq;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Hyperlink or Picture column (URL). Its value is an SP.FieldUrlValue (Url and Description);
    /// items carry it as text "url, description" (FieldValuesAsText) or "description, url" (the
    /// raw value, joined from the Description and Url nodes in that order). d:DisplayFormat is
    /// SharePoint's UrlFieldFormatType: 0 hyperlink, 1 picture.
    /// </summary>
    public class HyperlinkOrPicture : BaseColumn
    {
        public const string cDisplayFormat = "DisplayFormat";

        public const string cMetadataType = "SP.FieldUrlValue";

        private const string cSeparator = ", ";

        private readonly bool _isPicture;

        public HyperlinkOrPicture(XmlNode column)
            : base(column)
        {
            _isPicture = (readProperty(cDisplayFormat) == "1");
        }

        /// <summary>
        /// A Uri is sent as its link; see the string overload for text.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            if (theValue is Uri)
            {
                return GetServerValue(((Uri)theValue).OriginalString, parentContainer);
            }

            return base.GetServerValue(theValue, parentContainer);
        }

        /// <summary>
        /// "url, description" or "url" becomes
        /// {"__metadata":{"type":"SP.FieldUrlValue"},"Url":"..","Description":".."}; without a
        /// description the url is the description, as SharePoint does. Empty text clears the
        /// value (null).
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            string url;
            string description;

            split(s, out url, out description);

            JObject value = new JObject(
                new JProperty("__metadata", new JObject(new JProperty("type", cMetadataType))),
                new JProperty("Url", url),
                new JProperty("Description", string.IsNullOrEmpty(description) ? url : description));

            return value.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The link text as SharePoint shows it in a list view: the description (the url when the
        /// description is empty); for a picture, the picture's url.
        /// </summary>
        public override string GetFormattedValue(string theValue)
        {
            if (string.IsNullOrWhiteSpace(theValue))
            {
                return theValue;
            }

            string url;
            string description;

            split(theValue, out url, out description);

            if (_isPicture || string.IsNullOrEmpty(description))
            {
                return url;
            }

            return description;
        }

        #region Helpers

        /// <summary>
        /// Splits "url, description", "description, url" (the url is the part that looks like
        /// one) or "url", each part trimmed; the text is split before it is trimmed, so a
        /// separator at its end still separates.
        /// </summary>
        private static void split(string s, out string url, out string description)
        {
            url = s.Trim();
            description = string.Empty;

            int first = s.IndexOf(cSeparator, StringComparison.Ordinal);

            if (first < 0)
            {
                return;
            }

            string head = s.Substring(0, first).Trim();
            int last = s.LastIndexOf(cSeparator, StringComparison.Ordinal);
            string tail = s.Substring(last + cSeparator.Length).Trim();

            if (!looksLikeUrl(head) && looksLikeUrl(tail))
            {
                url = tail;
                description = s.Substring(0, last).Trim();
            }
            else
            {
                url = head;
                description = s.Substring(first + cSeparator.Length).Trim();
            }
        }

        private static bool looksLikeUrl(string s)
        {
            if (s.StartsWith("/"))
            {
                return true;
            }

            Uri uri;

            if (!Uri.TryCreate(s, UriKind.Absolute, out uri))
            {
                return false;
            }

            return (uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps)
                   || (uri.Scheme == Uri.UriSchemeFtp) || (uri.Scheme == Uri.UriSchemeFile)
                   || (uri.Scheme == Uri.UriSchemeMailto);
        }

        #endregion Helpers
    }
}

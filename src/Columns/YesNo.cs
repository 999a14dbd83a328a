using System;
using System.Xml;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Yes/No column (Boolean, Flag): sent as "true"/"false", shown as "Yes"/"No".
    /// </summary>
    public class YesNo : BaseColumn
    {
        public const string cDefaultType = "Boolean";

        public const string cYes = "Yes";

        public const string cNo = "No";

        #region Constructors

        public YesNo(XmlNode column)
            : base(column)
        {
        }

        #endregion Constructors

        /// <summary>
        /// "true" for true, "1", "yes", "true"; "false" for false, "0", "no", "false" (any case);
        /// empty text clears the value (null); other text is sent as is for the server to refuse.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            bool? value = parse(s);

            if (value.HasValue)
            {
                return value.Value ? "true" : "false";
            }

            return s;
        }

        /// <summary>
        /// "Yes" or "No" as SharePoint shows the value; other text as it is.
        /// </summary>
        public override string GetFormattedValue(string theValue)
        {
            bool? value = parse(theValue);

            if (value.HasValue)
            {
                return value.Value ? cYes : cNo;
            }

            return theValue;
        }

        private static bool? parse(string s)
        {
            switch (s?.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "yes":
                    return true;

                case "false":
                case "0":
                case "no":
                    return false;

                default:
                    return null;
            }
        }
    }
}

using System.Xml;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Yes/No column (Boolean, Flag): sent as "true"/"false".
    /// </summary>
    public class YesNo : BaseColumn
    {
        public YesNo(XmlNode column)
            : base(column)
        {
        }

        /// <summary>
        /// "true" for "1", "yes", "true"; "false" for "0", "no", "false" (any case); empty text
        /// clears the value (null); other text is sent as is for the server to refuse.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            switch (s?.Trim().ToLowerInvariant())
            {
                case null:
                case "":
                    return null;

                case "true":
                case "1":
                case "yes":
                    return "true";

                case "false":
                case "0":
                case "no":
                    return "false";

                default:
                    return s;
            }
        }
    }
}

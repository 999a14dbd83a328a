using System.Collections.Generic;
using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// One value of a list item as read from the server: its text (complex values, e.g. a
    /// hyperlink's Description and Url, join their parts with ", ").
    /// </summary>
    public class ColumnData
    {
        public string Value { get; private set; }

        /// <summary>
        /// The nodes of a complex value are not kept: only the text is read.
        /// </summary>
        public ColumnData(string value, List<XmlNode> nodes)
        {
            Value = value;
        }

        public void SetData(string value, List<XmlNode> nodes)
        {
            Value = value;
        }

        /// <summary>
        /// The text of the value, so a ColumnData can stand where a string is expected; null
        /// stays null.
        /// </summary>
        public static implicit operator string(ColumnData data)
        {
            return data?.Value;
        }
    }
}

using System.Collections.Generic;
using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// One value of a list item as read from the server: its text and, for a complex value
    /// (e.g. a hyperlink's Description and Url), the child nodes it was joined from.
    /// </summary>
    public class ColumnData
    {
        /// <summary>
        /// The value's text; complex values join their parts with ", ".
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// The nodes of a complex value; null for a simple one.
        /// </summary>
        public List<XmlNode> Nodes { get; private set; }

        #region Constructors

        public ColumnData(string value, List<XmlNode> nodes)
        {
            SetData(value, nodes);
        }

        #endregion Constructors

        public void SetData(string value, List<XmlNode> nodes)
        {
            Value = value;
            Nodes = nodes;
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

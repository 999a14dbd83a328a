/*
 * A single-line text column: it is built either from a name, which gives it the fixed type "Text",
 * or from a column XML node, and it always reports itself as text.
 */
using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Single line of text column (Text).
    /// </summary>
    public class SingleText : BaseColumn
    {
        public const string cDefaultType = "Text";

        public override bool IsText
        {
            get
            {
                return true;
            }
        }

        #region Constructors

        public SingleText(string name)
            : base(name, cDefaultType)
        {
        }

        public SingleText(XmlNode column)
            : base(column)
        {
        }

        #endregion Constructors
    }
}

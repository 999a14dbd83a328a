using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Multiple lines of text column (Note); the value is sent and shown as it is, rich text
    /// included.
    /// </summary>
    public class MultipleText : BaseColumn
    {
        public const string cDefaultType = "Note";

        public override bool IsText
        {
            get
            {
                return true;
            }
        }

        #region Constructors

        public MultipleText(XmlNode column)
            : base(column)
        {
        }

        #endregion Constructors
    }
}

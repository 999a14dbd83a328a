using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Multiple lines of text column (Note); the value is sent and shown as it is, rich text
    /// included.
    /// </summary>
    public class MultipleText : BaseColumn
    {
        public override bool IsText
        {
            get
            {
                return true;
            }
        }

        public MultipleText(XmlNode column)
            : base(column)
        {
        }
    }
}

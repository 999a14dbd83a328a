using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Number column (Number, Counter): a double, sent as invariant text.
    /// </summary>
    public class Number : NumberBase
    {
        public Number(XmlNode column)
            : base(column)
        {
        }
    }
}

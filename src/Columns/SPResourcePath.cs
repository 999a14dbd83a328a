/*
 * Column for SP.ResourcePath fields that keeps the server text unchanged, returning an empty
 * string for null or empty input.
 */
using System.Xml;

namespace O365Comm.Columns
{
    public class SPResourcePath : BaseColumn
    {
        /// <summary>
        /// Same text as Factory.cSPResourcePath, the name that routes a field to this class.
        /// </summary>
        public const string cDefaultType = "SP.ResourcePath";

        #region Constructors

        public SPResourcePath(string name)
            : base(name, cDefaultType)
        {
        }

        public SPResourcePath(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
        }

        #endregion build

        public string GetValue(string s)
        {
            if ((s == null) || (s.Length == 0))
            {
                return string.Empty;
            }
            else
            {
                return s;
            }
        }
    }
}

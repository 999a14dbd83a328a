/*
 * Column for Guid-typed fields that keeps the server text as is, turning null or empty into an
 * empty string.
 */
using System;
using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Shadows System.Guid for all code in O365Comm.Columns, which refers to this class by the bare
    /// name.
    /// </summary>
    public class Guid : BaseColumn
    {
        public const string cDefaultType = "Guid";

        #region Constructors

        public Guid(string name)
            : base(name, cDefaultType)
        {
        }

        public Guid(XmlNode column)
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
                return "";
            }
            else
            {
                return s;
            }
        }
    }
}

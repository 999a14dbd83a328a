/*
 * Column for the File field type. Its constructors defer to BaseColumn and its build step adds
 * nothing, so all parsing comes from the base class.
 */
using System;
using System.Xml;

namespace O365Comm.Columns
{
    public class File : BaseColumn
    {
        /// <summary>
        /// The type name passed to BaseColumn when a column is created by name alone.
        /// </summary>
        public const string cDefaultType = "File";

        #region Constructors

        public File(string name)
            : base(name, cDefaultType)
        {
        }

        public File(XmlNode column)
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

        public Uri GetValue(string s)
        {
            if (s?.Length != 0)
            {
                return null;
            }
            else
            {
                return null;
            }
        }
    }
}

/*
 * Column for a list item's attachments. It adds no parsing beyond BaseColumn and only exposes the
 * names and XPath used to find attachment file names in an Atom entry.
 */
using System.Xml;

namespace O365Comm.Columns
{
    public class Attachments : BaseColumn
    {
        public const string cContentNode = "AttachmentFiles";

        public const string cAttachmentNameField = "FileName";

        /// <summary>
        /// Matches every FileName under the inlined AttachmentFiles link, using the atom, m and d
        /// prefixes.
        /// </summary>
        public static readonly string cAttachmentNamePath = ".//atom:link[@title='AttachmentFiles']/m:inline//d:FileName";

        public const string cDefaultType = "Attachments";

        #region Constructors

        public Attachments(string name)
            : base(name, cDefaultType)
        {
        }

        public Attachments(XmlNode column)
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
    }
}

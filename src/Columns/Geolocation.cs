/*
 * Geolocation column that relies entirely on BaseColumn to parse its node.
 */
using System.Xml;

namespace O365Comm.Columns
{
    public class Geolocation : BaseColumn
    {
        public Geolocation(XmlNode node) : base(node)
        {
        }
    }
}

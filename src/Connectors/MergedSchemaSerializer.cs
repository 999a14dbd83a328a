/*
 * Converts a name-keyed column dictionary to and from an XML string. ToXml wraps each column's own
 * XML in MergedSchema/Fields elements, and FromXml rebuilds the dictionary from Field elements
 * through the column factory. The Xml property routes reads and writes through these two methods.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using O365Comm.Columns;

namespace O365Comm.Connectors
{
    public class MergedSchemaSerializer
    {
        private Dictionary<string, BaseColumn> _mergedSchema = new Dictionary<string, BaseColumn>();
        public Dictionary<string, BaseColumn> MergedSchema { get { return _mergedSchema; } }

        public MergedSchemaSerializer(Dictionary<string, BaseColumn> mergedSchema) {
            _mergedSchema = mergedSchema;
        }

        public string ToXml() {
            // write the "Fields" collection to XML
            StringWriter sw = new StringWriter();
            XmlWriter writer = new XmlTextWriter(sw);
            writer.WriteStartElement("MergedSchema");
            writer.WriteStartElement("Fields");
            foreach(var col in _mergedSchema) {
                // Each column's XML is inserted unescaped, so it must be well-formed for FromXml
                // to load it back.
                writer.WriteRaw(col.Value.ToXml());
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Flush();
            writer.Close();

            return sw.ToString();
        }

        public string Xml {
            get {
                return ToXml();
            }
            set {
                FromXml(value);
            }
        }

        public void FromXml(string xml) {
            // The old dictionary is replaced before parsing, so if LoadXml throws, the schema is
            // left empty.
            _mergedSchema = new Dictionary<string, BaseColumn>();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // "//Field" matches Field elements at any depth, not just those under Fields.
            var fieldNodes = doc.SelectNodes("//Field");
            foreach(XmlNode node in fieldNodes) {
                var col = O365Comm.Columns.Factory.CreateColumn(node);
                // Nodes the factory returns null for are skipped, and a later column with the same
                // Name overwrites an earlier one.
                if(col != null) {
                    _mergedSchema[col.Name] = col;
                }
            }
        }

    }
}

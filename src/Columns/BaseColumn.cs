using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

using O365Comm.Connectors;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Columns
{
    /// <summary>
    /// A SharePoint field (list column): its internal name, entity name and type, and how its
    /// values go to and come from the server. Columns are ordered and compared by Name (ordinal),
    /// so they can key a SortedList.
    /// </summary>
    public class BaseColumn : IComparable, IComparable<BaseColumn>
    {
        internal const string cDataServicesNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";

        internal const string cMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        private const string cInternalName = "InternalName";
        private const string cEntityPropertyName = "EntityPropertyName";
        private const string cTitle = "Title";
        private const string cEnforceUniqueValues = "EnforceUniqueValues";

        /// <summary>
        /// The node the column was built from: a field entry from the server, a Field node
        /// written by ToXml, or a Predicate node; null for a column built from a name.
        /// </summary>
        protected XmlNode _node;

        /// <summary>
        /// The field's TypeAsString, e.g. "Text", "LookupMulti"; null when the node names none.
        /// </summary>
        protected string _type;

        private readonly string _title;

        /// <summary>
        /// The field's internal name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The name of the field's property in REST entries (d:EntityPropertyName); Name when the
        /// field names none.
        /// </summary>
        public string EntityName { get; }

        public bool EnforceUniqueValues { get; set; }

        /// <summary>
        /// True for the columns whose values are plain text.
        /// </summary>
        public virtual bool IsText
        {
            get
            {
                return false;
            }
        }

        #region Constructors

        public BaseColumn(string name, string type)
        {
            Name = name;
            EntityName = name;
            _type = type;
        }

        public BaseColumn(XmlNode column)
        {
            _node = column;

            Name = readProperty(cInternalName) ?? readAttribute("Name") ?? readAttribute(cInternalName);

            string entityName = readProperty(cEntityPropertyName) ?? readAttribute("EntityName");
            EntityName = string.IsNullOrEmpty(entityName) ? Name : entityName;

            _type = readProperty(Factory.cTypeAsString) ?? readAttribute("Type");

            _title = readProperty(cTitle) ?? readAttribute(cTitle) ?? readAttribute("DisplayName");

            EnforceUniqueValues = IsTrue(readProperty(cEnforceUniqueValues));
        }

        #endregion Constructors

        #region Values

        /// <summary>
        /// The value to send for this column in a verbose JSON body. Strings go to the string
        /// overload, DateTime values become UTC ISO text (2026-12-01T10:00:00Z), booleans
        /// "true"/"false", null stays null and other values use the invariant culture.
        /// </summary>
        public virtual string GetServerValue(object theValue, Site parentContainer)
        {
            if (theValue == null)
            {
                return null;
            }

            if (theValue is string)
            {
                return GetServerValue((string)theValue, parentContainer);
            }

            if (theValue is ColumnData)
            {
                return GetServerValue(((ColumnData)theValue).Value, parentContainer);
            }

            return ToInvariantString(theValue);
        }

        /// <summary>
        /// The string as it is.
        /// </summary>
        public virtual string GetServerValue(string s, Site parentContainer)
        {
            return s;
        }

        /// <summary>
        /// Strings and ColumnData go to the string overload; other values are first turned into
        /// their invariant text.
        /// </summary>
        public virtual string GetFormattedValue(object theValue)
        {
            if (theValue is ColumnData)
            {
                return GetFormattedValue(((ColumnData)theValue).Value);
            }

            if ((theValue == null) || (theValue is string))
            {
                return GetFormattedValue((string)theValue);
            }

            return GetFormattedValue(ToInvariantString(theValue));
        }

        /// <summary>
        /// The text as it is.
        /// </summary>
        public virtual string GetFormattedValue(string theValue)
        {
            return theValue;
        }

        /// <summary>
        /// The JSON property name used to write this column: EntityName ("Id" is appended by the
        /// lookup and person columns).
        /// </summary>
        public virtual string GetServerName()
        {
            return EntityName;
        }

        #endregion Values

        #region XML

        /// <summary>
        /// A Field element (no namespace of its own; it declares the d and m prefixes) holding the
        /// field's d: properties: InternalName, EntityPropertyName, TypeAsString, Title,
        /// EnforceUniqueValues and every other property of the node the column was built from.
        /// Columns.Factory.CreateColumn rebuilds the same column from it.
        /// </summary>
        public string ToXml()
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Fragment
            };

            StringBuilder sb = new StringBuilder();

            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement(Factory.cField);
                w.WriteAttributeString("xmlns", "d", null, cDataServicesNamespace);
                w.WriteAttributeString("xmlns", "m", null, cMetadataNamespace);

                writeProperty(w, cInternalName, null, Name);
                writeProperty(w, cEntityPropertyName, null, EntityName);
                writeProperty(w, Factory.cTypeAsString, null, _type);
                writeProperty(w, cTitle, null, _title);
                writeProperty(w, cEnforceUniqueValues, "Edm.Boolean", EnforceUniqueValues ? "true" : "false");

                foreach (XmlNode property in sourceProperties())
                {
                    switch (property.LocalName)
                    {
                        case cInternalName:
                        case cEntityPropertyName:
                        case Factory.cTypeAsString:
                        case cTitle:
                        case cEnforceUniqueValues:
                            break;

                        default:
                            property.WriteTo(w);
                            break;
                    }
                }

                w.WriteEndElement();
            }

            return sb.ToString();
        }

        #endregion XML

        #region Comparison

        public int CompareTo(BaseColumn other)
        {
            if (other == null)
            {
                return 1;
            }

            return string.CompareOrdinal(Name, other.Name);
        }

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            BaseColumn other = obj as BaseColumn;

            if (other == null)
            {
                throw new ArgumentException("Object is not a BaseColumn", nameof(obj));
            }

            return CompareTo(other);
        }

        public override bool Equals(object obj)
        {
            BaseColumn other = obj as BaseColumn;

            return (other != null) && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return (Name == null) ? 0 : StringComparer.Ordinal.GetHashCode(Name);
        }

        #endregion Comparison

        #region Helpers

        /// <summary>
        /// The text of the d: property of the node, or null when it is absent or m:null.
        /// </summary>
        protected string readProperty(string propertyName)
        {
            XmlNode node = IO.SelectSingleNode(_node, ".//d:" + propertyName);

            if ((node == null) || isNull(node))
            {
                return null;
            }

            return node.InnerText;
        }

        /// <summary>
        /// "true" (any case) and "1" are true; anything else, null included, is false.
        /// </summary>
        protected static bool IsTrue(string s)
        {
            if (s == null)
            {
                return false;
            }

            s = s.Trim();

            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || (s == "1");
        }

        /// <summary>
        /// A value as invariant text: DateTime as UTC ISO, booleans "true"/"false", formattable
        /// values with the invariant culture.
        /// </summary>
        protected static string ToInvariantString(object theValue)
        {
            if (theValue == null)
            {
                return null;
            }

            if (theValue is DateTime)
            {
                return ToServerDateText((DateTime)theValue, false);
            }

            if (theValue is DateTimeOffset)
            {
                return ToServerDateText(((DateTimeOffset)theValue).UtcDateTime, false);
            }

            if (theValue is SharePointISODateTime)
            {
                return ToServerDateText(((SharePointISODateTime)theValue).DateTime, false);
            }

            if (theValue is bool)
            {
                return ((bool)theValue) ? "true" : "false";
            }

            IFormattable formattable = theValue as IFormattable;

            if (formattable != null)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return theValue.ToString();
        }

        /// <summary>
        /// A date as SharePoint reads it: UTC ISO text (2026-12-01T10:00:00Z), or for a date only
        /// field the local date at midnight (2026-12-01T00:00:00).
        /// </summary>
        protected static string ToServerDateText(DateTime dateTime, bool dateOnly)
        {
            return dateOnly ? Utilities.SharePoint.ToDateOnlyFormat(dateTime) : Utilities.SharePoint.ToDateTimeFormat(dateTime, true);
        }

        private string readAttribute(string attributeName)
        {
            return _node?.Attributes?[attributeName]?.Value;
        }

        private static bool isNull(XmlNode node)
        {
            XmlElement element = node as XmlElement;

            return (element != null) && IsTrue(element.GetAttribute("null", cMetadataNamespace));
        }

        private static void writeProperty(XmlWriter w, string name, string edmType, string value)
        {
            if (value == null)
            {
                return;
            }

            w.WriteStartElement("d", name, cDataServicesNamespace);

            if (edmType != null)
            {
                w.WriteAttributeString("m", "type", cMetadataNamespace, edmType);
            }

            w.WriteString(value);
            w.WriteEndElement();
        }

        /// <summary>
        /// The d: property elements of the node the column was built from: the children of a
        /// Field (or m:properties) node, or the m:properties of a field entry.
        /// </summary>
        private IEnumerable<XmlNode> sourceProperties()
        {
            List<XmlNode> properties = new List<XmlNode>();

            XmlNode container = _node;

            if ((container != null) && !hasDataChild(container))
            {
                container = IO.SelectSingleNode(_node, "./atom:content/m:properties")
                            ?? IO.SelectSingleNode(_node, ".//m:properties");
            }

            if (container != null)
            {
                foreach (XmlNode child in container.ChildNodes)
                {
                    if ((child.NodeType == XmlNodeType.Element) && (child.NamespaceURI == cDataServicesNamespace))
                    {
                        properties.Add(child);
                    }
                }
            }

            return properties;
        }

        private static bool hasDataChild(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if ((child.NodeType == XmlNodeType.Element) && (child.NamespaceURI == cDataServicesNamespace))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion Helpers
    }
}

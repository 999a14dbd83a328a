using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

using Newtonsoft.Json.Linq;

using O365Comm.Connectors;
using O365Comm.REST;

namespace O365Comm.Columns
{
    /// <summary>
    /// A SharePoint field (list column): its internal name, entity name and type, and how its
    /// values go to and come from the server. Columns are ordered by Name (ordinal), so they can
    /// key a SortedList.
    /// </summary>
    public class BaseColumn : IComparable<BaseColumn>
    {
        private const string cDataServicesNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";

        private const string cMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        private const string cInternalName = "InternalName";
        private const string cEntityPropertyName = "EntityPropertyName";

        /// <summary>
        /// The node the column was built from: a field entry from the server, a Field node
        /// written by ToXml, or a Predicate node; null for a column built from a name.
        /// </summary>
        protected XmlNode _node;

        /// <summary>
        /// The field's TypeAsString, e.g. "Text", "LookupMulti".
        /// </summary>
        protected string _type;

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

            Name = readProperty(cInternalName) ?? column.Attributes["Name"]?.Value;

            string entityName = readProperty(cEntityPropertyName);
            EntityName = string.IsNullOrEmpty(entityName) ? Name : entityName;

            _type = readProperty(Factory.cTypeAsString) ?? column.Attributes["Type"]?.Value;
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
            if (theValue is string)
            {
                return GetServerValue((string)theValue, parentContainer);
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
        /// The value's invariant text, formatted by the string overload.
        /// </summary>
        public virtual string GetFormattedValue(object theValue)
        {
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
        /// field's d: properties: InternalName, EntityPropertyName, TypeAsString and every other
        /// property of the node the column was built from. Columns.Factory.CreateColumn rebuilds
        /// the same column from it.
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

                writeProperty(w, cInternalName, Name);
                writeProperty(w, cEntityPropertyName, EntityName);
                writeProperty(w, Factory.cTypeAsString, _type);

                if (_node != null)
                {
                    // The properties sit in the m:properties of a field entry, or straight in a Field node.
                    XmlNode properties = IO.SelectSingleNode(_node, "./atom:content/m:properties") ?? _node;

                    foreach (XmlNode property in properties.ChildNodes)
                    {
                        if ((property.NamespaceURI == cDataServicesNamespace) && (property.LocalName != cInternalName)
                            && (property.LocalName != cEntityPropertyName) && (property.LocalName != Factory.cTypeAsString))
                        {
                            property.WriteTo(w);
                        }
                    }
                }

                w.WriteEndElement();
            }

            return sb.ToString();
        }

        #endregion XML

        public int CompareTo(BaseColumn other)
        {
            return string.CompareOrdinal(Name, other.Name);
        }

        #region Helpers

        /// <summary>
        /// The text of the d: property of the node, or null when it is absent.
        /// </summary>
        protected string readProperty(string propertyName)
        {
            return IO.SelectSingleNode(_node, ".//d:" + propertyName)?.InnerText;
        }

        /// <summary>
        /// The server value of a lookup or person column: the ids of the value, each passed
        /// through resolve, as {"results":[1,2]} for a multi value, else the first id (null when
        /// there is none). The value is text ("1;2", "1,2" or SharePoint's "1;#Title;#2;#Title"),
        /// a number, a Member, or a list of them.
        /// </summary>
        protected static string ToIdValue(object theValue, bool multiple, Func<string, string> resolve)
        {
            List<string> ids = new List<string>();

            IEnumerable values = (theValue is string) ? null : theValue as IEnumerable;

            foreach (object value in values ?? new object[] { theValue })
            {
                string text = ((value is Member) ? ((Member)value).ID : ToInvariantString(value)) ?? string.Empty;

                // In "id;#value;#id;#value" the ids are the even tokens, whatever the values hold.
                IEnumerable<string> tokens = text.Contains(";#")
                    ? text.Split(new string[] { ";#" }, StringSplitOptions.None).Where((token, i) => i % 2 == 0)
                    : text.Split(';', ',');

                ids.AddRange(tokens.Select(token => token.Trim()).Where(token => token.Length > 0).Select(resolve));
            }

            if (!multiple)
            {
                return ids.FirstOrDefault();
            }

            // Numeric ids go as numbers, other tokens as strings (the server refuses them).
            JArray results = new JArray();

            foreach (string id in ids)
            {
                int number;

                if (int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    results.Add(number);
                }
                else
                {
                    results.Add(id);
                }
            }

            return new JObject(new JProperty("results", results)).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A value as invariant text: DateTime as UTC ISO, booleans "true"/"false", formattable
        /// values with the invariant culture; null stays null.
        /// </summary>
        private static string ToInvariantString(object theValue)
        {
            if (theValue is DateTime)
            {
                return Utilities.SharePoint.ToDateTimeFormat((DateTime)theValue, true);
            }

            if (theValue is bool)
            {
                return ((bool)theValue) ? "true" : "false";
            }

            return (theValue as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? theValue?.ToString();
        }

        private static void writeProperty(XmlWriter w, string name, string value)
        {
            if (value != null)
            {
                w.WriteElementString("d", name, cDataServicesNamespace, value);
            }
        }

        #endregion Helpers
    }
}

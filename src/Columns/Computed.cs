/*
 * Reads a calculated column's result type, number format and percentage setting from its field
 * XML. The result type comes from ResultType when present, otherwise from a numeric OutputType
 * mapped to a type name. Format and percentage come from their own nodes or, failing that, from
 * attributes found through the SchemaXml text. All three properties start empty and stay empty
 * when nothing is found.
 */
using O365Comm.REST;

using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Computed Field class for SharePoint columns whose value is a calculated value.
    /// </summary>
    public class Computed : BaseColumn
    {
        public const string cDefaultType = "Computed";

        public const string cResultType = "ResultType";

        public const string cFormat = "Format";

        public const string cPercentange = "Percentage";

        public const string cOutputType = "OutputType";

        /// <summary>
        /// OutputType codes read by build; cTextType and cNoteType have no case in its switch.
        /// </summary>
        public const int cIntegerType = 1;
        public const int cTextType = 2;
        public const int cNoteType = 3;
        public const int CDateTimeType = 4;
        public const int cBooleanType = 8;
        public const int cNumberType = 9;
        public const int cCurrencyType = 10;

        public string ResultType { get; set; } = string.Empty;

        public string Format { get; set; } = string.Empty;

        public string Percentage { get; set; } = string.Empty;

        #region Constructors

        public Computed(string name)
            : base(name, cDefaultType)
        {
        }

        public Computed(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            XmlNode resultTypeNode = IO.SelectSingleNode(_node, ".//d:ResultType");

            if (resultTypeNode != null)
            {
                ResultType = resultTypeNode.InnerText;
            }
            else
            {
                ////To hack around a problem in the o365 api where caluculated columns return null for ResultType
                resultTypeNode = IO.SelectSingleNode(_node, ".//d:OutputType");

                // Example: OutputType "9" sets ResultType to "Number". Text that doesn't parse, or
                // a code with no case such as 2 or 3, leaves ResultType empty.
                if (resultTypeNode != null)
                {
                    int resultType = 0;

                    if (int.TryParse(resultTypeNode.InnerText, out resultType))
                    {
                        switch (resultType)
                        {
                            case cIntegerType:
                                ResultType = "Integer";
                                break;
                            case cNumberType:
                                ResultType = "Number";
                                break;
                            case cBooleanType:
                                ResultType = "Boolean";
                                break;
                            case CDateTimeType:
                                ResultType = "DateTime";
                                break;
                            case cCurrencyType:
                                ResultType = "Currency";
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // Its InnerText is handed to IO.SelectSingleNode as the fallback source for the Format
            // and Percentage attributes.
            XmlNode schemaXmlNode = IO.SelectSingleNode(_node, ".//d:SchemaXml");

            // A d:Format node takes precedence; the SchemaXml attribute is consulted only when
            // that node is missing, and Percentage follows the same order.
            XmlNode formatNode = IO.SelectSingleNode(_node, ".//d:Format")
                                 ?? IO.SelectSingleNode(schemaXmlNode?.InnerText, ".//@Format");

            if (formatNode != null)
            {
                Format = formatNode.InnerText;
            }

            XmlNode percentageNode = IO.SelectSingleNode(_node, ".//d:Percentage")
                                     ?? IO.SelectSingleNode(schemaXmlNode?.InnerText, ".//@Percentage");

            if (percentageNode != null)
            {
                Percentage = percentageNode.InnerText;
            }
        }
        #endregion build

        /// <summary>
        /// Null and empty both return an empty string; other text is returned unchanged.
        /// </summary>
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

/*
 * Chooses and constructs the column class for a field definition node. CreateColumn reads the type
 * name from the Type attribute of a Predicate element or from a nested d:TypeAsString. It then
 * passes the whole node to the matching column constructor, which parses its own details. The
 * constants are the type names matched here plus names used to read field XML. Several server
 * names share one class, such as Note and TEXTAREA for MultipleText.
 */
using System;
using System.Xml;

using O365Comm.Connectors;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Columns
{
    public class Factory
    {
        //sharepoint list item constants
        protected const string cBaseColumnData = "BaseColumnData";
        public const string cField = "Field";
        public const string cTypeAsString = "TypeAsString";
        public const string cLCID = "LCID";

        //Hate OData - used by column types
        public const string cText = "Text";
        public const string cTextArea = "TEXTAREA";
        public const string cNote = "Note";
        public const string cCounter = "Counter";
        public const string cNumber = "Number";
        public const string cInt32 = "Int32";
        public const string cInteger = "Integer";
        public const string cCurrency = "Currency";
        public const string cChoice = "Choice";
        public const string cMultiChoice = "MultiChoice";
        public const string cLookup = "Lookup";
        public const string cLookupMulti = "LookupMulti";
        public const string cTaxonomy = "TaxonomyFieldType";
        public const string cTaxonomyMulti = "TaxonomyFieldTypeMulti";
        public const string cFlag = "Flag";
        public const string cBoolean = "Boolean";
        public const string cDateTime = "DateTime";
        public const string cHyperlink = "Hyperlink";
        public const string cURL = "URL";
        public const string cPerson = "Person";
        public const string cUser = "User";
        public const string cUserMulti = "UserMulti";
        public const string cComputed = "Computed";
        public const string cCalculated = "Calculated";
        public const string cAttachments = "Attachments";
        public const string cFile = "File";

        public const string cCurrencyLocaleId = "CurrencyLocaleId";

        public const string cGuid = "Guid";

        public const string cSPResourcePath = "SP.ResourcePath";

        public const string cLocation = "Location";

        public const string cGeolocation = "Geolocation";

        public const string cThumbnail = "Thumbnail";

        public const Int32 cUnknownLCID = -100;

        #region builders

        /// <summary>
        /// Create the correct column type.
        /// </summary>
        /// <param name="column">an xml definition of the column.</param>
        /// <returns></returns>
        public static BaseColumn CreateColumn(XmlNode column)
        {
            // A null node is rejected with a plain Exception rather than producing a default
            // column.
            if (column == null)
            {
                throw new Exception("Must be a node in order to create a column");
            }

            XmlNode type = null;
            // A node without a d:TypeAsString child falls back to Text and becomes a SingleText
            // column.
            string typeString = cText;

            // For Predicate nodes the Type attribute must exist: the indexer returns null when it
            // doesn't, and reading InnerText then throws.
            if (column.Name == "Predicate")
            {
                // Predicate - column comes from an classification object, this is the most complicated form of a column, since it contains most of the data we need to use.
                typeString = column.Attributes["Type"].InnerText;
            }
            else
            {
                // inline-type - might be the only information provided for a column or if the node contains more than just the type,
                // the children of the column should be created with all the needed information.
                type = IO.SelectSingleNode(column, ".//d:" + cTypeAsString);

                if (type != null)
                {
                    typeString = type.InnerText;
                }
            }

            BaseColumn result = null;
            // Matching is an ordinal, case-sensitive string comparison, so "choice" would not
            // reach Choice and would fall to the default BaseColumn.
            switch (typeString)
            {
                case cText:
                    {
                        result = new SingleText(column);
                    }
                    break;
                case cNote:
                case cTextArea:
                    {
                        result = new MultipleText(column);
                    }
                    break;
                case cInt32:
                case cInteger:
                    {
                        result = new Integer(column);
                    }
                    break;
                case cCounter:
                case cNumber:
                    {
                        result = new Number(column);
                    }
                    break;
                case cCurrency:
                    {
                        result = new Currency(column);
                    }
                    break;
                // Both names build the same Choice class; Choice.build reads TypeAsString again to
                // recognise MultiChoice and switch to checkboxes.
                case cChoice:
                case cMultiChoice:
                    {
                        result = new Choice(column);
                    }
                    break;
                // Lookup and taxonomy types, single or multi, all share the Lookup class.
                case cLookup:
                case cLookupMulti:
                case cTaxonomy:
                case cTaxonomyMulti:
                    {
                        result = new Lookup(column);
                    }
                    break;
                case cFlag:
                case cBoolean:
                    {
                        result = new YesNo(column);
                    }
                    break;
                case cDateTime:
                    {
                        result = new DateAndTime(column);
                    }
                    break;
                case cHyperlink:
                case cURL:
                    {
                        result = new HyperlinkOrPicture(column);
                    }
                    break;
                case cUser:
                case cPerson:
                case cUserMulti:
                    {
                        result = new PersonOrGroup(column);
                    }
                    break;
                case cAttachments:
                    {
                        result = new Attachments(column);
                    }
                    break;
                case cFile:
                    {
                        result = new File(column);
                    }
                    break;
                // Computed and Calculated share one class, whose build derives ResultType from
                // OutputType when the server supplies no ResultType.
                case cComputed:
                case cCalculated:
                    {
                        result = new Computed(column);
                    }
                    break;

                // Inside this namespace Guid resolves to the Columns.Guid class, not System.Guid,
                // because a type in the enclosing namespace wins over one brought in by a using
                // directive.
                case cGuid:
                    {
                        result = new Guid(column);
                    }
                    break;
                case cSPResourcePath:
                    {
                        result = new SPResourcePath(column);
                    }
                    break;

                case cLocation:
                    {
                        result = new Location(column);
                    }
                    break;
                case cGeolocation:
                    {
                        result = new Geolocation(column);
                    }
                    break;
                case cThumbnail:
                    {
                        result = new Thumbnail(column);
                    }
                    break;

                // Unrecognised type names still get a BaseColumn built from the node rather than
                // an error.
                default:
                    {
                        result = new BaseColumn(column);
                    }
                    break;
            }

            // Never null here: every branch, including the default, assigns a column.
            return result;
        }
        #endregion Static
    }
}

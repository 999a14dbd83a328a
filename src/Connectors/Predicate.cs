using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using O365Comm.Columns;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    /// <summary>
    /// One condition on one column: "column comparison value". It is written as CAML for list
    /// queries, as a search SQL condition, and as XML for saving a query.
    /// </summary>
    public class Predicate
    {
        #region Enums

        public enum Comparisons
        {
            Unknown,
            Equals,
            NotEquals,
            GreaterThan,
            GreaterThanOrEqual,
            LessThan,
            LessThanOrEqual,
            BeginsWith,
            /// <summary>The value is contained in the column value (CAML Contains).</summary>
            Like,
            IsNull,
            IsNotNull
        }

        #endregion

        #region Constants

        private const string cPredicate = "Predicate";
        private const string cName = "Name";
        private const string cType = "Type";
        private const string cComparison = "Comparison";
        private const string cValue = "Value";
        private const string cLookupId = "LookupId";

        private const string cFieldRef = "FieldRef";
        private const string cIncludeTimeValue = "IncludeTimeValue";
        private const string cTrue = "TRUE";

        #endregion

        #region Fields

        private readonly string mName;
        private readonly string mType;
        private readonly Comparisons mComparison;
        private readonly string mValue;
        private readonly bool mLookupId;

        #endregion

        #region Constructors

        /// <summary>
        /// A predicate on a schema column. The SharePoint type comes from the kind of column:
        /// User, Lookup, DateTime, Boolean, Number, Guid, else Text.
        /// </summary>
        public Predicate(BaseColumn column, Comparisons comparison, string value)
            : this(column.Name, typeOf(column), comparison, value, false)
        {
        }

        /// <summary>
        /// A predicate read back from what ToXml writes: &lt;Predicate Name="" Type=""
        /// Comparison="" Value="" [LookupId="True"] /&gt;. A node that is not an element stands
        /// for the next element after it. A missing Type is Text, an unknown Comparison Unknown.
        /// </summary>
        public Predicate(XmlNode node)
        {
            XmlNode element = node;
            while (element.NodeType != XmlNodeType.Element)
            {
                element = element.NextSibling;
            }

            mName = attributeValue(element, cName) ?? string.Empty;
            mType = attributeValue(element, cType);
            if (string.IsNullOrEmpty(mType))
            {
                mType = Columns.Factory.cText;
            }
            mValue = attributeValue(element, cValue) ?? string.Empty;

            Comparisons comparison;
            mComparison = Enum.TryParse(attributeValue(element, cComparison), true, out comparison)
                && Enum.IsDefined(typeof(Comparisons), comparison)
                ? comparison
                : Comparisons.Unknown;

            bool.TryParse(attributeValue(element, cLookupId), out mLookupId);
        }

        /// <summary>
        /// A predicate on a column given by internal name and SharePoint type (Text, Number,
        /// DateTime, Boolean, Lookup, User, ...).
        /// </summary>
        /// <param name="lookupId">
        /// True when the value is the id of the looked up item or user (CAML LookupId); a person
        /// or lookup value that is a whole number is taken as an id anyway.
        /// </param>
        public Predicate(string name, string type, Comparisons comparison, string value, bool lookupId)
        {
            mName = name ?? string.Empty;
            mType = string.IsNullOrEmpty(type) ? Columns.Factory.cText : type;
            mComparison = comparison;
            mValue = value ?? string.Empty;
            mLookupId = lookupId;
        }

        #endregion

        #region Properties

        /// <summary>The internal name of the column.</summary>
        public string Name
        {
            get { return mName; }
        }

        /// <summary>The SharePoint type of the column (the CAML Value type).</summary>
        public string Type
        {
            get { return mType; }
        }

        public Comparisons Comparison
        {
            get { return mComparison; }
        }

        public string Value
        {
            get { return mValue; }
        }

        public bool IsDateTime
        {
            get { return isType(Columns.Factory.cDateTime); }
        }

        public bool IsPersonOrGroup
        {
            get { return isType(Columns.Factory.cUser) || isType(Columns.Factory.cUserMulti) || isType(Columns.Factory.cPerson); }
        }

        /// <summary>
        /// The value is the id of the looked up item or user.
        /// </summary>
        private bool UsesLookupId
        {
            get
            {
                if (!(IsPersonOrGroup || isType(Columns.Factory.cLookup) || isType(Columns.Factory.cLookupMulti)))
                {
                    return false;
                }
                int id;
                return mLookupId || int.TryParse(mValue, NumberStyles.None, CultureInfo.InvariantCulture, out id);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Date handling of a query: with dayEqualToDayRange, an Equals on a DateTime predicate
        /// whose value is a day (no time of day) becomes the range "at or after the day's start"
        /// and "before the next day's start" (two predicates, to be joined with And). Any other
        /// predicate gives a list holding itself.
        /// </summary>
        public List<Predicate> ProcessDatePredicate(bool dayEqualToDayRange)
        {
            DateTime day;
            if (dayEqualToDayRange && IsDateTime && mComparison == Comparisons.Equals
                && tryParseDate(mValue, out day) && day.TimeOfDay == TimeSpan.Zero)
            {
                return new List<Predicate>
                {
                    new Predicate(mName, mType, Comparisons.GreaterThanOrEqual, formatDate(day), mLookupId),
                    new Predicate(mName, mType, Comparisons.LessThan, formatDate(day.AddDays(1)), mLookupId)
                };
            }
            return new List<Predicate> { this };
        }

        /// <summary>
        /// The CAML of the predicate, e.g. &lt;Eq&gt;&lt;FieldRef Name="Title" /&gt;&lt;Value
        /// Type="Text"&gt;x&lt;/Value&gt;&lt;/Eq&gt;. Dates are written with IncludeTimeValue in
        /// SharePoint's ISO form (UTC with useUtcTimeForDateRanges, else local time); person and
        /// lookup ids use LookupId="TRUE" and an Integer value. Empty for an Unknown comparison.
        /// </summary>
        public string ToCaml(bool useUtcTimeForDateRanges)
        {
            string operation = camlOperation(mComparison);
            if (operation == null)
            {
                return string.Empty;
            }

            bool hasValue = mComparison != Comparisons.IsNull && mComparison != Comparisons.IsNotNull;
            bool usesLookupId = hasValue && UsesLookupId;

            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = new XmlTextWriter(stringWriter))
                {
                    writer.WriteStartElement(operation);

                    writer.WriteStartElement(cFieldRef);
                    writer.WriteAttributeString(cName, mName);
                    if (usesLookupId)
                    {
                        writer.WriteAttributeString(cLookupId, cTrue);
                    }
                    writer.WriteEndElement();

                    if (hasValue)
                    {
                        string valueType = mType;
                        string value = mValue;
                        bool includeTimeValue = false;
                        DateTime date;

                        if (usesLookupId)
                        {
                            valueType = Columns.Factory.cInteger;
                        }
                        else if (IsDateTime && tryParseDate(mValue, out date))
                        {
                            value = SharePoint.ToDateTimeFormat(date, useUtcTimeForDateRanges);
                            includeTimeValue = true;
                        }
                        else if (isType(Columns.Factory.cBoolean))
                        {
                            value = booleanValue(mValue);
                        }

                        writer.WriteStartElement(cValue);
                        writer.WriteAttributeString(cType, valueType);
                        if (includeTimeValue)
                        {
                            writer.WriteAttributeString(cIncludeTimeValue, cTrue);
                        }
                        writer.WriteString(value);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.Flush();
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// The condition in search SQL, with a leading space: " Title = 'x'", " Title LIKE
        /// 'x%'", " Title IS NULL" ... (quotes in the value doubled; numbers of a Number column
        /// unquoted). Empty for an Unknown comparison.
        /// </summary>
        public string ToSQL()
        {
            string literal = sqlLiteral();
            switch (mComparison)
            {
                case Comparisons.Equals:
                    return " " + mName + " = " + literal;
                case Comparisons.NotEquals:
                    return " " + mName + " <> " + literal;
                case Comparisons.GreaterThan:
                    return " " + mName + " > " + literal;
                case Comparisons.GreaterThanOrEqual:
                    return " " + mName + " >= " + literal;
                case Comparisons.LessThan:
                    return " " + mName + " < " + literal;
                case Comparisons.LessThanOrEqual:
                    return " " + mName + " <= " + literal;
                case Comparisons.BeginsWith:
                    return " " + mName + " LIKE '" + escapeSql(mValue) + "%'";
                case Comparisons.Like:
                    return " " + mName + " LIKE '%" + escapeSql(mValue) + "%'";
                case Comparisons.IsNull:
                    return " " + mName + " IS NULL";
                case Comparisons.IsNotNull:
                    return " " + mName + " IS NOT NULL";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The predicate as XML: &lt;Predicate Name="" Type="" Comparison="" Value="" /&gt;
        /// (plus LookupId="True" when set), read back by the XmlNode constructor and by
        /// Columns.Factory.CreateColumn (which takes the Type attribute).
        /// </summary>
        public string ToXml()
        {
            using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = new XmlTextWriter(stringWriter))
                {
                    writer.WriteStartElement(cPredicate);
                    writer.WriteAttributeString(cName, mName);
                    writer.WriteAttributeString(cType, mType);
                    writer.WriteAttributeString(cComparison, mComparison.ToString());
                    writer.WriteAttributeString(cValue, mValue);
                    if (mLookupId)
                    {
                        writer.WriteAttributeString(cLookupId, bool.TrueString);
                    }
                    writer.WriteEndElement();
                    writer.Flush();
                    return stringWriter.ToString();
                }
            }
        }

        #endregion

        #region Helpers

        private bool isType(string type)
        {
            return string.Equals(mType, type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The SharePoint type for a column, from the kind of column.
        /// </summary>
        private static string typeOf(BaseColumn column)
        {
            if (column is PersonOrGroup)
            {
                return Columns.Factory.cUser;
            }
            if (column is Lookup)
            {
                return Columns.Factory.cLookup;
            }
            if (column is DateAndTime)
            {
                return Columns.Factory.cDateTime;
            }
            if (column is YesNo)
            {
                return Columns.Factory.cBoolean;
            }
            if (column is NumberBase)
            {
                return Columns.Factory.cNumber;
            }
            if (column is Columns.Guid)
            {
                return Columns.Factory.cGuid;
            }
            return Columns.Factory.cText;
        }

        private static string camlOperation(Comparisons comparison)
        {
            switch (comparison)
            {
                case Comparisons.Equals:
                    return "Eq";
                case Comparisons.NotEquals:
                    return "Neq";
                case Comparisons.GreaterThan:
                    return "Gt";
                case Comparisons.GreaterThanOrEqual:
                    return "Geq";
                case Comparisons.LessThan:
                    return "Lt";
                case Comparisons.LessThanOrEqual:
                    return "Leq";
                case Comparisons.BeginsWith:
                    return "BeginsWith";
                case Comparisons.Like:
                    return "Contains";
                case Comparisons.IsNull:
                    return "IsNull";
                case Comparisons.IsNotNull:
                    return "IsNotNull";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads an ISO date value (a trailing Z or offset keeps it UTC).
        /// </summary>
        private static bool tryParseDate(string text, out DateTime date)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date);
        }

        /// <summary>
        /// How a date value is kept in a predicate: yyyy-MM-ddTHH:mm:ss, with a Z for UTC.
        /// </summary>
        private static string formatDate(DateTime date)
        {
            return date.ToString("s", CultureInfo.InvariantCulture) + (date.Kind == DateTimeKind.Utc ? "Z" : string.Empty);
        }

        /// <summary>
        /// CAML writes yes/no values as 1 and 0.
        /// </summary>
        private static string booleanValue(string text)
        {
            string trimmed = text.Trim();
            switch (trimmed.ToLowerInvariant())
            {
                case "true":
                case "yes":
                    return "1";
                case "false":
                case "no":
                    return "0";
                default:
                    return trimmed;
            }
        }

        private string sqlLiteral()
        {
            double number;
            if (isType(Columns.Factory.cNumber)
                && double.TryParse(mValue, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            return "'" + escapeSql(mValue) + "'";
        }

        private static string escapeSql(string text)
        {
            return text.Replace("'", "''");
        }

        private static string attributeValue(XmlNode element, string name)
        {
            return element.Attributes[name]?.Value;
        }

        #endregion
    }
}

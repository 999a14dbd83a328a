using System;
using System.Globalization;
using System.Xml;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Date and Time column (DateTime). d:DisplayFormat is SharePoint's DateTimeFieldFormatType:
    /// 0 date only, 1 date and time.
    /// </summary>
    public class DateAndTime : BaseColumn
    {
        public const string cDisplayFormat = "DisplayFormat";

        private readonly bool _dateOnly;

        public DateAndTime(XmlNode column)
            : base(column)
        {
            _dateOnly = (readProperty(cDisplayFormat) == "0");
        }

        /// <summary>
        /// A DateTime in UTC (2026-12-01T10:00:00Z), or at midnight for a date only field
        /// (2026-12-01T00:00:00); see the string overload for text.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            if (theValue is DateTime)
            {
                return toServerValue((DateTime)theValue);
            }

            return base.GetServerValue(theValue, parentContainer);
        }

        /// <summary>
        /// Text that parses as a date (ISO 8601 keeps its kind: "Z" is UTC, an offset local, none
        /// unspecified, read as local; else current culture text) gets the DateTime rule; empty
        /// text clears the value (null); other text is sent as is for the server to refuse.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            DateTime dateTime;

            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dateTime)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateTime))
            {
                return toServerValue(dateTime);
            }

            return s;
        }

        private string toServerValue(DateTime dateTime)
        {
            return _dateOnly ? Utilities.SharePoint.ToDateOnlyFormat(dateTime) : Utilities.SharePoint.ToDateTimeFormat(dateTime, true);
        }
    }
}

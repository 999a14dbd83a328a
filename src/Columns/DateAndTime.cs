using System;
using System.Globalization;
using System.Xml;

using O365Comm.Connectors;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Columns
{
    /// <summary>
    /// Date and Time column (DateTime). d:DisplayFormat is SharePoint's DateTimeFieldFormatType:
    /// 0 date only, 1 date and time.
    /// </summary>
    public class DateAndTime : BaseColumn
    {
        public const string cDefaultType = "DateTime";

        public const string cDisplayFormat = "DisplayFormat";

        public const int cDateOnly = 0;

        public const int cDateTime = 1;

        /// <summary>
        /// The display text SharePoint gives a date (FieldValuesAsText), e.g. "12/1/2026 10:00 AM".
        /// </summary>
        private const string cDisplayDateTimeFormat = "M/d/yyyy h:mm tt";

        private const string cDisplayDateOnlyFormat = "M/d/yyyy";

        private bool _dateOnly;

        #region Constructors

        public DateAndTime(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            int displayFormat;

            if (int.TryParse(readProperty(cDisplayFormat), NumberStyles.Integer, CultureInfo.InvariantCulture, out displayFormat))
            {
                _dateOnly = (displayFormat == cDateOnly);
            }
            else
            {
                // Without d:DisplayFormat, the Format attribute of the field's SchemaXml tells.
                XmlNode formatNode = IO.SelectSingleNode(readProperty("SchemaXml"), "//@Format");

                _dateOnly = (formatNode != null) && (formatNode.Value == "DateOnly");
            }
        }

        #endregion build

        /// <summary>
        /// A DateTime (or DateTimeOffset, SharePointISODateTime) in UTC (2026-12-01T10:00:00Z),
        /// or at midnight for a date only field (2026-12-01T00:00:00); see the string overload for
        /// text.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            DateTime? dateTime = toDateTime(theValue);

            if (dateTime.HasValue)
            {
                return toServerValue(dateTime.Value);
            }

            return base.GetServerValue(theValue, parentContainer);
        }

        /// <summary>
        /// Text that parses as a date (ISO 8601, or invariant or current culture text) gets the
        /// DateTime rule; empty text clears the value (null); other text is sent as is for the
        /// server to refuse.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            DateTime dateTime;

            if (tryParse(s, out dateTime))
            {
                return toServerValue(dateTime);
            }

            return s;
        }

        /// <summary>
        /// The date in local time as SharePoint shows it: "12/1/2026 10:00 AM", or "12/1/2026"
        /// for a date only field; text that is no date is shown as it is.
        /// </summary>
        public override string GetFormattedValue(object theValue)
        {
            DateTime? dateTime = toDateTime(theValue);

            if (dateTime.HasValue)
            {
                return toDisplayText(dateTime.Value);
            }

            return base.GetFormattedValue(theValue);
        }

        public override string GetFormattedValue(string theValue)
        {
            DateTime dateTime;

            if (!string.IsNullOrWhiteSpace(theValue) && tryParse(theValue, out dateTime))
            {
                return toDisplayText(dateTime);
            }

            return theValue;
        }

        #region Helpers

        private string toServerValue(DateTime dateTime)
        {
            return ToServerDateText(dateTime, _dateOnly);
        }

        private string toDisplayText(DateTime dateTime)
        {
            DateTime local = (dateTime.Kind == DateTimeKind.Utc) ? dateTime.ToLocalTime() : dateTime;

            return local.ToString(_dateOnly ? cDisplayDateOnlyFormat : cDisplayDateTimeFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime? toDateTime(object theValue)
        {
            if (theValue is DateTime)
            {
                return (DateTime)theValue;
            }

            if (theValue is DateTimeOffset)
            {
                return ((DateTimeOffset)theValue).UtcDateTime;
            }

            if (theValue is SharePointISODateTime)
            {
                return ((SharePointISODateTime)theValue).DateTime;
            }

            return null;
        }

        /// <summary>
        /// ISO text keeps its kind ("Z" is UTC, an offset local, none unspecified, read as local).
        /// </summary>
        private static bool tryParse(string s, out DateTime dateTime)
        {
            s = s.Trim();

            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dateTime)
                   || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateTime);
        }

        #endregion Helpers
    }
}

/*
 * Currency column built on NumberBase. It rounds amounts to two decimals both when displaying them
 * and when sending them to the server, and formats with the shared _sCultureInfo culture.
 * Formatting accepts a double or its string form and funnels both into the double overload. The
 * static helpers convert between doubles and server number text with two decimals.
 */
using System;
using System.Globalization;
using System.Xml;

using O365Comm.Connectors;
using O365Comm.Utilities;

namespace O365Comm.Columns
{
    /// <summary>
    /// Currency Field class for SharePoint columns whose values is money.
    /// </summary>
    public class Currency : NumberBase
    {
        public const string cDefaultType = "Currency";

        #region Constructors

        public Currency(string name)
            : base(name, cDefaultType)
        {
        }

        public Currency(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        /// <summary>
        /// Sets up the column with XML passed to it from a sharepoint server.
        /// </summary>
        private void build()
        {
        }

        public double GetValue(string s)
        {
            return SPNumberToDouble(s, 2);
        }

        public string Format { get; set; }

        /// <summary>
        /// Dispatches on the runtime type; anything other than a double or a string, including
        /// null, gives an empty string.
        /// </summary>
        public override string GetFormattedValue(object theValue)
        {
            if (theValue is double)
            {
                return GetFormattedValue((double)theValue);
            }

            if (theValue is string)
            {
                return GetFormattedValue((string)theValue);
            }

            return string.Empty;
        }

        public override string GetFormattedValue(string theValue)
        {
            double result = 0;

            // Parsed with _sCultureInfo, the culture the server's numbers and the output use.
            if (double.TryParse(theValue, NumberStyles.Float, _sCultureInfo, out result))
            {
                return GetFormattedValue(result);
            }

            // Text that doesn't parse, and null, format as an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Math.Round with two digits rounds halves to even, so 2.125 becomes 2.12 rather than
        /// 2.13.
        /// </summary>
        public string GetFormattedValue(double theValue)
        {
            return Math.Round(theValue, 2).ToString(_sCultureInfo);
        }

        /// <summary>
        /// Doubles are rounded and formatted here, other non-null values go to NumberBase's
        /// conversion, and null stays null.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            string result = null;

            if (theValue is double)
            {
                Double value = (double)theValue;

                value = Math.Round(value, 2);

                result = value.ToString(_sCultureInfo);
            }
            else if (theValue != null)
            {
                result = base.GetServerValue(theValue, parentContainer);
            }

            return result;
        }

        #region statics

        public static string CurrencyToSPNumber(Double currency)
        {
            return DoubleToSPNumber(currency, 2);
        }

        public static Double SPNumberToCurrency(string spCurrency)
        {
            return SPNumberToDouble(spCurrency, 2);
        }

        #endregion statics
    }
}

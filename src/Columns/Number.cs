using System;
using System.Globalization;
using System.Xml;

namespace O365Comm.Columns
{
    /// <summary>
    /// Number column (Number, Counter): a double, sent as invariant text.
    /// </summary>
    public class Number : NumberBase
    {
        public const string cDefaultType = "Number";

        public const string cDisplayFormat = "DisplayFormat";

        public const string cShowAsPercentage = "ShowAsPercentage";

        /// <summary>
        /// The decimals shown; -1 (automatic) shows the value as it is.
        /// </summary>
        private int _decimals = -1;

        private bool _showAsPercentage;

        #region Constructors

        public Number(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            int decimals;

            if (int.TryParse(readProperty(cDisplayFormat), NumberStyles.Integer, _sCultureInfo, out decimals))
            {
                _decimals = decimals;
            }

            _showAsPercentage = IsTrue(readProperty(cShowAsPercentage));
        }

        #endregion build

        /// <summary>
        /// The invariant number rounded to the field's decimals, e.g. "0.5" with 0 decimals as a
        /// percentage gives "50 %"; text that is no number is shown as it is.
        /// </summary>
        public override string GetFormattedValue(string theValue)
        {
            double value;

            if (string.IsNullOrWhiteSpace(theValue) ||
                !double.TryParse(theValue.Trim(), NumberStyles.Float, _sCultureInfo, out value))
            {
                return theValue;
            }

            if (_showAsPercentage)
            {
                return DoubleToSPNumber(value * 100, _decimals) + " %";
            }

            return DoubleToSPNumber(value, _decimals);
        }
    }
}

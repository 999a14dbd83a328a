using System;
using System.Globalization;
using System.Xml;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Base of the numeric columns (Number, Integer, Currency): the minimum and maximum values and
    /// the conversions between SharePoint's invariant number text and doubles.
    /// </summary>
    public class NumberBase : BaseColumn
    {
        public const string cMinimumValue = "MinimumValue";

        public const string cMaximumValue = "MaximumValue";

        /// <summary>
        /// The culture of the numbers SharePoint reads and writes: invariant.
        /// </summary>
        protected static CultureInfo _sCultureInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// False when the field sets no minimum (SharePoint then sends -1.79769313486232E+308).
        /// </summary>
        public bool MinValueActive { get; private set; }

        /// <summary>
        /// The d:MinimumValue text as the server sent it; null when absent.
        /// </summary>
        public string MinRawValue { get; private set; }

        /// <summary>
        /// False when the field sets no maximum (SharePoint then sends 1.79769313486232E+308).
        /// </summary>
        public bool MaxValueActive { get; private set; }

        /// <summary>
        /// The d:MaximumValue text as the server sent it; null when absent.
        /// </summary>
        public string MaxRawValue { get; private set; }

        #region Constructors

        public NumberBase(string name, string type)
            : base(name, type)
        {
        }

        public NumberBase(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            MinRawValue = readProperty(cMinimumValue);
            MinValueActive = isActiveLimit(MinRawValue);

            MaxRawValue = readProperty(cMaximumValue);
            MaxValueActive = isActiveLimit(MaxRawValue);
        }

        /// <summary>
        /// A limit is set when it is a finite number inside the double range: SharePoint sends
        /// ±1.79769313486232E+308 for "no limit", which parses as infinity, as ±double.MaxValue or
        /// not at all, depending on the runtime.
        /// </summary>
        private static bool isActiveLimit(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            double value;

            if (!double.TryParse(rawValue.Trim(), NumberStyles.Float, _sCultureInfo, out value))
            {
                return false;
            }

            return !double.IsNaN(value) && !double.IsInfinity(value) && (Math.Abs(value) < double.MaxValue);
        }

        #endregion build

        /// <summary>
        /// Number text is normalized to SharePoint's invariant form ("3.50" gives "3.5"), so it
        /// compares with the value the server sends; empty text clears the value (null), and text
        /// that is no number is sent as is for the server to refuse.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            double value;

            if (double.TryParse(s.Trim(), NumberStyles.Float, _sCultureInfo, out value))
            {
                return value.ToString("R", _sCultureInfo);
            }

            return s;
        }

        #region statics

        /// <summary>
        /// Invariant number text as a double rounded to the decimals (a negative count keeps all);
        /// null, empty or unparsable text gives 0.
        /// </summary>
        public static double SPNumberToDouble(string s, int decimals)
        {
            double result = 0;

            if (!string.IsNullOrWhiteSpace(s) &&
                double.TryParse(s.Trim(), NumberStyles.Float, _sCultureInfo, out result))
            {
                result = round(result, decimals);
            }
            else
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// A double as invariant text rounded to the decimals (a negative count keeps all), with
        /// no thousands separators, e.g. 1234.5678 with 2 gives "1234.57".
        /// </summary>
        public static string DoubleToSPNumber(double d, int decimals)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
            {
                return d.ToString(_sCultureInfo);
            }

            if (decimals < 0)
            {
                return d.ToString("R", _sCultureInfo);
            }

            d = round(d, decimals);

            string format = (decimals == 0) ? "0" : "0." + new string('#', Math.Min(decimals, 15));

            return d.ToString(format, _sCultureInfo);
        }

        private static double round(double d, int decimals)
        {
            if ((decimals < 0) || double.IsNaN(d) || double.IsInfinity(d))
            {
                return d;
            }

            return Math.Round(d, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
        }

        #endregion statics
    }
}

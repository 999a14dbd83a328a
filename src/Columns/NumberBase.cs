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
            MinRawValue = readProperty("MinimumValue");
            MinValueActive = isActiveLimit(MinRawValue);

            MaxRawValue = readProperty("MaximumValue");
            MaxValueActive = isActiveLimit(MaxRawValue);
        }

        #endregion Constructors

        /// <summary>
        /// A limit is set when it is a number inside the double range: SharePoint sends
        /// ±1.79769313486232E+308 for "no limit", which parses as infinity, as ±double.MaxValue or
        /// not at all, depending on the runtime.
        /// </summary>
        private static bool isActiveLimit(string rawValue)
        {
            double value;

            return double.TryParse(rawValue, NumberStyles.Float, _sCultureInfo, out value) && (Math.Abs(value) < double.MaxValue);
        }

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

            if (double.TryParse(s, NumberStyles.Float, _sCultureInfo, out value))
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
            double result;

            if (!double.TryParse(s, NumberStyles.Float, _sCultureInfo, out result))
            {
                return 0;
            }

            return round(result, decimals);
        }

        /// <summary>
        /// A double as invariant text rounded to the decimals (a negative count keeps all), with
        /// no thousands separators, e.g. 1234.5678 with 2 gives "1234.57".
        /// </summary>
        public static string DoubleToSPNumber(double d, int decimals)
        {
            if (decimals < 0)
            {
                return d.ToString("R", _sCultureInfo);
            }

            string format = (decimals == 0) ? "0" : "0." + new string('#', Math.Min(decimals, 15));

            return round(d, decimals).ToString(format, _sCultureInfo);
        }

        private static double round(double d, int decimals)
        {
            return (decimals < 0) ? d : Math.Round(d, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
        }

        #endregion statics
    }
}

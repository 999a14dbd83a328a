/*
 * Integer column on NumberBase. It narrows the base class's raw minimum and maximum into int
 * bounds and parses values leniently, giving zero for anything unreadable.
 */
using System.Xml;

using O365Comm.Connectors;
using O365Comm.Utilities;

namespace O365Comm.Columns
{
    /// <summary>
    /// Integer Field class for SharePoint columns whose value is a (signed) integer.
    /// </summary>
    public class Integer : NumberBase
    {
        public const string cDefaultType = "Integer";

        public int Value
        {
            get
            {
                return GetValue(_node.InnerText);
            }
        }

        /// <summary>
        /// Bounds default to the full int range and change only when build parses an active limit.
        /// </summary>
        public int MinimumValue { get; set; } = int.MinValue;

        public int MaximumValue { get; set; } = int.MaxValue;

        #region Constructors

        public Integer(string name)
            : base(name, cDefaultType)
        {
        }

        public Integer(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            // A limit applies only when it is active, differs from the literal skipped here and
            // parses as an int; a raw value such as "1.5" leaves the default bound.
            if (MinValueActive && MinRawValue != "-1.7976931348623157E+308")
            {
                if (int.TryParse(MinRawValue, out int value))
                {
                    MinimumValue = value;
                }
            }

            if (MaxValueActive && MaxRawValue != "1.7976931348623157E+308")
            {
                if (int.TryParse(MaxRawValue, out int value))
                {
                    MaximumValue = value;
                }
            }
        }

        #endregion build

        /// <summary>
        /// Null, empty or unparsable text, including out-of-range numbers such as "3000000000",
        /// gives 0 because TryParse sets the result to 0 on failure.
        /// </summary>
        public int GetValue(string s)
        {
            int result = 0;

            if (!string.IsNullOrEmpty(s))
            {
                int.TryParse(s, out result);
            }

            return result;
        }
    }
}

/*
 * Models a choice column read from a field definition. It turns the XML into a list of allowed
 * values, a fill-in flag and a display option, and converts user input into the text the server
 * expects. The XML constructor creates Choices before build runs, and build needs that list
 * because it appends to it. GetServerValue depends on DisplayOption: checkbox columns produce a
 * JSON-like results array, and every other option sends a single value.
 */
using System.Linq;
using System.Collections.Generic;
using System.Xml;

using O365Comm.Connectors;
using O365Comm.REST;

namespace O365Comm.Columns
{
    public class Choice : BaseColumn
    {
        public enum DisplayOptions
        {
            DropDownMenu,
            RadioButtons,
            Checkboxes
        }

        public const string cContainerType = "Choices";

        public const string cFillInChoice = "FillInChoice";

        public const string cFormat = "Format";

        public const string cFormatDropdown = "Dropdown";

        public const string cChoices = "CHOICES";

        public const string cDefaultType = "Choice";

        public List<string> Choices { get; set; }

        /// <summary>
        /// Stays at DropDownMenu, the enum's zero value, unless build finds a multi-choice type or
        /// an EditFormat of "1".
        /// </summary>
        public DisplayOptions DisplayOption { get; set; }

        /// <summary>
        /// Checkboxes is the only option treated as multi-valued, so changing DisplayOption also
        /// changes this.
        /// </summary>
        public bool AllowMultiValue
        {
            get { return (DisplayOption == DisplayOptions.Checkboxes); }
        }

        public bool AllowFillIn { get; set; }

        public override bool IsText
        {
            get
            {
                return (true);
            }
        }

        #region Constructors

        public Choice(string name)
            : base(name, cDefaultType)
        {
            Choices = new List<string>();
        }

        public Choice(XmlNode column)
            : base(column)
        {
            Choices = new List<string>();

            build();
        }

        #endregion Constructors

        #region Overrides

        /// <summary>
        /// Each flag is compared case-insensitively against "true": a missing node leaves the
        /// property as it was, and any other text sets it false. A TypeAsString of MultiChoice
        /// wins; EditFormat "1" is checked for radio buttons only when the type isn't multi-choice.
        /// </summary>
        protected void build()
        {
            XmlNode fillInChoiceNode = IO.SelectSingleNode(_node, ".//d:" + cFillInChoice);

            if (fillInChoiceNode != null)
            {
                AllowFillIn = fillInChoiceNode.InnerText.ToLower().Equals("true");
            }

            XmlNode enforceUniqueNode = IO.SelectSingleNode(_node, ".//d:EnforceUniqueValues");

            if (enforceUniqueNode != null)
            {
                EnforceUniqueValues = enforceUniqueNode.InnerText.ToLower().Equals("true");
            }

            // Each d:element under d:Choices is one allowed value, kept in document order.
            XmlNodeList choices = IO.SelectNodes(_node, ".//d:Choices/d:element");

            foreach (XmlNode choice in choices)
            {
                Choices.Add(choice.InnerText);
            }

            XmlNode type = IO.SelectSingleNode(_node, ".//d:TypeAsString");

            if ((type != null) && (type.InnerText.ToLower() == "multichoice"))
            {
                DisplayOption = DisplayOptions.Checkboxes;
            }
            else
            {
                type = IO.SelectSingleNode(_node, ".//d:EditFormat");

                if ((type != null) && (type.InnerText == "1"))
                {
                    DisplayOption = DisplayOptions.RadioButtons;
                }
            }
        }

        public override string GetServerValue(string s, Site parentContainer)
        {
            string value;

            // Multi-value input is ';'-separated; e.g. "A; B;" becomes "{ 'results': ['A','B'] }".
            // Backslashes and quotes inside a choice are escaped.
            if (DisplayOption == DisplayOptions.Checkboxes)
            {
                // FillInChoice type fields do not currently support multiple values.
                value = "{ 'results': [";
                // Null or empty input yields an empty array, "{ 'results': [] }". Tokens that trim
                // to nothing are dropped, so ";;" gives the same result.
                if (!string.IsNullOrEmpty(s))
                {
                    string choices = string.Empty;

                    string[] tokens = s.Split(';');

                    foreach (var token in tokens)
                    {
                        string choice = token.Trim();

                        if (!string.IsNullOrEmpty(choice))
                        {
                            if (choices.Length > 0)
                            {
                                choices += ",";
                            }

                            // Backslashes are escaped before quotes, so the backslash added in
                            // front of a quote isn't doubled again.
                            choices += "'" + choice.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                        }
                    }

                    value += choices;
                }

                value += "] }";
            }
            else
            {
                // Single-value columns send null for empty input and otherwise only the first ';'
                // token, trimmed. "A; B" sends "A", and "; A" sends an empty string, not null.
                if (string.IsNullOrEmpty(s))
                {
                    value = null;
                }
                else
                {
                    value = s.Split(';')[0].Trim();
                }
            }

            return value;
        }

        #endregion

        /// <summary>
        /// Only ever turns AllowFillIn on. A value missing from Choices (compared case-sensitively)
        /// marks the column as accepting fill-ins; a listed value leaves the flag unchanged.
        /// </summary>
        public void OverrideAllowFillIn(string spValue)
        {
            if (!Choices.Contains(spValue))
            {
                AllowFillIn = true;
            }
        }

        /// <summary>
        /// Null becomes an empty string; any other text, including empty, is returned as is.
        /// </summary>
        public string GetValue(string s)
        {
            if (s == null)
            {
                return string.Empty;
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Non-string values, including null, format as an empty string.
        /// </summary>
        public override string GetFormattedValue(object theValue)
        {
            if (theValue is string)
            {
                return GetFormattedValue((string)theValue);
            }

            return string.Empty;
        }

        public override string GetFormattedValue(string theValue)
        {
            Choices.Contains(theValue);
            return theValue;
        }
    }
}

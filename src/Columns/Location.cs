/*
 * Location column whose formatting turns the server's JSON location value into readable text,
 * falling back to the raw value.
 */
using System.Linq;
using System.Xml;

using Newtonsoft.Json.Linq;

using O365Comm.Utilities;

namespace O365Comm.Columns
{
    /// <summary>
    /// Location Field class for SharePoint columns whose value is a location.
    /// </summary>
    public class Location : BaseColumn
    {
        public Location(XmlNode node) : base(node)
        {
        }

        public override string GetFormattedValue(string theValue)
        {
            string s = theValue;

            if (!string.IsNullOrEmpty(theValue))
            {
                try
                {
                    // DisplayName is preferred. Only when it is absent is the first property value
                    // inside Address used: {"Address":{"Street":"X"}} yields "X".
                    JObject jsonObject = JObject.Parse(theValue);

                    if (!jsonObject.TryGetValue("DisplayName", out JToken token))
                    {
                        if (jsonObject.TryGetValue("Address", out token))
                        {
                            token = token?.FirstOrDefault()?.FirstOrDefault();
                        }
                    }

                    // Non-string tokens leave the input unchanged, and a parse failure is logged
                    // and also returns the input.
                    if ((token?.Type ?? JTokenType.Null) == JTokenType.String)
                    {
                        s = token.ToString();
                    }
                }
                catch (System.Exception e)
                {
                    Logger.LogException(e);
                }
            }

            return s;
        }
    }
}

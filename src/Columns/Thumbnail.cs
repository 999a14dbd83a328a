/*
 * Thumbnail column that formats the server's JSON image value as a full URL, a file name or an
 * empty string.
 */
using System;
using System.Xml;

using Newtonsoft.Json.Linq;

namespace O365Comm.Columns
{
    /// <summary>
    /// Thumbnail Field class for SharePoint columns whose value is an image thumbnail.
    /// </summary>
    public class Thumbnail : BaseColumn
    {
        public Thumbnail(XmlNode node) : base(node)
        {
        }

        public override string GetFormattedValue(string value)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    JObject jsonObject = JObject.Parse(value);

                    // Both URL parts are needed, because serverRelativeUrl is resolved against
                    // serverUrl to form an absolute address; if either is missing, fileName is
                    // used instead.
                    if (jsonObject.TryGetValue("serverUrl", out JToken serverUrlToken) &&
                        jsonObject.TryGetValue("serverRelativeUrl", out JToken serverRelativeUrlToken))
                    {
                        result = new Uri(new Uri(serverUrlToken.ToString()), serverRelativeUrlToken.ToString()).ToString();
                    }
                    else if (jsonObject.TryGetValue("fileName", out JToken fileNameToken))
                    {
                        result = fileNameToken.ToString();
                    }
                }
                catch
                {
                    // no formatting
                }
            }

            // Unlike Location, invalid JSON or an invalid URL yields an empty string, not the raw
            // input.
            return result;
        }
    }
}

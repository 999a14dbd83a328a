using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Newtonsoft.Json.Linq;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Lookup column (Lookup, LookupMulti; the taxonomy types share it). Its value is written
    /// through the id property, EntityName + "Id": the id of the looked-up item, or for a multi
    /// lookup {"results":[1,2]}.
    /// </summary>
    public class Lookup : BaseColumn
    {
        public const string cDefaultType = "Lookup";

        public const string cAllowMultipleValues = "AllowMultipleValues";

        public const string cIdSuffix = "Id";

        /// <summary>
        /// Separators of the ids in a value: "1;2", "1,2" or SharePoint's "1;#Title;#2;#Title".
        /// </summary>
        private static readonly char[] cIdSeparators = new char[] { ';', ',' };

        /// <summary>
        /// True for a multi-value lookup (d:AllowMultipleValues, or the type LookupMulti).
        /// </summary>
        private bool _allowMultipleValues;

        /// <summary>
        /// Taxonomy fields are written under their own name, with the value as it is.
        /// </summary>
        private bool _isTaxonomy;

        #region Constructors

        public Lookup(string name)
            : base(name, cDefaultType)
        {
        }

        public Lookup(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            _allowMultipleValues = IsTrue(readProperty(cAllowMultipleValues))
                                   || string.Equals(_type, Factory.cLookupMulti, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(_type, Factory.cTaxonomyMulti, StringComparison.OrdinalIgnoreCase);

            _isTaxonomy = string.Equals(_type, Factory.cTaxonomy, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(_type, Factory.cTaxonomyMulti, StringComparison.OrdinalIgnoreCase);
        }

        #endregion build

        /// <summary>
        /// EntityName + "Id" (EntityName alone for a taxonomy field).
        /// </summary>
        public override string GetServerName()
        {
            return _isTaxonomy ? EntityName : EntityName + cIdSuffix;
        }

        /// <summary>
        /// An id (number or text) or a list of ids. A single lookup sends the first id as text
        /// ("5"), or null when there is none; a multi lookup sends {"results":[5,7]}.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            if (_isTaxonomy || (theValue is string) || (theValue is ColumnData))
            {
                return base.GetServerValue(theValue, parentContainer);
            }

            if (theValue == null)
            {
                return _allowMultipleValues ? ToResults(new List<string>()) : null;
            }

            List<string> ids = new List<string>();

            IEnumerable values = theValue as IEnumerable;

            if (values != null)
            {
                foreach (object value in values)
                {
                    if (value != null)
                    {
                        ids.AddRange(ParseIds(ToInvariantString(value)));
                    }
                }
            }
            else
            {
                ids.AddRange(ParseIds(ToInvariantString(theValue)));
            }

            return toServerValue(ids);
        }

        /// <summary>
        /// "5", "5;#Title", "1;2" or "1,2": see the object overload.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            if (_isTaxonomy)
            {
                return s;
            }

            return toServerValue(ParseIds(s));
        }

        #region Helpers

        /// <summary>
        /// The server value of the ids: the first id (or null) for a single value, the results
        /// object for a multi value.
        /// </summary>
        private string toServerValue(List<string> ids)
        {
            if (_allowMultipleValues)
            {
                return ToResults(ids);
            }

            return (ids.Count > 0) ? ids[0] : null;
        }

        /// <summary>
        /// The ids of a value, in order: tokens separated by ';' or ',', or the ids of
        /// SharePoint's "id;#value;#id;#value" form.
        /// </summary>
        internal static List<string> ParseIds(string s)
        {
            List<string> ids = new List<string>();

            if (string.IsNullOrEmpty(s))
            {
                return ids;
            }

            if (s.Contains(";#"))
            {
                // "id;#value;#id;#value": the ids are the even tokens, whatever the values hold.
                string[] parts = s.Split(new string[] { ";#" }, StringSplitOptions.None);

                for (int i = 0; i < parts.Length; i += 2)
                {
                    string id = parts[i].Trim();

                    if (id.Length > 0)
                    {
                        ids.Add(id);
                    }
                }

                return ids;
            }

            foreach (string token in s.Split(cIdSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                string id = token.Trim();

                if (id.Length > 0)
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// {"results":[1,2]}: numeric ids as numbers, other tokens as strings (the server refuses
        /// them).
        /// </summary>
        internal static string ToResults(IEnumerable<string> ids)
        {
            JArray results = new JArray();

            foreach (string id in ids)
            {
                int number;

                if (int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    results.Add(number);
                }
                else
                {
                    results.Add(id);
                }
            }

            return new JObject(new JProperty("results", results)).ToString(Newtonsoft.Json.Formatting.None);
        }

        #endregion Helpers
    }
}

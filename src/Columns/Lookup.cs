using System.Xml;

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

        public const string cIdSuffix = "Id";

        private readonly bool _allowMultipleValues;

        /// <summary>
        /// Taxonomy fields are written under their own name, with the value as it is.
        /// </summary>
        private readonly bool _isTaxonomy;

        #region Constructors

        public Lookup(string name)
            : base(name, cDefaultType)
        {
        }

        public Lookup(XmlNode column)
            : base(column)
        {
            _allowMultipleValues = (_type == Factory.cLookupMulti);
            _isTaxonomy = (_type == Factory.cTaxonomy) || (_type == Factory.cTaxonomyMulti);
        }

        #endregion Constructors

        /// <summary>
        /// EntityName + "Id" (EntityName alone for a taxonomy field).
        /// </summary>
        public override string GetServerName()
        {
            return _isTaxonomy ? EntityName : EntityName + cIdSuffix;
        }

        /// <summary>
        /// An id, a list of ids or text such as "5", "1;2" or "1;#Title;#2;#Title" (see
        /// ToIdValue): "5" for a single lookup, {"results":[1,2]} for a multi lookup.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            if (_isTaxonomy)
            {
                return base.GetServerValue(theValue, parentContainer);
            }

            return ToIdValue(theValue, _allowMultipleValues, id => id);
        }
    }
}

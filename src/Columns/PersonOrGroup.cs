using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using O365Comm.Connectors;

namespace O365Comm.Columns
{
    /// <summary>
    /// Person or Group column (User, UserMulti). Its value is written through the id property,
    /// EntityName + "Id": the member id, or for a multi value {"results":[3,7]}.
    /// d:SelectionMode is SharePoint's FieldUserSelectionMode: 0 people only, 1 people and groups.
    /// </summary>
    public class PersonOrGroup : BaseColumn
    {
        public const string cSelectionMode = "SelectionMode";

        private readonly bool _allowMultipleValues;

        private readonly bool _allowGroups;

        public PersonOrGroup(XmlNode column)
            : base(column)
        {
            _allowMultipleValues = (_type == Factory.cUserMulti);
            _allowGroups = (readProperty(cSelectionMode) == "1");
        }

        /// <summary>
        /// EntityName + "Id".
        /// </summary>
        public override string GetServerName()
        {
            return EntityName + Lookup.cIdSuffix;
        }

        /// <summary>
        /// A Member, a member id, text (ids such as "7", "3;7" or "7;#Jane Doe", or account names,
        /// login names or e-mail addresses of the site's members, and of its groups when the field
        /// allows groups) or a list of them (see ToIdValue). A name that resolves to nothing is
        /// sent as is for the server to refuse.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            return ToIdValue(theValue, _allowMultipleValues, token => resolve(token, parentContainer));
        }

        #region Helpers

        /// <summary>
        /// The member id of a token: a number as it is, else the id of the site member (or group)
        /// whose account name, login name or e-mail address it is.
        /// </summary>
        private string resolve(string token, Site site)
        {
            int number;

            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || (site == null))
            {
                return token;
            }

            Member member = findMember(site.Members, token);

            if ((member == null) && _allowGroups)
            {
                member = findMember(site.Groups, token);
            }

            return member?.ID ?? token;
        }

        private static Member findMember(IEnumerable<Member> members, string name)
        {
            return members.FirstOrDefault(m =>
                string.Equals(m.AccountName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.LoginName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.Email, name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion Helpers
    }
}

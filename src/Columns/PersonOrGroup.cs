using System;
using System.Collections;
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
        public const string cDefaultType = "User";

        public const string cAllowMultipleValues = "AllowMultipleValues";

        public const string cSelectionMode = "SelectionMode";

        public const int cPeopleOnly = 0;

        public const int cPeopleAndGroups = 1;

        private bool _allowMultipleValues;

        private bool _allowGroups;

        #region Constructors

        public PersonOrGroup(XmlNode column)
            : base(column)
        {
            build();
        }

        #endregion Constructors

        #region build

        private void build()
        {
            _allowMultipleValues = IsTrue(readProperty(cAllowMultipleValues))
                                   || string.Equals(_type, Factory.cUserMulti, StringComparison.OrdinalIgnoreCase);

            int selectionMode;

            if (int.TryParse(readProperty(cSelectionMode), NumberStyles.Integer, CultureInfo.InvariantCulture, out selectionMode))
            {
                _allowGroups = (selectionMode == cPeopleAndGroups);
            }
        }

        #endregion build

        /// <summary>
        /// EntityName + "Id".
        /// </summary>
        public override string GetServerName()
        {
            return EntityName + Lookup.cIdSuffix;
        }

        /// <summary>
        /// A Member (its ID), a UserInfo (its Id), a number, text (see the string overload) or a
        /// list of them. A single value sends the first member id as text ("7"), or null when
        /// there is none; a multi value sends {"results":[3,7]}.
        /// </summary>
        public override string GetServerValue(object theValue, Site parentContainer)
        {
            if ((theValue is string) || (theValue is ColumnData))
            {
                return base.GetServerValue(theValue, parentContainer);
            }

            List<string> ids = new List<string>();

            IEnumerable values = theValue as IEnumerable;

            if (values != null)
            {
                foreach (object value in values)
                {
                    ids.AddRange(toIds(value, parentContainer));
                }
            }
            else
            {
                ids.AddRange(toIds(theValue, parentContainer));
            }

            return toServerValue(ids);
        }

        /// <summary>
        /// Ids ("7", "3;7", "3,7", "7;#Jane Doe") or, resolved among the site's members (and its
        /// groups when the field allows groups), account names, login names or e-mail addresses;
        /// a name that resolves to nothing is sent as is for the server to refuse.
        /// </summary>
        public override string GetServerValue(string s, Site parentContainer)
        {
            List<string> ids = new List<string>();

            foreach (string token in Lookup.ParseIds(s))
            {
                ids.Add(resolve(token, parentContainer));
            }

            return toServerValue(ids);
        }

        #region Helpers

        private string toServerValue(List<string> ids)
        {
            if (_allowMultipleValues)
            {
                return Lookup.ToResults(ids);
            }

            return (ids.Count > 0) ? ids[0] : null;
        }

        private IEnumerable<string> toIds(object value, Site site)
        {
            if (value == null)
            {
                return Enumerable.Empty<string>();
            }

            Member member = value as Member;

            if (member != null)
            {
                return new string[] { member.ID };
            }

            UserInfo userInfo = value as UserInfo;

            if (userInfo != null)
            {
                return new string[] { userInfo.Id };
            }

            return Lookup.ParseIds(ToInvariantString(value)).Select(token => resolve(token, site));
        }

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
            return members?.FirstOrDefault(m => (m != null) &&
                (string.Equals(m.AccountName, name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(m.LoginName, name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(m.Email, name, StringComparison.OrdinalIgnoreCase)));
        }

        #endregion Helpers
    }
}

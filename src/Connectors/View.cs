/*
 * Loads a SharePoint list view through REST and exposes its default flag, query, scope and the
 * fields it shows. Read fetches the view entry into _xmlNode and calls build, which parses the
 * flags and the query. Field names are parsed lazily from ListViewXml on first access and then
 * cached. FieldNames feeds VisibleFieldNames, which filters by the parent list's schema. Fields
 * and FieldSwitches build on those names and rely on Container being a List.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

using System.Xml;

using O365Comm.Columns;
using O365Comm.Connectors.UserStates;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
    public class View : BaseConnector
    {
        private bool mIsDefault = false;

        private string mListID = string.Empty;

        private string mQuery = string.Empty;

        /// <summary>
        /// -1 until parseRowLimit runs, which sets 100 or the view's own limit.
        /// </summary>
        private int mRowLimit = -1;

        private List<Utilities.FieldSwitch> mFieldSwitches;

        private List<string> mFieldNames;

        public event O365CommSharePointCallback ReadCompleted;

        #region Constructors

        public View(Utilities.IActivityReporter activityReporter, LoginTypes loginType, Uri uri, string id,
                    string listID)
            : base(activityReporter, loginType, uri, id)
        {
            // RestID addresses the view inside its list by both GUIDs, and Read later fetches from
            // it.
            mListID = listID;
            RestID = General.AppendUriPath(Uri, "_api/web/lists(guid'" + listID + "')/views(guid'" + id + "')").AbsoluteUri;
        }

        public View(Utilities.IActivityReporter activityReporter, BaseConnector container, XmlNode n)
            : base(activityReporter, container, n)
        {
            // A view built from XML takes its list ID from the container's ID, so the container is
            // expected to be the list.
            mListID = container.ID;
        }
        #endregion Constructors

        #region build

        protected override void build()
        {
            Logger.EnteringMethod();
            base.build();

            if (_xmlNode == null)
            {
                Logger.ExitingMethod(false, "_node is not exists");
                return;
            }

            // check if the current view is the default.
            XmlNode defaultNode = IO.SelectSingleNode(_xmlNode, ".//d:DefaultView");
            // Only the text "true", in any case, marks the default view.
            mIsDefault = ((defaultNode != null) && (defaultNode.InnerText.ToLowerInvariant() == "true"));

            XmlNode viewQueryNode = IO.SelectSingleNode(_xmlNode, ".//d:ViewQuery");
            // Escaped angle brackets in the query markup are turned back into literal characters;
            // other entities stay as they are.
            mQuery = viewQueryNode != null ? viewQueryNode.InnerXml.Replace("&gt;", ">").Replace("&lt;", "<") : string.Empty;

            XmlNode scopeNode = IO.SelectSingleNode(_xmlNode, ".//d:Scope");
            int scope = 0;
            // Only scope 1 sets IsFlatView; other values leave it as it was and never reset it to
            // false.
            if ((scopeNode != null) && Int32.TryParse(scopeNode.InnerText, out scope))
            {
                if (scope == 1) IsFlatView = true;
            }

            Logger.ExitingMethod();
        }

        #endregion build


        #region properties

        public string ListID
        {
            get
            {
                return (mListID);
            }
        }

        public bool IsDefault
        {
            get
            {
                return (mIsDefault);
            }

            set
            {
                mIsDefault = value;
            }
        }

        public string Query
        {
            get
            {
                return (mQuery);
            }
        }

        public override Uri DisplayUri
        {
            get
            {
                return GetDisplayUri();
            }
        }

        public List<Utilities.FieldSwitch> FieldSwitches
        {
            get
            {
                // A null or empty list counts as unbuilt, so a view with no matching fields
                // rebuilds on every access.
                if (!(mFieldSwitches?.Any() ?? false))
                {
                    mFieldSwitches = buildFieldSwitches();
                }

                return mFieldSwitches;
            }
        }

        public IReadOnlyList<string> FieldNames
        {
            get
            {
                if (mFieldNames == null)
                {
                    // Cached once, even when empty; ToList forces the lazy parser to run now.
                    mFieldNames = parseViewFields().ToList();
                }

                return mFieldNames;
            }
        }

        public IEnumerable<string> VisibleFieldNames
        {
            get
            {
                // The schema is checked field by field, so only names the list defines are
                // yielded, in view order.
                IReadOnlyDictionary<string, BaseColumn> schema = (Container as List)?.Schema;

                foreach (string field in FieldNames)
                {
                    if (schema.ContainsKey(field))
                    {
                        yield return field;
                    }
                }
            }
        }

        /// <summary>
        /// Produces one cFieldRef element with a cName attribute per visible field, concatenated
        /// without a root element.
        /// </summary>
        public string Fields
        {
            get
            {
                string result = string.Empty;

                using (StringWriter stringWriter = new StringWriter())
                {
                    using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
                    {
                        foreach (string field in VisibleFieldNames)
                        {
                            writer.WriteStartElement(cFieldRef);

                            writer.WriteAttributeString(cName, field);

                            writer.WriteEndElement();
                        }

                        result = stringWriter.ToString();
                    }
                }

                return result;
            }
        }

        public int RowLimit
        {
            get { return mRowLimit; }
        }

        public bool IsFlatView { get; set; } = false;

        #endregion properties

        /// <summary>
        /// Searches direct children only, by exact name, and returns the first match or null.
        /// </summary>
        private XmlNode findNode(XmlNode n, string name)
        {
            foreach (XmlNode c in n)
            {
                if (c.Name == name)
                {
                    return c;
                }
            }

            return null;
        }

        private void parseQuery(XmlNode n)
        {
            XmlNode query = findNode(n, "Query");

            mQuery = query != null ? query.InnerXml : string.Empty;
        }

        private IEnumerable<string> parseViewFields()
        {
            // A missing ListViewXml gives an empty string and no fields; otherwise the text is
            // URL-unescaped before parsing.
            string xml = Uri.UnescapeDataString(IO.SelectSingleNode(_xmlNode, ".//d:ListViewXml")?.InnerText ?? string.Empty);

            if (string.IsNullOrEmpty(xml))
            {
                // No ViewFields
            }
            else
            {
                XmlDocument doc = new XmlDocument();

                // Wrapping the text in a root element lets LoadXml accept text with several
                // top-level elements.
                doc.LoadXml("<ListViewXml>" + xml + "</ListViewXml>");

                // A view without a ViewFields element has no fields.
                XmlNode viewFields = doc.SelectSingleNode("//ViewFields");
                if (viewFields == null) yield break;

                foreach (XmlNode field in viewFields)
                {
                    // build a list of all the field have in the view, external value, e.g. the title not Title_x0020_OR_x0020_Menu.
                    // On the client side we have the bare external name.
                    string viewFieldName = field.Attributes[cName]?.Value;

                    if (!string.IsNullOrEmpty(viewFieldName))
                    {
                        yield return viewFieldName;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the list's switch for each view field whose name equals an SPName and marks the
        /// copy InView; view fields with no list match are skipped. ToDictionary throws if two list
        /// switches share an SPName.
        /// </summary>
        private List<Utilities.FieldSwitch> buildFieldSwitches()
        {
            List<Utilities.FieldSwitch> fieldSwitches = new List<Utilities.FieldSwitch>();

            Dictionary<string, Utilities.FieldSwitch> listFieldSwitches = ((List)Container).FieldSwitches.ToDictionary(item => item.SPName);

            foreach (string field in FieldNames)
            {
                if (listFieldSwitches.TryGetValue(field, out Utilities.FieldSwitch listFieldSwitch))
                {
                    Utilities.FieldSwitch viewFieldSwitch = new Utilities.FieldSwitch(listFieldSwitch.TDName, listFieldSwitch.SPName, listFieldSwitch.DisplayName, listFieldSwitch.ToService, listFieldSwitch.FromService, listFieldSwitch.LCID)
                    {
                        InView = true,
                    };

                    fieldSwitches.Add(viewFieldSwitch);
                }
            }

            return fieldSwitches;
        }

        /// <summary>
        /// A present, numeric RowLimit replaces the default of 100; a conversion failure is logged
        /// and leaves 100.
        /// </summary>
        private void parseRowLimit(XmlNode n)
        {
            // defaults to 100
            mRowLimit = 100;

            try
            {
                XmlNode limit = findNode(n, "RowLimit");

                if (limit != null)
                {
                    mRowLimit = Convert.ToInt32(limit.InnerText);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return;
            }
        }

        /// <summary>
        /// build runs before the row limit is read from the given node.
        /// </summary>
        private void parseView(XmlNode n)
        {
            this.build();

            parseRowLimit(n);
        }

        /// <summary>
        /// Fetches the view XML into _xmlNode and builds from it; ReadCompleted fires on success and
        /// failure alike.
        /// </summary>
        public bool Read()
        {
            Message = "read View";
            // Assumes success up front; the value returned is whatever mSuccess holds after
            // Successful or handleException.
            mSuccess = true;

            try
            {
                REST.Authorization auth = AuthorizationsManager.GetAuthorization(Uri);

                _xmlNode = IO.Get(auth, new Uri(RestID));
                build();

                Successful();
            }
            catch (Exception e)
            {
                handleException(e);
            }

            if (ReadCompleted != null)
            {
                ReadCompleted(this);
            }

            return (mSuccess);
        }

        /// <summary>
        /// Resolves ServerRelativeUrl against the view's Uri; a failure is logged and the result is
        /// null.
        /// </summary>
        private Uri GetDisplayUri()
        {
            Uri result = null;

            try
            {
                result = new Uri(Uri, ServerRelativeUrl);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return result;
        }
    }
}

/*
 * Builds a search query from ordered conditions (a conjunction plus a predicate), content-type
 * filters, keywords, language, row limit and optional order-by columns, and renders it in several
 * forms. These forms are an XML form it can read back, CAML OrderBy/Where fragments, keyword and
 * MSSQLFT QueryPacket documents, a REST query string and a REST POST JSON body. Conditions
 * normally enter through AddPredicate, which drops invalid predicates and marks the first one
 * Begin. ToSQLSearchString, ToRESTQueryText and ToRESTPostQueryText first run
 * handleTitlePredicate, which can append a Filename condition, so calling them changes
 * mConditions.
 */
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using O365Comm.Utilities;
using Newtonsoft.Json.Linq;
using System.Linq;
using O365Comm.Columns;

namespace O365Comm.Connectors {
    public class Query {
        #region Serializeable Enums
        /// <summary>
        /// DataContract and EnumMember make these values serialize under the lowercase names given
        /// in Value. In ToInnerCaml, NestedOr takes a separate grouping path; every other value
        /// follows the plain left-to-right nesting.
        /// </summary>
        [DataContract]
        public enum Conjunctions {
            [EnumMember(Value = "unknown")]
            Unknown = 0,
            [EnumMember(Value = "begin")]
            Begin = 1,
            [EnumMember(Value = "and")]
            And = 2,
            [EnumMember(Value = "or")]
            Or = 3,
            [EnumMember(Value = "nestedAnd")]
            NestedAnd = 4,
            [EnumMember(Value = "nestedOr")]
            NestedOr = 5,
            [EnumMember(Value = "end")]
            End = 6
        }
        #endregion Serializable Enums

        public enum MeetingInstanceIDs {
            Unspecified = -3,
            AllWithSeries = -2,
            AllButSeries = -1,
            Series = 0
        }

        /// <summary>
        /// Element and attribute names shared by ToXml and build, so reading and writing must use
        /// the same constants. cRowLimit also names the JSON property in the REST POST body.
        /// cQueryTemplate, cClientType, cRefinementFilters and cStartRow are JSON property names,
        /// and cContentSearchRegular is the ClientType value.
        /// </summary>
        private const string cQuery = "Query";
        private const string cLanguage = "Language";
        private const string cSearchSiteOnly = "SearchSiteOnly";
        private const string cRowLimit = "RowLimit";
        private const string cStartRow = "StartRow";
        private const string cKeywords = "Keywords";
        private const string cContentTypeFilters = "ContentTypeFilters";
        private const string cContentTypeFilter = "ContentTypeFilter";
        private const string cConditions = "Conditions";
        private const string cFilename = "Filename";
        private const string cQueryTemplate = "QueryTemplate";
        private const string cClientType = "ClientType";
        private const string cContentSearchRegular = "ContentSearchRegular";
        private const string cRefinementFilters = "RefinementFilters";
        /// <summary>
        /// Defaults to en-US. build replaces it when the XML has a Language attribute, and every
        /// packet writes it as the QueryText language attribute.
        /// </summary>
        private string mLanguage = "en-US";

        /// <summary>
        /// The All* members are groups that GetExpandedContentTypes turns into concrete members.
        /// Member names are written by writeContentType and read back with Enum.Parse, so renaming
        /// a member breaks stored query XML.
        /// </summary>
        public enum ContentTypes {
            Unknown,
            AllFolders,
            Folder,
            AllTasks,
            Task,
            ProjectTask,
            ProjectMilestone,
            AllIssues,
            Issue,
            ProjectIssue,
            AllEvents,
            Event,
            AllDocuments,
            Document,
            AllAnnouncements,
            Announcement,
            AllDiscussions,
            Discussion,
            Message,
            AllHyperlinks,
            Hyperlink,
            Image
        }

        /// <summary>
        /// Display names used in both directions by GetContentTypeString and GetContentType. Note
        /// that Hyperlink maps to "Link" and Image to "Picture".
        /// </summary>
        public const string cContentTypeFolder = "Folder";
        public const string cContentTypeTask = "Task";
        public const string cContentTypeProjectTask = "Project Task";
        public const string cContentTypeProjectMilestone = "Project Milestone";
        public const string cContentTypeIssue = "Issue";
        public const string cContentTypeProjectIssue = "Project Issue";
        public const string cContentTypeEvent = "Event";
        public const string cContentTypeDocument = "Document";
        public const string cContentTypeAnnouncement = "Announcement";
        public const string cContentTypeDiscussion = "Discussion";
        public const string cContentTypeMessage = "Message";
        public const string cContentTypeHyperlink = "Link";
        public const string cContentTypeImage = "Picture";

        /// <summary>
        /// AddContentTypeFilter keeps this list free of duplicates. build and callers holding the
        /// list returned by ContentTypeFilters add to it directly without that check.
        /// </summary>
        private List<ContentTypes> mContentTypeFilters = new List<ContentTypes>();
        /// <summary>
        /// Order is significant, because ToInnerCaml nests CAML and buildSQLString joins SQL in
        /// list order. The first entry is expected to carry Begin.
        /// </summary>
        private List<Condition> mConditions = new List<Condition>();
        /// <summary>
        /// Starts empty so the Length checks in the text builders skip the keyword clause.
        /// AddKeywords appends to it and build replaces it.
        /// </summary>
        private string mKeywords = string.Empty;
        /// <summary>
        /// Selects the shorter SELECT from Scope() without ORDER BY in buildSQLString.
        /// </summary>
        private bool _isSP2010 = false;

        public bool IsRecursive { get; set; } = true;
        /// <summary>
        /// Written as the XML RowLimit attribute and as the Range Count in both packets.
        /// ToRESTPostQueryText uses its own rowLimit parameter instead.
        /// </summary>
        public int RowLimit { get; set; } = 100;
        public bool IncludeMandatoryColumns { get; set; } = true;
        public MeetingInstanceIDs MeetingInstanceID { get; set; } = MeetingInstanceIDs.AllButSeries;

        /// <summary>
        /// Returns true for exactly the values GetExpandedContentTypes expands. AllHyperlinks is
        /// not one of them, so ToXml writes it unexpanded.
        /// </summary>
        public static bool ExpandableContentType( ContentTypes contentType ) {
            switch( contentType ) {
                case ContentTypes.AllFolders:
                case ContentTypes.AllTasks:
                case ContentTypes.AllIssues:
                case ContentTypes.AllEvents:
                case ContentTypes.AllDocuments:
                case ContentTypes.AllDiscussions:
                case ContentTypes.AllAnnouncements:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Always returns a new list. For any non-group value, for example Task or Unknown, the
        /// list is empty. AllTasks yields Task, ProjectTask and ProjectMilestone in that order.
        /// </summary>
        public static List<ContentTypes> GetExpandedContentTypes( ContentTypes contentType ) {
            var lst = new List<ContentTypes>();
            switch( contentType ) {
                case ContentTypes.AllFolders:
                    lst.Add( ContentTypes.Folder );
                    break;
                case ContentTypes.AllTasks:
                    lst.Add( ContentTypes.Task );
                    lst.Add( ContentTypes.ProjectTask );
                    lst.Add( ContentTypes.ProjectMilestone );
                    break;
                case ContentTypes.AllIssues:
                    lst.Add( ContentTypes.Issue );
                    lst.Add( ContentTypes.ProjectIssue );
                    break;
                case ContentTypes.AllEvents:
                    lst.Add( ContentTypes.Event );
                    break;
                case ContentTypes.AllDocuments:
                    lst.Add( ContentTypes.Document );
                    break;
                case ContentTypes.AllDiscussions:
                    lst.Add( ContentTypes.Discussion );
                    lst.Add( ContentTypes.Message );
                    break;
                case ContentTypes.AllAnnouncements:
                    lst.Add( ContentTypes.Announcement );
                    break;
            }
            return lst;
        }

        /// <summary>
        /// Group values and Unknown fall to the default and give an empty string. A filter of
        /// AllTasks therefore renders as ContentType:"" in handleContentTypeFilters.
        /// </summary>
        public static string GetContentTypeString( ContentTypes contentType ) {
            switch( contentType ) {
                case ContentTypes.Folder:
                    return cContentTypeFolder;
                case ContentTypes.Task:
                    return cContentTypeTask;
                case ContentTypes.ProjectTask:
                    return cContentTypeProjectTask;
                case ContentTypes.ProjectMilestone:
                    return cContentTypeProjectMilestone;
                case ContentTypes.Image:
                    return cContentTypeImage;
                case ContentTypes.Issue:
                    return cContentTypeIssue;
                case ContentTypes.ProjectIssue:
                    return cContentTypeProjectIssue;
                case ContentTypes.Event:
                    return cContentTypeEvent;
                case ContentTypes.Announcement:
                    return cContentTypeAnnouncement;
                case ContentTypes.Discussion:
                    return cContentTypeDiscussion;
                case ContentTypes.Message:
                    return cContentTypeMessage;
                case ContentTypes.Document:
                    return cContentTypeDocument;
                case ContentTypes.Hyperlink:
                    return cContentTypeHyperlink;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the display names. "Link" gives Hyperlink, while
        /// "link" or any unlisted name gives Unknown.
        /// </summary>
        public static ContentTypes GetContentType( string contentType ) {
            switch( contentType ) {
                case cContentTypeFolder:
                    return ContentTypes.Folder;
                case cContentTypeTask:
                    return ContentTypes.Task;
                case cContentTypeProjectTask:
                    return ContentTypes.ProjectTask;
                case cContentTypeProjectMilestone:
                    return ContentTypes.ProjectMilestone;
                case cContentTypeImage:
                    return ContentTypes.Image;
                case cContentTypeIssue:
                    return ContentTypes.Issue;
                case cContentTypeProjectIssue:
                    return ContentTypes.ProjectIssue;
                case cContentTypeEvent:
                    return ContentTypes.Event;
                case cContentTypeAnnouncement:
                    return ContentTypes.Announcement;
                case cContentTypeDiscussion:
                    return ContentTypes.Discussion;
                case cContentTypeMessage:
                    return ContentTypes.Message;
                case cContentTypeDocument:
                    return ContentTypes.Document;
                case cContentTypeHyperlink:
                    return ContentTypes.Hyperlink;
                default:
                    return ContentTypes.Unknown;
            }
        }

        public string Language {
            get { return mLanguage; }
            set { mLanguage = value; }
        }
        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<ContentTypes> ContentTypeFilters {
            get { return mContentTypeFilters; }
        }

        /// <summary>
        /// Builds a fresh list on each call, in condition order, and drops the conjunctions.
        /// ToRESTQueryText and ToRESTPostQueryText iterate this copy.
        /// </summary>
        public List<Predicate> Predicates {
            get {
                List<Predicate> predicates = new List<Predicate>();
                foreach( Condition c in mConditions ) {
                    predicates.Add( c.Predicate );
                }
                return predicates;
            }
        }

        /// <summary>
        /// Live list: callers can add or reorder conditions without the Begin rule or value checks
        /// in AddPredicate.
        /// </summary>
        public List<Condition> Conditions {
            get { return mConditions; }
        }

        public string Keywords {
            get { return mKeywords; }
        }

        /// <summary>
        /// Set only by the two-argument constructor, so it is null otherwise. OrderByToCaml and
        /// addOrderBy treat null and empty the same.
        /// </summary>
        public List<BaseColumn> OrderBys { get; protected set; }

        /// <summary>
        /// Adds a Site clause in buildSQLString and a Path refinement filter in
        /// ToRESTPostQueryText.
        /// </summary>
        public bool SearchSiteOnly { get; set; }

        /// <summary>
        /// Stops at the first condition reporting an email, and is false when there are no
        /// conditions.
        /// </summary>
        public bool EmailsInPredicates {
            get {
                foreach( Condition c in mConditions ) {
                    if( c.EmailInPredicate ) {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsSP2010 {
            get { return _isSP2010; }
            set { _isSP2010 = value; }
        }

        #region Constructors
        public Query() {

        }
        /// <summary>
        /// Reads the form written by ToXml.
        /// </summary>
        public Query( XmlNode node ) {
            build( node );
        }

        /// <summary>
        /// Predicates are joined with And after the first. Invalid ones are dropped by
        /// AddPredicate.
        /// </summary>
        public Query( List<Predicate> predicates ) {
            addConditions( predicates );
        }

        /// <summary>
        /// Keeps the caller's list reference for OrderBys rather than copying it.
        /// </summary>
        public Query(List<Predicate> predicates, List<BaseColumn> orderBys) {
            addConditions(predicates);
            OrderBys = orderBys;
        }
        #endregion Constructors

        /// <summary>
        /// Attributes are read first, then the optional Keywords, ContentTypeFilters and Conditions
        /// children. node[name] finds the first child element with that name, so any missing child
        /// leaves its default.
        /// </summary>
        private void build( XmlNode node ) {
            build( node.Attributes );

            XmlNode keywordsNode = node[cKeywords];
            if( keywordsNode != null ) {
                // Replaces rather than appends to any existing keywords.
                mKeywords = keywordsNode.InnerText;
            }

            XmlNode contentTypeFiltersNode = node[cContentTypeFilters];
            if( contentTypeFiltersNode != null ) {
                foreach( XmlNode ctnode in contentTypeFiltersNode ) {
                    ContentTypes contentType = ContentTypes.Unknown;
                    try {
                        // A name that fails to parse is logged and skipped instead of aborting the
                        // load. "Unknown" parses but is then dropped by the check below.
                        contentType = (ContentTypes)Enum.Parse( typeof( ContentTypes ), ctnode.InnerText );
                    } catch( Exception ex ) {
                        Logger.LogException( ex );
                    }
                    if( contentType != ContentTypes.Unknown ) {
                        mContentTypeFilters.Add( contentType );
                    }
                }
            }

            XmlNode conditionsNode = node[cConditions];
            if( conditionsNode != null ) {
                foreach( XmlNode n in conditionsNode ) {
                    // Conditions from XML go straight into the list, bypassing AddPredicate's
                    // validation and Begin handling.
                    mConditions.Add( new Condition( n ) );
                }
            }
        }

        /// <summary>
        /// A missing or unparsable attribute leaves the current value. SearchSiteOnly stays false
        /// and RowLimit stays 100.
        /// </summary>
        private void build( XmlAttributeCollection attributes ) {

            XmlNode anode = attributes.GetNamedItem( cLanguage );
            if( anode != null ) {
                mLanguage = anode.Value;
            }
            anode = attributes.GetNamedItem( cSearchSiteOnly );
            if( anode != null ) {
                // bool.TryParse ignores case, so the "True"/"False" written by ToXml via
                // bool.ToString reads back.
                if( bool.TryParse( anode.Value, out bool searchSiteOnly ) ) {
                    SearchSiteOnly = searchSiteOnly;
                }
            }
            anode = attributes.GetNamedItem( cRowLimit );
            if( anode != null ) {
                if( int.TryParse( anode.Value, out int number ) ) {
                    RowLimit = number;
                }
            }
        }

        /// <summary>
        /// A null list adds nothing. If the first predicate is rejected, the second arrives as And
        /// but AddPredicate turns it into Begin because the list is still empty.
        /// </summary>
        private void addConditions( List<Predicate> predicates ) {
            if( predicates != null ) {
                for( int i = 0; i < predicates.Count; i++ ) {
                    if( i == 0 ) {
                        AddPredicate( Conjunctions.Begin, predicates[i] );
                    } else {
                        AddPredicate( Conjunctions.And, predicates[i] );
                    }
                }
            }
        }

        /// <summary>
        /// Null predicates, an Unknown comparison, and null or empty values are all dropped
        /// silently. IncludeNullValue inserts its empty-valued IsNull predicate directly for this
        /// reason.
        /// </summary>
        public void AddPredicate( Conjunctions conjunction, Predicate predicate ) {
            if( predicate == null || predicate.Comparison == Predicate.Comparisons.Unknown ) {
                return;
            }
            if( predicate.Value == null || predicate.Value.Length == 0 ) {
                return;
            }
            // Whatever the caller passes, the first stored condition becomes Begin.
            if( mConditions.Count == 0 ) {
                conjunction = Conjunctions.Begin;
            }
            mConditions.Add( new Condition( conjunction, predicate ) );
        }

        /// <summary>
        /// Removes only the first condition whose predicate matches. The condition that moves into
        /// first place keeps its own conjunction.
        /// </summary>
        public void RemovePredicate( Predicate predicate ) {
            if( predicate == null ) {
                return;
            }
            Condition c = null;
            foreach( Condition cond in mConditions ) {
                if( cond.Predicate == predicate ) {
                    c = cond;
                    break;
                }
            }
            if( c != null ) {
                mConditions.Remove( c );
            }
        }

        /// <summary>
        /// Clears conditions only; keywords, filters and order-by columns remain.
        /// </summary>
        public void RemoveAllPredicates() {
            mConditions.Clear();
        }

        /// <summary>
        /// Linear scan keeps each content type at most once. Adding Task twice leaves one entry.
        /// </summary>
        public void AddContentTypeFilter( ContentTypes contentType ) {
            foreach( ContentTypes ct in mContentTypeFilters ) {
                if( ct == contentType ) {
                    return;
                }
            }
            mContentTypeFilters.Add( contentType );
        }

        /// <summary>
        /// Appends with no separator: "annual" then "report" gives "annualreport".
        /// </summary>
        public void AddKeywords( string keywords ) {
            mKeywords += keywords;
        }

        /// <summary>
        /// Returns a new list and leaves srcConditions unchanged. Non-date conditions are reused as
        /// the same objects. Each date predicate is replaced by what ProcessDatePredicate returns:
        /// the first piece keeps the original conjunction and later pieces get And. An Or date
        /// condition that expands to two predicates becomes (Or p1), (And p2). An empty expansion
        /// drops the condition.
        /// </summary>
        public static List<Condition> ReplaceTemporals( List<Condition> srcConditions, bool dayEqualToDayRange ) {
            List<Condition> conditions = new List<Condition>();
            foreach( Condition sc in srcConditions ) {
                if( sc.Predicate.IsDateTime ) {
                    List<Predicate> predicates = sc.Predicate.ProcessDatePredicate( dayEqualToDayRange );
                    for( int i = 0; i < predicates.Count; i++ ) {
                        if( i == 0 ) {
                            conditions.Add( new Condition( sc.Conjunction, predicates[i] ) );
                        } else {
                            conditions.Add( new Condition( Conjunctions.And, predicates[i] ) );
                        }
                    }
                } else {
                    conditions.Add( sc );
                }
            }
            return conditions;
        }

        /// <summary>
        /// Pairs the first condition on columnName with an IsNull test on the same name and type,
        /// marked NestedOr. ToInnerCaml then groups the pair so rows with no value also match.
        /// </summary>
        public void IncludeNullValue( string columnName ) {
            int i;
            Predicate nvPredicate = null;
            // Only the first matching condition gets a partner; later conditions on the same
            // column are left alone.
            for( i = 0; i < mConditions.Count; i++ ) {
                Condition c = mConditions[i];
                if( c.Predicate.Name == columnName ) {
                    nvPredicate = new Predicate( c.Predicate.Name, c.Predicate.Type, Predicate.Comparisons.IsNull, string.Empty, false );
                    // The index is moved past the matching condition so the null check lands
                    // directly after it and can be grouped with it as a NestedOr. A match on the
                    // last condition leaves the index equal to Count, and the new condition is
                    // appended.
                    i++; // Insert it after the current predicate
                    break;
                }
            }

            // With no condition on the column there is no type to copy, so nothing is added.
            if( nvPredicate == null ) {
                return;
            }

            if ( i >= mConditions.Count) {
                mConditions.Add( new Condition( Conjunctions.NestedOr, nvPredicate ) ); // Insert it at the end
            } else {
                mConditions.Insert(i, new Condition(Conjunctions.NestedOr, nvPredicate) ); // Insert it in the middle
            }
        }

        /// <summary>
        /// Returns an empty string when there are no order-by columns. Otherwise it returns only
        /// the OrderBy element, with no XML declaration since WriteStartDocument is never called.
        /// </summary>
        public string OrderByToCaml()
        {
            string orderBy = string.Empty;
            if (OrderBys?.Any() == true)
            {
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter w = new XmlTextWriter(sw))
                    {
                        addOrderBy(w);

                        orderBy = sw.ToString();
                    }
                }
            }

            return orderBy;
        }

        /// <summary>
        /// Date conditions are expanded first, then the OrderBy element is written before Where.
        /// With no conditions, the result is only the OrderBy element or an empty string.
        /// </summary>
        public string ToInnerCaml( bool dayEqualToDayRange ) {
            string caml = string.Empty;
            var conditions = ReplaceTemporals( mConditions, dayEqualToDayRange );
            using( StringWriter sw = new StringWriter() ) {
                using( XmlTextWriter w = new XmlTextWriter( sw ) ) {
                    addOrderBy( w );
                    if( conditions.Count > 0 ) {
                        w.WriteStartElement( "Where" );

                        // CAML joins two operands per And/Or element, so the text is built
                        // left-deep. Each later condition wraps everything so far: A, then <And>A
                        // B</And>, then <Or><And>A B</And> C</Or>. nestedOp and
                        // nestedPredicateslen mark where the latest predicate starts and ends, so
                        // a following NestedOr can wrap only that predicate.
                        var buf = new StringBuilder();
                        int i = 0;
                        int nestedOp = 0;
                        int nestedPredicateslen = 0;
                        foreach( Condition c in conditions ) {
                            if( c.Conjunction == Conjunctions.NestedOr ) {
                                // The end offset is used before the start offset, so inserting at
                                // the end does not shift the start position. With Begin A, And B
                                // and NestedOr N (CamlConjunction values And and Or), buf becomes
                                // <And>A<Or>B N</Or></And>.
                                buf.Insert( nestedPredicateslen, c.ToInnerCaml( dayEqualToDayRange ) + "</" + c.CamlConjunction + ">" );
                                buf.Insert( nestedOp, "<" + c.CamlConjunction + ">" );
                            } else {
                                if( i > 0 ) {
                                    buf.Insert( 0, "<" + c.CamlConjunction + ">" );
                                }
                                // Recorded after any opening tag is inserted at position 0, so it
                                // points at the start of this predicate's markup.
                                nestedOp = buf.Length;
                                buf.Append( c.ToInnerCaml( dayEqualToDayRange ) );
                                nestedPredicateslen = buf.Length;
                                if( i > 0 ) {
                                    buf.Append( "</" + c.CamlConjunction + ">" );
                                }
                            }
                            i++;
                        }
                        // WriteRaw copies the text unescaped, so each Condition.ToInnerCaml result
                        // must already be well-formed CAML.
                        w.WriteRaw( buf.ToString() );
                        w.WriteEndElement();
                    }
                    caml = sw.ToString();
                }
            }
            return caml;
        }

        /// <summary>
        /// Writes the enum member name, for example ProjectTask, which is the form build parses
        /// back.
        /// </summary>
        public void writeContentType( XmlWriter w, ContentTypes contentType ) {
            w.WriteStartElement( cContentTypeFilter );
            w.WriteValue( contentType.ToString() );
            w.WriteEndElement();
        }

        #region Xml Serialization
        /// <summary>
        /// Writes only the language, SearchSiteOnly, RowLimit, keywords, filters and conditions.
        /// The Keywords element is written even when empty.
        /// </summary>
        public string ToXml() {
            StringWriter sw = new StringWriter();
            XmlWriter w = new XmlTextWriter( sw );

            w.WriteStartElement( cQuery );

            w.WriteAttributeString( cLanguage, mLanguage );
            w.WriteAttributeString( cSearchSiteOnly, SearchSiteOnly.ToString() );
            w.WriteAttributeString( cRowLimit, RowLimit.ToString() );

            w.WriteStartElement( cKeywords );
            w.WriteValue( mKeywords );
            w.WriteEndElement();

            w.WriteStartElement( cContentTypeFilters );
            // Groups are expanded on write, so a stored AllTasks reads back as three separate
            // filters: Task, ProjectTask and ProjectMilestone.
            foreach( ContentTypes contentType in mContentTypeFilters ) {
                if( ExpandableContentType( contentType ) ) {
                    var expanded = GetExpandedContentTypes( contentType );
                    foreach( ContentTypes expandContent in expanded ) {
                        writeContentType( w, expandContent );
                    }
                } else {
                    writeContentType( w, contentType );
                }
            }
            w.WriteEndElement();

            w.WriteStartElement( cConditions );
            foreach( Condition c in mConditions ) {
                // Each condition supplies its own markup, which is inserted unescaped inside
                // Conditions.
                w.WriteRaw( c.ToXml() );
            }
            w.WriteEndElement();

            w.WriteEndElement();

            return sw.ToString();
        }

        #endregion Xml Serialization

        #region Query Text Serialization
        /// <summary>
        /// Appends one ContentType clause per filter after the keywords. Keywords "budget" with
        /// filters Task and Event give budget ContentType:"Task" ContentType:"Event".
        /// </summary>
        private void handleContentTypeFilters( XmlTextWriter w ) {
            if( mContentTypeFilters.Count > 0 ) {
                foreach( ContentTypes contentType in mContentTypeFilters ) {
                    string val = GetContentTypeString( contentType );
                    w.WriteValue( " ContentType:\"" + val + "\"" );
                }
            }
        }

        /// <summary>
        /// Results always start at row 1; only the count follows RowLimit.
        /// </summary>
        private void handleRange( XmlTextWriter w ) {
            w.WriteStartElement( "Range" );

            w.WriteStartElement( "StartAt" );
            w.WriteValue( "1" );
            w.WriteEndElement();
            w.WriteStartElement( "Count" );
            w.WriteValue( RowLimit.ToString() );
            w.WriteEndElement();

            w.WriteEndElement();
        }

        /// <summary>
        /// Writes one FieldRef per column carrying only its Name, in list order.
        /// </summary>
        private void addOrderBy( XmlWriter w )
        {
            if( OrderBys?.Any() == true )
            {
                w.WriteStartElement( "OrderBy" );
                foreach(var col in OrderBys) {
                    w.WriteStartElement("FieldRef");
                    w.WriteAttributeString("Name", col.Name);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        /// <summary>
        /// This and the next two helpers each write a fixed true flag. Both packet builders call
        /// them in the same order after Range.
        /// </summary>
        private void addStemming( XmlTextWriter w ) {
            w.WriteStartElement( "EnableStemming" );
            w.WriteValue( "true" );
            w.WriteEndElement();
        }

        private void addTrimming( XmlTextWriter w ) {
            w.WriteStartElement( "TrimDuplicates" );
            w.WriteValue( "true" );
            w.WriteEndElement();
        }

        private void addIgnoreNoise( XmlTextWriter w ) {
            w.WriteStartElement( "IgnoreAllNoiseQuery" );
            w.WriteValue( "true" );
            w.WriteEndElement();
        }

        /// <summary>
        /// Builds a STRING-type QueryPacket from keywords and content-type filters only; conditions
        /// are not used here. The property list and Rank-descending sort are fixed markup written
        /// raw.
        /// </summary>
        public string ToKeywordSearchString() {
            StringWriter sw = new StringWriter();
            XmlTextWriter w = new XmlTextWriter( sw );

            w.WriteStartElement( "QueryPacket" );
            w.WriteAttributeString( "xmlns", "urn:Microsoft.Search.Query" );

            w.WriteStartElement( cQuery );
            w.WriteAttributeString( "domain", "QDomain" );

            w.WriteStartElement( "SupportedFormats" );
            w.WriteAttributeString( "revision", "1" );
            w.WriteStartElement( "Format" );
            w.WriteValue( "urn:Microsoft.Search.Response.Document.Document" );
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteStartElement( "Context" );

            w.WriteStartElement( "QueryText" );
            w.WriteAttributeString( "language", mLanguage );
            w.WriteAttributeString( "type", "STRING" );
            w.WriteValue( Keywords );
            handleContentTypeFilters( w );
            w.WriteEndElement();

            w.WriteEndElement();

            w.WriteRaw( "<Properties><Property name=\"ContentType\" /><Property name=\"Rank\" /><Property name=\"Title\" /><Property name=\"Author\" /><Property name=\"Size\" /><Property name=\"Path\" /><Property name=\"Description\" /></Properties><SortByProperties><SortByProperty name=\"Rank\" direction=\"Descending\" order=\"1\"/></SortByProperties>" );

            handleRange( w );
            addStemming( w );
            addTrimming( w );
            addIgnoreNoise( w );
            w.WriteEndElement();

            w.WriteEndElement();

            return sw.ToString();
        }

        /// <summary>
        /// Builds the MSSQLFT text. Each condition is preceded by AND or OR from its conjunction;
        /// Begin and any other conjunction add nothing before the predicate's SQL. Keywords go into
        /// a FREETEXT clause, prefixed with AND only when there are conditions.
        /// </summary>
        private string buildSQLString( Uri uri ) {
            StringBuilder buf = new StringBuilder();

            if( _isSP2010 ) {
                buf.Append( "SELECT Size, Rank, Path, Title, Description from Scope() WHERE" );
            } else {
                buf.Append( "SELECT Size, Rank, Path, ContentType, Title, Description, Write FROM portal..scope() WHERE" );
            }
            // Removes one trailing slash from the site address and doubles single quotes so the
            // address stays inside its SQL string literal.
            if( SearchSiteOnly ) {
                string s = uri.ToString();
                if( s.EndsWith( "/" ) ) {
                    s = s.Substring( 0, s.Length - 1 );
                }
                buf.AppendFormat( " Site='{0}' AND", s.Replace( "'", "''" ) );
            }
            foreach( Condition condition in mConditions ) {
                if( condition.Conjunction == Conjunctions.And ) {
                    buf.Append( " AND" );
                } else if( condition.Conjunction == Conjunctions.Or ) {
                    buf.Append( " OR" );
                }
                buf.Append( condition.Predicate.ToSQL() );
            }
            if( Keywords != null && Keywords.Length > 0 ) {
                // Doubling single quotes keeps the keywords inside the quoted FREETEXT argument:
                // O'Neil becomes O''Neil.
                string escapedKeywords = Keywords.Replace( "'", "''" );
                if( mConditions.Count > 0 ) {
                    buf.AppendFormat( " AND FREETEXT(DEFAULTPROPERTIES, '{0}')", escapedKeywords );
                } else {
                    buf.AppendFormat( " FREETEXT(DEFAULTPROPERTIES, '{0}')", escapedKeywords );
                }
            }
            // Only the non-SP2010 form gets an ORDER BY on rank.
            if (_isSP2010) {
                buf.Append( "" );
            } else {
                buf.Append( " ORDER BY \"RANK\" DESC --" );
            }
            return buf.ToString();
        }

        /// <summary>
        /// When there is a Title condition and no Filename condition, this appends Filename Equals
        /// the title value with Or. With several Title conditions, the last one's value is used,
        /// and the comparison is always Equals. An empty title value is dropped by AddPredicate.
        /// After one run the Filename condition exists, so repeated calls add nothing.
        /// </summary>
        private void handleTitlePredicate() {
            bool hasTitle = false;
            bool hasFilename = false;
            string titleValue = string.Empty;
            foreach( Condition condition in mConditions ) {
                if( condition.Predicate.Name == "Title" ) {
                    hasTitle = true;
                    titleValue = condition.Predicate.Value;
                }
                if( condition.Predicate.Name == cFilename ) {
                    hasFilename = true;
                }
            }
            if( hasTitle && !hasFilename ) {
                var filenamePredicate = new Predicate( cFilename, "Text", Predicate.Comparisons.Equals, titleValue, false );
                AddPredicate( Conjunctions.Or, filenamePredicate );
            }
        }

        /// <summary>
        /// handleTitlePredicate runs first so the Filename alternative appears in the SQL. uri is
        /// read only when SearchSiteOnly is set.
        /// </summary>
        public string ToSQLSearchString( Uri uri ) {
            handleTitlePredicate();
            StringWriter sw = new StringWriter();
            XmlTextWriter w = new XmlTextWriter( sw );

            w.WriteStartElement( "QueryPacket" );
            w.WriteAttributeString( "xmlns", "urn:Microsoft.Search.Query" );

            w.WriteStartElement( cQuery );
            w.WriteAttributeString( "domain", "QDomain" );

            w.WriteStartElement( "SupportedFormats" );
            w.WriteAttributeString( "revision", "1" );
            w.WriteStartElement( "Format" );
            w.WriteValue( "urn:Microsoft.Search.Response.Document.Document" );
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteStartElement( "Context" );

            w.WriteStartElement( "QueryText" );
            w.WriteAttributeString( "language", mLanguage );
            w.WriteAttributeString( "type", "MSSQLFT" );
            string sql = buildSQLString( uri );
            // CDATA keeps the SQL's quotes and comparison operators unescaped inside QueryText.
            w.WriteCData( sql );
            w.WriteEndElement();

            w.WriteEndElement();

            handleRange( w );
            addStemming( w );
            addTrimming( w );
            addIgnoreNoise( w );
            w.WriteEndElement();

            w.WriteEndElement();

            return sw.ToString();
        }
        
        /// <summary>
        /// Produces the parameters joined by &amp;. Keywords with the text "annual" report and a
        /// Title BeginsWith Q1 give querytext='annual report'&amp;querytemplate='{searchterms}
        /// title:"Q1*"'.
        /// </summary>
        public string ToRESTQueryText() {
            handleTitlePredicate();

            var buf = new StringBuilder();
            if( Keywords != null && Keywords.Length > 0 ) {
                // Double quotes are removed from the keywords and the result is wrapped in single
                // quotes, with single quotes inside doubled.
                string search = Keywords.Replace( "\"", string.Empty ).Trim().Replace( "'", "''" );
                buf.Append( "querytext='" + search + "'" );
            }
            // Only the first Title predicate is used; each branch breaks out of the loop. The
            // Filename condition added by handleTitlePredicate is not read here.
            foreach( var predicate in Predicates ) {
                if( predicate.Name == "Title" ) {
                    if( buf.Length > 0 ) {
                        buf.Append( "&" );
                    }
                    // BeginsWith adds a trailing wildcard and Like wildcards both sides. NotEquals
                    // uses <>, and every other comparison uses an exact quoted match.
                    if( predicate.Comparison == Predicate.Comparisons.BeginsWith ) {
                        buf.Append( "querytemplate='{searchterms} title:\"" + predicate.Value.Replace( "'", "''" ) + "*\"'" );
                        break;
                    } else if( predicate.Comparison == Predicate.Comparisons.Like ) {
                        buf.Append( "querytemplate='{searchterms} title:\"*" + predicate.Value.Replace( "'", "''" ) + "*\"'" );
                        break;
                    } else if( predicate.Comparison == Predicate.Comparisons.NotEquals ) {
                        buf.Append( "querytemplate='{searchterms} title<>\"" + predicate.Value.Replace( "'", "''" ) + "\"'" );
                        break;
                    } else {
                        buf.Append( "querytemplate='{searchterms} title=\"" + predicate.Value.Replace( "'", "''" ) + "\"'" );
                        break;
                    }
                }
            }
            return buf.ToString();
        }

        /// <summary>
        /// Builds the JSON body for a search POST. The request object carries a __metadata type and
        /// is wrapped in an outer "request" property. Querytext and QueryTemplate are always
        /// present, empty when there are no keywords or no Title predicate.
        /// </summary>
        public string ToRESTPostQueryText( Uri siteUri, int rowLimit = 0, int startRow = 0 ) {
            handleTitlePredicate();

            var request = new JObject( new JProperty( "__metadata", new JObject( new JProperty( "type", "Microsoft.Office.Server.Search.REST.SearchRequest" ) ) ) );
            var buf = new StringBuilder();
            if( Keywords != null && Keywords.Length > 0 ) {
                // Unlike the GET form, quotes are removed but single quotes are not doubled, since
                // the text becomes a JSON string value.
                string search = Keywords.Replace( "\"", string.Empty ).Trim();
                if( buf.Length > 0 ) {
                    buf.Append( " " );
                }
                buf.Append( search );
            }
            request.Add( new JProperty( "Querytext", buf.ToString() ) );

            buf.Clear();
            // As in ToRESTQueryText, only the first Title predicate is used. Commas in its value
            // become spaces, and values are not quoted here, so an exact match uses title: rather
            // than title=.
            foreach( var predicate in Predicates ) {
                if( predicate.Name == "Title" ) {
                    if( buf.Length > 0 ) {
                        buf.Append( ", " );
                    }
                    if( predicate.Comparison == Predicate.Comparisons.BeginsWith ) {
                        buf.Append( "{searchterms} title:" + predicate.Value.Replace( ",", " " ) + "*" );
                        break;
                    } else if( predicate.Comparison == Predicate.Comparisons.Like ) {
                        buf.Append( "{searchterms} title:*" + predicate.Value.Replace( ",", " " ) + "*" );
                        break;
                    } else if( predicate.Comparison == Predicate.Comparisons.NotEquals ) {
                        buf.Append( "{searchterms} title<>" + predicate.Value.Replace( ",", " " ) );
                        break;
                    } else {
                        buf.Append( "{searchterms} title:" + predicate.Value.Replace( ",", " " ) );
                        break;
                    }
                }
            }
            request.Add( new JProperty( cQueryTemplate, buf.ToString() ) );
            request.Add( new JProperty( cClientType, cContentSearchRegular ) );
            if( SearchSiteOnly ) {
                // Restricts results to paths under the site: the absolute URI followed by a
                // wildcard, wrapped in a results array.
                JArray arr = new JArray { "Path:(\"" + siteUri.AbsoluteUri + "*\")" };
                JObject results = new JObject( new JProperty( "results", arr ) );
                request.Add( new JProperty( cRefinementFilters, results ) );
            }
            // RowLimit is added only for a positive rowLimit, and StartRow only when both are
            // positive. A startRow with rowLimit 0 is ignored, and the RowLimit property is never
            // used here.
            if( rowLimit > 0 ) {
                request.Add( new JProperty( cRowLimit, rowLimit ) );
                if( startRow > 0 ) {
                    request.Add( new JProperty( cStartRow, startRow ) );
                }
            }
            request = new JObject( new JProperty( "request", request ) );
            return request.ToString();
        }
        #endregion Query Text Serialization
    }
}

/*
 * Checks the four text forms a Query can produce for a search: a JSON body for a REST POST, a
 * query string for a REST GET, an MSSQLFT query packet, and a STRING keyword packet. The
 * titleQuery helper builds the common input: quoted, padded keywords plus one Title predicate
 * whose comparison each test varies. The queryText helper parses a packet and returns its
 * QueryText element, so the assertions can read its attributes, its text and its sibling elements
 * through OwnerDocument.
 */
using System;
using System.Xml;
using Newtonsoft.Json.Linq;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class SearchTextTests
    {
        /// <summary>
        /// The apostrophe in the path shows quote doubling in the SQL form, and the trailing slash
        /// shows up in the REST path filter but not in the SQL Site clause.
        /// </summary>
        private static readonly Uri cSite = new Uri("http://127.0.0.1:8800/sites/o'demo/");

        /// <summary>
        /// XPath ignores default namespaces, so the packet's namespace is bound to the prefix q;
        /// the result is null when no element matches that path.
        /// </summary>
        private static XmlElement queryText(string packet)
        {
            var doc = new XmlDocument();
            doc.LoadXml(packet);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("q", "urn:Microsoft.Search.Query");
            return (XmlElement)doc.SelectSingleNode("/q:QueryPacket/q:Query/q:Context/q:QueryText", ns);
        }

        private static Query titleQuery(Predicate.Comparisons comparison, string title)
        {
            var query = new Query();
            // The assertions expect "red car", so the quotes and the outer and doubled spaces do
            // not reach the output.
            query.AddKeywords("\"red\" car ");
            query.AddPredicate(Query.Conjunctions.Begin, new Predicate("Title", "Text", comparison, title, false));
            return query;
        }

        [Fact]
        public void PostQueryTextCarriesKeywordsTitleSiteAndPaging()
        {
            // The comma becomes a space and BeginsWith appends an asterisk, giving "a b*" unquoted
            // in the POST form.
            Query query = titleQuery(Predicate.Comparisons.BeginsWith, "a,b");
            query.SearchSiteOnly = true;

            // The two numbers become RowLimit and StartRow; the JSON wraps everything in a
            // "request" object.
            JObject request = (JObject)JObject.Parse(query.ToRESTPostQueryText(cSite, 10, 20))["request"];

            Assert.Equal("Microsoft.Office.Server.Search.REST.SearchRequest", (string)request["__metadata"]["type"]);
            Assert.Equal("red car", (string)request["Querytext"]);
            Assert.Equal("{searchterms} title:a b*", (string)request["QueryTemplate"]);
            Assert.Equal("ContentSearchRegular", (string)request["ClientType"]);
            // SearchSiteOnly adds a Path refinement: the site's absolute URI followed by an
            // asterisk, in quotes and parentheses.
            Assert.Equal("Path:(\"" + cSite.AbsoluteUri + "*\")", (string)request["RefinementFilters"]["results"][0]);
            Assert.Equal(10, (int)request["RowLimit"]);
            Assert.Equal(20, (int)request["StartRow"]);
        }

        [Fact]
        public void PostQueryTextLeavesOutWhatIsNotAsked()
        {
            // A row limit of 0 drops both RowLimit and StartRow, even though a start row of 20 is
            // passed; without SearchSiteOnly there is no RefinementFilters. Like wraps the value
            // as *x*.
            JObject withoutLimit = (JObject)JObject.Parse(titleQuery(Predicate.Comparisons.Like, "x").ToRESTPostQueryText(cSite, 0, 20))["request"];
            Assert.Null(withoutLimit["RowLimit"]);
            Assert.Null(withoutLimit["StartRow"]);
            Assert.Null(withoutLimit["RefinementFilters"]);
            Assert.Equal("{searchterms} title:*x*", (string)withoutLimit["QueryTemplate"]);

            // The one-number overload sets RowLimit only, and NotEquals renders as title<>x.
            JObject firstPage = (JObject)JObject.Parse(titleQuery(Predicate.Comparisons.NotEquals, "x").ToRESTPostQueryText(cSite, 10))["request"];
            Assert.Equal(10, (int)firstPage["RowLimit"]);
            Assert.Null(firstPage["StartRow"]);
            Assert.Equal("{searchterms} title<>x", (string)firstPage["QueryTemplate"]);

            // With no keywords and no predicate, both texts are present but empty rather than left
            // out.
            JObject noTitle = (JObject)JObject.Parse(new Query().ToRESTPostQueryText(cSite))["request"];
            Assert.Equal(string.Empty, (string)noTitle["Querytext"]);
            Assert.Equal(string.Empty, (string)noTitle["QueryTemplate"]);
        }

        [Fact]
        public void QueryTextUsesTheFirstTitlePredicateForEachComparison()
        {
            // The GET form wraps each value in single quotes, joins them with &, and double-quotes
            // the title value.
            Assert.Equal("querytext='red car'&querytemplate='{searchterms} title:\"x*\"'",
                titleQuery(Predicate.Comparisons.BeginsWith, "x").ToRESTQueryText());
            Assert.Equal("querytext='red car'&querytemplate='{searchterms} title:\"*x*\"'",
                titleQuery(Predicate.Comparisons.Like, "x").ToRESTQueryText());
            Assert.Equal("querytext='red car'&querytemplate='{searchterms} title<>\"x\"'",
                titleQuery(Predicate.Comparisons.NotEquals, "x").ToRESTQueryText());

            // Two Title predicates joined by Or: only the first ("x") appears, and with no
            // keywords the querytext part is left out entirely.
            Query two = new Query();
            two.AddPredicate(Query.Conjunctions.Begin, new Predicate("Title", "Text", Predicate.Comparisons.Equals, "x", false));
            two.AddPredicate(Query.Conjunctions.Or, new Predicate("Title", "Text", Predicate.Comparisons.Equals, "y", false));
            Assert.Equal("querytemplate='{searchterms} title=\"x\"'", two.ToRESTQueryText());

            // Single quotes inside the quoted texts are doubled.
            var quoted = new Query();
            quoted.AddKeywords("it's");
            quoted.AddPredicate(Query.Conjunctions.Begin, new Predicate("Title", "Text", Predicate.Comparisons.BeginsWith, "O'Brien", false));
            Assert.Equal("querytext='it''s'&querytemplate='{searchterms} title:\"O''Brien*\"'", quoted.ToRESTQueryText());
        }

        [Fact]
        public void SqlSearchStringJoinsSiteConditionsFilenameAndKeywords()
        {
            // RowLimit 30 should come out as the packet's Count element.
            var query = new Query { SearchSiteOnly = true, RowLimit = 30 };
            query.AddKeywords("it's");
            query.AddPredicate(Query.Conjunctions.Begin, new Predicate("Title", "Text", Predicate.Comparisons.Equals, "O'Brien", false));
            // A Number predicate is rendered with its value unquoted (Cost > 2), unlike the text
            // Title.
            query.AddPredicate(Query.Conjunctions.And, new Predicate("Cost", "Number", Predicate.Comparisons.GreaterThan, "2", false));

            XmlElement text = queryText(query.ToSQLSearchString(cSite));
            // The result is discarded; the second build only exercises the repeat that the
            // condition count below checks.
            query.ToSQLSearchString(cSite);

            Assert.Equal("MSSQLFT", text.GetAttribute("type"));
            // Expected order: Site clause, the conditions, an OR'd Filename test reusing the Title
            // value, FREETEXT over the keywords, then ranking.
            Assert.Equal("SELECT Size, Rank, Path, ContentType, Title, Description, Write FROM portal..scope() WHERE" +
                " Site='http://127.0.0.1:8800/sites/o''demo' AND Title = 'O''Brien' AND Cost > 2 OR Filename = 'O''Brien'" +
                " AND FREETEXT(DEFAULTPROPERTIES, 'it''s') ORDER BY \"RANK\" DESC --", text.InnerText);
            // The Filename condition is added once, however often the text is built.
            Assert.Equal(3, query.Conditions.Count);
            Assert.Equal("30", text.OwnerDocument.GetElementsByTagName("Count")[0].InnerText);
        }

        [Fact]
        public void SqlSearchStringWithoutConditionsAndInTheOlderForm()
        {
            // IsSP2010 selects a shorter column list from Scope(), and with no conditions or site
            // limit only the FREETEXT clause follows WHERE.
            var query = new Query { IsSP2010 = true };
            query.AddKeywords("plan");

            Assert.Equal("SELECT Size, Rank, Path, Title, Description from Scope() WHERE FREETEXT(DEFAULTPROPERTIES, 'plan')",
                queryText(query.ToSQLSearchString(cSite)).InnerText);
        }

        [Fact]
        public void KeywordSearchStringAddsContentTypesAndRange()
        {
            var query = new Query { RowLimit = 5, Language = "fr-FR" };
            query.AddKeywords("budget");
            // Task is added twice and AllTasks once; the expected text has one ContentType:"Task"
            // and one ContentType:"", so the duplicate adds nothing.
            query.AddContentTypeFilter(Query.ContentTypes.Task);
            query.AddContentTypeFilter(Query.ContentTypes.Task);
            query.AddContentTypeFilter(Query.ContentTypes.AllTasks);

            string packet = query.ToKeywordSearchString();
            XmlElement text = queryText(packet);

            Assert.Equal("STRING", text.GetAttribute("type"));
            Assert.Equal("fr-FR", text.GetAttribute("language"));
            Assert.Equal("budget ContentType:\"Task\" ContentType:\"\"", text.InnerText);
            XmlDocument doc = text.OwnerDocument;
            // StartAt is 1 when no start row is set, and Count carries RowLimit.
            Assert.Equal("1", doc.GetElementsByTagName("StartAt")[0].InnerText);
            Assert.Equal("5", doc.GetElementsByTagName("Count")[0].InnerText);
            Assert.Equal(7, doc.GetElementsByTagName("Property").Count);
        }
    }
}

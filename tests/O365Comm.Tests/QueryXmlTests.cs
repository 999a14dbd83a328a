/*
 * Round-trips Query and MergedSchemaSerializer through their XML forms and checks that loading
 * passes over input it cannot read. Queries are built in code, saved with ToXml, loaded through
 * the Query(XmlElement) constructor, and compared by XML and by the CAML they produce. The schema
 * tests use the fixture's Issues list, and a final test checks which connector XML
 * Factory.CreateConnector turns into an Item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using O365Comm.Columns;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class QueryXmlTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public QueryXmlTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>
        /// Returns the root element, which is what the Query constructor takes.
        /// </summary>
        private static XmlElement load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void SavedQueryLoadsBackWithTheSameXmlAndCaml()
        {
            // Each setting is given a non-default value, so the round trip shows that each one is
            // kept.
            var query = new Query { SearchSiteOnly = true, RowLimit = 25, Language = "de-DE" };
            query.AddKeywords("budget");
            query.AddContentTypeFilter(Query.ContentTypes.AllIssues);
            // The value contains <, & and a quote, to check that escaping in the saved XML
            // survives loading.
            query.AddPredicate(Query.Conjunctions.Begin, new Predicate("Title", "Text", Predicate.Comparisons.BeginsWith, "a<b & \"c\"", false));
            // The final true reads the user column by lookup ID, which shows up as LookupId="TRUE"
            // in the CAML below.
            query.AddPredicate(Query.Conjunctions.And, new Predicate("AssignedTo", "User", Predicate.Comparisons.Equals, "jane", true));
            query.AddPredicate(Query.Conjunctions.Or, new Predicate("Cost", "Number", Predicate.Comparisons.GreaterThanOrEqual, "12.5", false));
            query.AddPredicate(Query.Conjunctions.NestedOr, new Predicate("DueDate", "DateTime", Predicate.Comparisons.Equals, "2026-03-05", false));

            string xml = query.ToXml();
            var loaded = new Query(load(xml));

            Assert.Equal(xml, loaded.ToXml());
            // Both forms of the inner CAML must match, not only the saved XML.
            Assert.Equal(query.ToInnerCaml(true), loaded.ToInnerCaml(true));
            Assert.Equal(query.ToInnerCaml(false), loaded.ToInnerCaml(false));
            Assert.Contains("LookupId=\"TRUE\"", loaded.ToInnerCaml(false));
            Assert.True(loaded.SearchSiteOnly);
            Assert.Equal(25, loaded.RowLimit);
            Assert.Equal("de-DE", loaded.Language);
            Assert.Equal("budget", loaded.Keywords);
            // A group filter is saved as its member types.
            Assert.Equal(new[] { Query.ContentTypes.Issue, Query.ContentTypes.ProjectIssue }, loaded.ContentTypeFilters.ToArray());
            Assert.Equal(new[] { Query.Conjunctions.Begin, Query.Conjunctions.And, Query.Conjunctions.Or, Query.Conjunctions.NestedOr },
                loaded.Conditions.Select(c => c.Conjunction).ToArray());
            Assert.Equal("a<b & \"c\"", loaded.Predicates[0].Value);

            // Every content type with a name reads back from it.
            foreach (Query.ContentTypes type in Enum.GetValues(typeof(Query.ContentTypes)))
            {
                string name = Query.GetContentTypeString(type);
                Assert.Equal(name.Length == 0 ? Query.ContentTypes.Unknown : type, Query.GetContentType(name));
            }
        }

        [Fact]
        public void LoadingSkipsWhatItCannotRead()
        {
            // Neither attribute parses, so SearchSiteOnly falls back to false and RowLimit to 100.
            var loaded = new Query(load(
                "<Query SearchSiteOnly=\"maybe\" RowLimit=\"lots\">" +
                "<ContentTypeFilters><ContentTypeFilter>Bogus</ContentTypeFilter><ContentTypeFilter>Unknown</ContentTypeFilter>" +
                "<ContentTypeFilter>Task</ContentTypeFilter></ContentTypeFilters>" +
                "<Conditions>" +
                "<Condition Conjunction=\"Begin\"><!-- saved by hand --><Predicate Name=\"Title\" Comparison=\"beginswith\" Value=\"x\" /></Condition>" +
                "<Condition Conjunction=\"And\"><Predicate Name=\"Cost\" Type=\"Number\" Comparison=\"99\" Value=\"1\" /></Condition>" +
                "</Conditions></Query>"));

            Assert.False(loaded.SearchSiteOnly);
            Assert.Equal(100, loaded.RowLimit);
            Assert.Equal(string.Empty, loaded.Keywords);
            // Of the three filters, "Bogus" is not a type and "Unknown" is dropped, so only Task
            // is kept.
            Assert.Equal(new[] { Query.ContentTypes.Task }, loaded.ContentTypeFilters.ToArray());

            // The comment before the predicate is passed over; a missing Type is Text; the
            // comparison is read without regard to case, and an undefined one is Unknown.
            Predicate title = loaded.Predicates[0];
            Assert.Equal("Title", title.Name);
            Assert.Equal("Text", title.Type);
            Assert.Equal(Predicate.Comparisons.BeginsWith, title.Comparison);
            Assert.Equal(Predicate.Comparisons.Unknown, loaded.Predicates[1].Comparison);
            // A predicate with the Unknown comparison produces no CAML at all.
            Assert.Equal(string.Empty, loaded.Predicates[1].ToCaml(false));
        }

        [Fact]
        public void SchemaOfAListLoadsBackWithTheSameColumns()
        {
            List list = mFixture.OpenList("Issues");
            // The schema is copied into a plain Dictionary, the type MergedSchemaSerializer is
            // built from.
            var schema = list.Schema.ToDictionary(p => p.Key, p => p.Value);

            string xml = new MergedSchemaSerializer(schema).ToXml();
            var loaded = new MergedSchemaSerializer(new Dictionary<string, BaseColumn>());
            loaded.FromXml(xml);

            Assert.Contains("AssignedTo", loaded.MergedSchema.Keys);
            // The same keys come back, and each column is rebuilt as the same BaseColumn subclass.
            Assert.Equal(schema.Keys.OrderBy(k => k), loaded.MergedSchema.Keys.OrderBy(k => k));
            foreach (var column in schema)
            {
                Assert.Equal(column.Value.GetType(), loaded.MergedSchema[column.Key].GetType());
            }
            Assert.Equal(xml, loaded.ToXml());
        }

        [Fact]
        public void LoadingASchemaReplacesItAndTheLastFieldOfANameWins()
        {
            // Field template in the REST data-services namespace. {0} becomes the column's
            // TypeAsString.
            const string field = "<Field xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\">" +
                "<d:InternalName>Due</d:InternalName><d:TypeAsString>{0}</d:TypeAsString></Field>";
            var serializer = new MergedSchemaSerializer(new Dictionary<string, BaseColumn> { { "Old", new SingleText("Old") } });

            // The second Due field sits outside Fields, directly under MergedSchema, yet it is
            // read too and replaces the first. The old "Old" column does not survive the load.
            serializer.FromXml("<MergedSchema><Fields>" + string.Format(field, "Text") + "</Fields>" +
                string.Format(field, "DateTime") + "</MergedSchema>");

            Assert.Equal(new[] { "Due" }, serializer.MergedSchema.Keys);
            Assert.IsType<DateAndTime>(serializer.MergedSchema["Due"]);
        }

        [Fact]
        public void ConnectorXmlGivesAnItemOnlyUnderBaseConnector()
        {
            List list = mFixture.OpenList("Issues");

            // An Item is made only when ItemConnector is a child of a BaseConnector root. Its
            // Container is the list passed in.
            BaseConnector item = Connectors.Factory.CreateConnector(mFixture.Reporter, list,
                "<BaseConnector><ItemConnector /></BaseConnector>");
            Assert.IsType<Item>(item);
            Assert.Same(list, item.Container);

            // A different root, a root with no child, or a different child each give null.
            Assert.Null(Connectors.Factory.CreateConnector(mFixture.Reporter, list, "<Connector><ItemConnector /></Connector>"));
            Assert.Null(Connectors.Factory.CreateConnector(mFixture.Reporter, list, "<BaseConnector />"));
            Assert.Null(Connectors.Factory.CreateConnector(mFixture.Reporter, list, "<BaseConnector><QueryConnector /></BaseConnector>"));
        }
    }
}

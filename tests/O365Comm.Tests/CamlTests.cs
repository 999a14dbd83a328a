/*
 * Checks how Query and Predicate build CAML. The tests cover how conjunctions nest, how NestedOr
 * groups, what IncludeNullValue inserts, where OrderBy goes and how a whole-day DateTime Equals
 * becomes a range. They also cover the element written for each comparison, XML escaping, lookup
 * ids for person and lookup columns, and the round trip through ToXml and the XmlElement
 * constructors. CamlTests needs no server. CamlServerTests uses SiteFixture to build predicates
 * from the "Issues" list's schema and to run a query against that list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using O365Comm.Columns;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class CamlTests
    {
        /// <summary>
        /// Expected CAML for the three shared predicates below. The Blocking predicate's value
        /// "true" is written as Boolean 1.
        /// </summary>
        private const string cActive = "<Eq><FieldRef Name=\"IssueStatus\" /><Value Type=\"Text\">Active</Value></Eq>";
        private const string cBlocking = "<Eq><FieldRef Name=\"Blocking\" /><Value Type=\"Boolean\">1</Value></Eq>";
        private const string cNormal = "<Eq><FieldRef Name=\"Priority\" /><Value Type=\"Text\">(2) Normal</Value></Eq>";

        /// <summary>
        /// These expression-bodied properties build a new Predicate on every access, so no two
        /// tests share an instance.
        /// </summary>
        private static Predicate Active => new Predicate("IssueStatus", "Text", Predicate.Comparisons.Equals, "Active", false);
        private static Predicate Blocking => new Predicate("Blocking", "Boolean", Predicate.Comparisons.Equals, "true", false);
        private static Predicate Normal => new Predicate("Priority", "Text", Predicate.Comparisons.Equals, "(2) Normal", false);

        [Fact]
        public void PlainConjunctionsNestToTheLeft()
        {
            // Each plain And or Or wraps everything before it, giving ((Active And Blocking) Or
            // Normal).
            var query = new Query();
            query.AddPredicate(Query.Conjunctions.And, Active); // the first one becomes Begin
            query.AddPredicate(Query.Conjunctions.And, Blocking);
            query.AddPredicate(Query.Conjunctions.Or, Normal);

            Assert.Equal(Query.Conjunctions.Begin, query.Conditions[0].Conjunction);
            Assert.Equal("<Where><Or><And>" + cActive + cBlocking + "</And>" + cNormal + "</Or></Where>",
                query.ToInnerCaml(false));
        }

        [Fact]
        public void NestedOrGroupsWithThePreviousCondition()
        {
            var query = new Query();
            query.AddPredicate(Query.Conjunctions.Begin, Active);
            query.AddPredicate(Query.Conjunctions.And, Blocking);
            // NestedOr pairs only with the condition just before it, giving Active And (Blocking
            // Or Normal).
            query.AddPredicate(Query.Conjunctions.NestedOr, Normal);

            Assert.Equal("<Where><And>" + cActive + "<Or>" + cBlocking + cNormal + "</Or></And></Where>",
                query.ToInnerCaml(false));
        }

        [Fact]
        public void IncludeNullValueAddsANullCheckBesideItsColumn()
        {
            // The list constructor joins the predicates with And. IncludeNullValue("Effort")
            // inserts an IsNull check on Effort right after Effort's condition, as a NestedOr, so
            // only Effort < 3 Or IsNull are grouped together. The inserted check is Conditions[2],
            // and the count goes from 3 to 4.
            var query = new Query(new List<Predicate>
            {
                new Predicate("Title", "Text", Predicate.Comparisons.BeginsWith, "P", false),
                new Predicate("Effort", "Number", Predicate.Comparisons.LessThan, "3", false),
                Active
            });
            query.IncludeNullValue("Effort");

            Assert.Equal(Query.Conjunctions.NestedOr, query.Conditions[2].Conjunction);
            Assert.Equal("<Where><And><And>"
                + "<BeginsWith><FieldRef Name=\"Title\" /><Value Type=\"Text\">P</Value></BeginsWith>"
                + "<Or><Lt><FieldRef Name=\"Effort\" /><Value Type=\"Number\">3</Value></Lt>"
                + "<IsNull><FieldRef Name=\"Effort\" /></IsNull></Or>"
                + "</And>" + cActive + "</And></Where>", query.ToInnerCaml(false));

            // A column without a condition gets no null check.
            query.IncludeNullValue("Priority");
            // The count stays at the 4 reached above: three predicates plus the one null check.
            Assert.Equal(4, query.Conditions.Count);
        }

        [Fact]
        public void OrderByIsWrittenBeforeWhere()
        {
            // The columns keep their list order in OrderBy, and OrderBy comes before Where.
            var orderBys = new List<BaseColumn> { new BaseColumn("DueDate", "DateTime"), new BaseColumn("ID", "Counter") };
            var query = new Query(new List<Predicate> { Active }, orderBys);

            Assert.Equal("<OrderBy><FieldRef Name=\"DueDate\" /><FieldRef Name=\"ID\" /></OrderBy>", query.OrderByToCaml());
            Assert.Equal("<OrderBy><FieldRef Name=\"DueDate\" /><FieldRef Name=\"ID\" /></OrderBy><Where>" + cActive + "</Where>",
                query.ToInnerCaml(false));
            // An empty query writes nothing at all, not even an empty Where element, whatever the
            // flag.
            Assert.Equal(string.Empty, new Query().ToInnerCaml(true));
        }

        [Fact]
        public void DateEqualsBecomesADayRangeOnlyWhenAsked()
        {
            var query = new Query();
            query.AddPredicate(Query.Conjunctions.Begin, Active);
            query.AddPredicate(Query.Conjunctions.Or,
                new Predicate("DueDate", "DateTime", Predicate.Comparisons.Equals, "2026-12-15T00:00:00Z", false));

            // With true, an Equals on a midnight date becomes a day range. For example,
            // 2026-12-15T00:00:00Z becomes Geq 2026-12-15 and Lt 2026-12-16T00:00:00Z. The Geq
            // takes the Equals' place in the Or with Active, while the Lt is joined with And
            // around the whole condition, giving (Active Or Geq) And Lt.
            string range = query.ToInnerCaml(true);
            Assert.Equal("<Where><And><Or>" + cActive
                + "<Geq><FieldRef Name=\"DueDate\" /><Value Type=\"DateTime\" IncludeTimeValue=\"TRUE\">2026-12-15T00:00:00Z</Value></Geq></Or>"
                + "<Lt><FieldRef Name=\"DueDate\" /><Value Type=\"DateTime\" IncludeTimeValue=\"TRUE\">2026-12-16T00:00:00Z</Value></Lt>"
                + "</And></Where>", range);

            // With false, the predicate stays a single Eq, still with IncludeTimeValue.
            string single = query.ToInnerCaml(false);
            Assert.Contains("<Eq><FieldRef Name=\"DueDate\" /><Value Type=\"DateTime\" IncludeTimeValue=\"TRUE\">", single);
            Assert.DoesNotContain("<Geq>", single);

            // a value with a time of day is no day: it stays an Equals
            var atNoon = new Predicate("DueDate", "DateTime", Predicate.Comparisons.Equals, "2026-12-15T12:00:00Z", false);
            // ProcessDatePredicate returns the very same instance, alone, when the value is not at
            // midnight.
            Assert.Same(atNoon, atNoon.ProcessDatePredicate(true).Single());
        }

        [Fact]
        public void PredicateWritesTheCamlOfEachComparison()
        {
            // Maps each comparison to the CAML element it writes; Like writes Contains. Every
            // element must carry the value XML-escaped, with "<" as &lt; and "&" as &amp;.
            var elements = new Dictionary<Predicate.Comparisons, string>
            {
                { Predicate.Comparisons.Equals, "Eq" }, { Predicate.Comparisons.NotEquals, "Neq" },
                { Predicate.Comparisons.GreaterThan, "Gt" }, { Predicate.Comparisons.GreaterThanOrEqual, "Geq" },
                { Predicate.Comparisons.LessThan, "Lt" }, { Predicate.Comparisons.LessThanOrEqual, "Leq" },
                { Predicate.Comparisons.BeginsWith, "BeginsWith" }, { Predicate.Comparisons.Like, "Contains" }
            };
            foreach (var pair in elements)
            {
                Assert.Equal("<" + pair.Value + "><FieldRef Name=\"Title\" /><Value Type=\"Text\">a&lt;b &amp; c</Value></" + pair.Value + ">",
                    new Predicate("Title", "Text", pair.Key, "a<b & c", false).ToCaml(true));
            }

            // IsNull and IsNotNull write no Value element, and Unknown writes an empty string.
            Assert.Equal("<IsNull><FieldRef Name=\"AssignedTo\" /></IsNull>",
                new Predicate("AssignedTo", "User", Predicate.Comparisons.IsNull, "", true).ToCaml(true));
            Assert.Equal("<IsNotNull><FieldRef Name=\"Title\" /></IsNotNull>",
                new Predicate("Title", "Text", Predicate.Comparisons.IsNotNull, "", false).ToCaml(true));
            Assert.Equal(string.Empty, new Predicate("Title", "Text", Predicate.Comparisons.Unknown, "x", false).ToCaml(true));
        }

        [Fact]
        public void PersonAndLookupValuesUseLookupIdsWhenTheyAreIds()
        {
            // a whole number is taken as an id even without lookupId
            Assert.Equal("<Eq><FieldRef Name=\"AssignedTo\" LookupId=\"TRUE\" /><Value Type=\"Integer\">8</Value></Eq>",
                new Predicate("AssignedTo", "User", Predicate.Comparisons.Equals, "8", false).ToCaml(true));
            // A value that is not a whole number stays a plain User value, with no LookupId.
            Assert.Equal("<Eq><FieldRef Name=\"AssignedTo\" /><Value Type=\"User\">Bob Baker</Value></Eq>",
                new Predicate("AssignedTo", "User", Predicate.Comparisons.Equals, "Bob Baker", false).ToCaml(true));
            // LookupMulti columns use the lookup id in the same way.
            Assert.Equal("<Eq><FieldRef Name=\"RelatedIssues\" LookupId=\"TRUE\" /><Value Type=\"Integer\">4</Value></Eq>",
                new Predicate("RelatedIssues", "LookupMulti", Predicate.Comparisons.Equals, "4", false).ToCaml(true));
            // a number in a text column is no id
            Assert.Equal("<Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">8</Value></Eq>",
                new Predicate("Title", "Text", Predicate.Comparisons.Equals, "8", true).ToCaml(true));
        }

        [Fact]
        public void PredicateXmlReadsBackAsTheSamePredicate()
        {
            // The quotes, apostrophe, angle brackets and ampersand check that ToXml escapes the
            // value so LoadXml can read it back. The final true must also survive the round trip,
            // which the LookupId assertion below shows.
            var original = new Predicate("AssignedTo", "User", Predicate.Comparisons.NotEquals, "O'Neil \"Bob\" <b&b>", true);

            var document = new XmlDocument();
            document.LoadXml(original.ToXml());
            var copy = new Predicate(document.DocumentElement);

            Assert.Equal(original.Name, copy.Name);
            Assert.Equal(original.Type, copy.Type);
            Assert.Equal(original.Comparison, copy.Comparison);
            Assert.Equal(original.Value, copy.Value);
            Assert.Equal(original.ToCaml(true), copy.ToCaml(true));
            Assert.Contains("LookupId=\"TRUE\"", copy.ToCaml(true));

            // a Condition takes its first child, which may be whitespace before the Predicate
            var conditionDocument = new XmlDocument { PreserveWhitespace = true };
            conditionDocument.LoadXml("<Condition Conjunction=\"NestedOr\">\n  " + original.ToXml() + "\n</Condition>");
            var condition = new Condition(conditionDocument.DocumentElement);
            Assert.Equal(Query.Conjunctions.NestedOr, condition.Conjunction);
            Assert.Equal(original.ToCaml(true), condition.Predicate.ToCaml(true));

            // An unrecognised Comparison attribute reads back as Unknown instead of throwing.
            document.LoadXml("<Predicate Name=\"Title\" Type=\"Text\" Comparison=\"Sideways\" Value=\"x\" />");
            Assert.Equal(Predicate.Comparisons.Unknown, new Predicate(document.DocumentElement).Comparison);
        }
    }

    public class CamlServerTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public CamlServerTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>
        /// Returns the item IDs in the order the server returns them, and Assert.Equal on arrays
        /// compares that order.
        /// </summary>
        private async Task<string[]> idsAsync(Query query)
        {
            List list = mFixture.OpenList("Issues");
            List<Item> items = await list.ReadItemsAsync(CancellationToken.None, new RequestParams { Query = query });
            return items.Select(i => i.ID).ToArray();
        }

        [Fact]
        public async Task PredicatesOnSchemaColumnsTakeTheColumnsType()
        {
            // These constructors take the name and type from the schema column. The five
            // conditions are joined with And, so only item 1 meets all of them, and the Type
            // checks below show the schema's types were used.
            List list = mFixture.OpenList("Issues");
            var query = new Query(new List<Predicate>
            {
                new Predicate(list.Schema["AssignedTo"], Predicate.Comparisons.Equals, "8"),
                new Predicate(list.Schema["DueDate"], Predicate.Comparisons.Equals, "2026-12-15T00:00:00Z"),
                new Predicate(list.Schema["Blocking"], Predicate.Comparisons.Equals, "Yes"),
                new Predicate(list.Schema["Cost"], Predicate.Comparisons.GreaterThanOrEqual, "100"),
                new Predicate(list.Schema["RelatedIssues"], Predicate.Comparisons.Equals, "4")
            });

            Assert.Equal(new[] { "1" }, await idsAsync(query));
            Assert.Equal("User", query.Predicates[0].Type);
            Assert.Equal("Number", query.Predicates[3].Type);
        }
    }
}

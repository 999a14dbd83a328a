/*
 * Checks how columns are built from list field metadata and how they turn values into display
 * text, server text and sort keys. Fields come either from lists opened through the shared
 * SiteFixture or from hand-built Atom entries, which Entry wraps and Field passes to
 * Columns.Factory.CreateColumn. Every server conversion goes through ServerValue, which uses the
 * object overload of GetServerValue. WithCulture switches the thread culture to show that number
 * output does not depend on it. Tests that need person lookups pass the fixture's site on, so
 * values can be matched against its members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using O365Comm.Columns;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    /// <summary>
    /// xUnit builds one SiteFixture for the whole class and hands that same instance to every
    /// test's constructor, so all tests read the same lists and site.
    /// </summary>
    public class ColumnTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Declares the default Atom namespace and the d and m prefixes. Without them, LoadXml
        /// would reject the d: and m: elements that Entry and its callers write.
        /// </summary>
        private const string cNamespaces =
            "xmlns=\"http://www.w3.org/2005/Atom\" " +
            "xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" " +
            "xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\"";

        private readonly SiteFixture mFixture;

        public ColumnTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>An Atom entry whose m:properties hold the given d: properties.</summary>
        private static XmlNode Entry(string properties)
        {
            var document = new XmlDocument();
            // The properties text is pasted in verbatim, so it must be well-formed XML that uses
            // only the d and m prefixes. Markup inside a value must already be escaped, as the
            // SchemaXml value in ComputedFieldsKnowTheirResultType is.
            document.LoadXml("<entry " + cNamespaces + "><content type=\"application/xml\"><m:properties>" +
                             properties + "</m:properties></content></entry>");
            // Returns the entry element rather than the document, because that is the node both
            // Columns.Factory.CreateColumn and Connectors.Factory.CreateItem take here.
            return document.DocumentElement;
        }

        private static BaseColumn Field(string name, string type, string more = "")
        {
            // InternalName and EntityPropertyName both get the same name. The casts in the callers
            // show that TypeAsString picks the column class. The more argument appends extra d:
            // properties, such as the limits in NumberFieldsKeepTheirLimits.
            return Columns.Factory.CreateColumn(Entry("<d:InternalName>" + name + "</d:InternalName><d:EntityPropertyName>" +
                                                      name + "</d:EntityPropertyName><d:TypeAsString>" + type +
                                                      "</d:TypeAsString>" + more));
        }

        /// <summary>The server value as Item.addJsonColumn asks for it (the object overload).</summary>
        private static string ServerValue(BaseColumn column, object value, Site site)
        {
            // Strings, numbers, DateTime, arrays, Member and Uri values all go through this one
            // overload. Site may be null where the column does not use it, as in the hyperlink
            // test.
            return column.GetServerValue(value, site);
        }

        private static void WithCulture(string name, Action action)
        {
            // The culture is saved before the switch and restored in finally. A failing assertion
            // inside action therefore cannot leave another culture set on this thread.
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE uses a comma as its decimal separator, so any conversion that relied on
                // the current culture would write 3,14 instead of 3.14.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        // Each field the server returns becomes its column type.
        [Fact]
        public void ListFieldsBecomeTheirColumnTypes()
        {
            var schema = mFixture.OpenList("Issues").Schema;

            Assert.IsType<SingleText>(schema["Title"]);
            Assert.IsType<MultipleText>(schema["Comment"]);
            Assert.IsType<Choice>(schema["Priority"]);
            Assert.IsType<Choice>(schema["Tags"]);
            Assert.IsType<Number>(schema["Effort"]);
            Assert.IsType<Number>(schema["ID"]);
            Assert.IsType<Currency>(schema["Cost"]);
            Assert.IsType<YesNo>(schema["Blocking"]);
            Assert.IsType<DateAndTime>(schema["DueDate"]);
            Assert.IsType<Lookup>(schema["RelatedIssues"]);
            Assert.IsType<PersonOrGroup>(schema["AssignedTo"]);
            Assert.IsType<Computed>(schema["ContentType"]);
            Assert.IsType<Attachments>(schema["Attachments"]);
            Assert.IsType<Columns.Guid>(schema["GUID"]);
            // IsText holds for single-line text, multi-line text and choice columns, including the
            // multi-value Tags choice; a number column is not text.
            Assert.True(schema["Title"].IsText && schema["Comment"].IsText && schema["Tags"].IsText);
            Assert.False(schema["Effort"].IsText);
            Assert.Equal("Title", schema["Title"].EntityName);

            // The hyperlink and integer fields live in other lists, so those lists are opened as
            // well.
            Assert.IsType<HyperlinkOrPicture>(mFixture.OpenList("Links").Schema["URL"]);
            Assert.IsType<Integer>(mFixture.OpenList("Pictures").Schema["ImageWidth"]);
        }

        // A choice field's choices, display option and fill-in setting.
        [Fact]
        public void ChoiceFieldsKeepChoicesDisplayOptionAndFillIn()
        {
            var schema = mFixture.OpenList("Issues").Schema;
            var priority = (Choice)schema["Priority"];
            var tags = (Choice)schema["Tags"];
            var category = (Choice)schema["Category"];
            var status = (Choice)schema["IssueStatus"];

            // The choices are compared in order, so the column keeps the order in which the field
            // lists them.
            Assert.Equal(new[] { "(1) High", "(2) Normal", "(3) Low" }, priority.Choices);
            Assert.Equal(Choice.DisplayOptions.RadioButtons, priority.DisplayOption);
            Assert.False(priority.AllowMultiValue);
            Assert.False(priority.AllowFillIn);
            Assert.Equal(Choice.DisplayOptions.Checkboxes, tags.DisplayOption);
            Assert.True(tags.AllowMultiValue);
            Assert.Equal(5, tags.Choices.Count);
            Assert.True(category.AllowFillIn);
            Assert.Equal(Choice.DisplayOptions.DropDownMenu, status.DisplayOption);

            // A choice column made by name has no choices: any value is a fill-in.
            var byName = new Choice("Tags");
            // With an empty choice list, GetFormattedValue returns the value unchanged instead of
            // rejecting it.
            Assert.Equal("Other", byName.GetFormattedValue("Other"));
            // OverrideAllowFillIn turns AllowFillIn on for a value outside the choices, and with
            // no choices every value is outside.
            byName.OverrideAllowFillIn("Other");
            Assert.True(byName.AllowFillIn);
        }

        // Minimum and maximum of number fields; SharePoint's "no limit" values are inactive.
        [Fact]
        public void NumberFieldsKeepTheirLimits()
        {
            var schema = mFixture.OpenList("Issues").Schema;
            var effort = (NumberBase)schema["Effort"];
            var cost = (NumberBase)schema["Cost"];
            var width = (Integer)mFixture.OpenList("Pictures").Schema["ImageWidth"];

            Assert.True(effort.MinValueActive);
            // The raw limits stay as server text, so they are parsed with the invariant culture: 0
            // and 100 for Effort.
            Assert.Equal(0, double.Parse(effort.MinRawValue, CultureInfo.InvariantCulture));
            Assert.True(effort.MaxValueActive);
            Assert.Equal(100, double.Parse(effort.MaxRawValue, CultureInfo.InvariantCulture));
            Assert.True(cost.MinValueActive);
            // Cost keeps a raw maximum that is not active, so the no-limit value is recognised
            // while its text is still kept.
            Assert.False(cost.MaxValueActive);
            Assert.NotNull(cost.MaxRawValue);
            // ImageWidth has no active limits, so MinimumValue and MaximumValue fall back to the
            // full int range.
            Assert.False(width.MinValueActive);
            Assert.False(width.MaxValueActive);
            Assert.Equal(int.MinValue, width.MinimumValue);
            Assert.Equal(int.MaxValue, width.MaximumValue);

            // The limits arrive as Edm.Double text and become int values for an Integer column: 1
            // and 12 here.
            var limited = (Integer)Field("Seats", "Integer",
                "<d:MinimumValue m:type=\"Edm.Double\">1</d:MinimumValue><d:MaximumValue m:type=\"Edm.Double\">12</d:MaximumValue>");
            Assert.Equal(1, limited.MinimumValue);
            Assert.Equal(12, limited.MaximumValue);
        }

        // The result type of a computed or calculated field (ResultType, else OutputType)
        // and the format from its SchemaXml.
        [Fact]
        public void ComputedFieldsKnowTheirResultType()
        {
            var contentType = (Computed)mFixture.OpenList("Issues").Schema["ContentType"];
            // ContentType is computed but has no result type, so ResultType is an empty string,
            // not null.
            Assert.Equal(string.Empty, contentType.ResultType);

            // With no ResultType element, the type comes from OutputType; the test expects 10 to
            // give Currency. Format and Percentage are read as attribute text from the escaped
            // SchemaXml Field element.
            var total = (Computed)Field("Total", "Calculated",
                "<d:OutputType m:type=\"Edm.Int32\">10</d:OutputType>" +
                "<d:SchemaXml>&lt;Field Type=\"Calculated\" Format=\"DateOnly\" Percentage=\"TRUE\" /&gt;</d:SchemaXml>");
            Assert.Equal("Currency", total.ResultType);
            Assert.Equal("DateOnly", total.Format);
            Assert.Equal("TRUE", total.Percentage);

            // When a ResultType element is present, its text is what ResultType returns.
            var due = (Computed)Field("Due", "Calculated",
                "<d:ResultType>DateTime</d:ResultType><d:OutputType m:type=\"Edm.Int32\">9</d:OutputType>");
            Assert.Equal("DateTime", due.ResultType);
        }

        // Choice values in SharePoint's form (first token for a single choice, results for
        // a multi choice).
        [Fact]
        public void ChoiceServerValues()
        {
            var site = mFixture.OpenSite();
            var schema = mFixture.OpenList("Issues").Schema;

            // A single choice keeps only the first semicolon-separated token, so "(1) High; (2)
            // Normal" gives "(1) High". Empty text gives null.
            Assert.Equal("(1) High", ServerValue(schema["Priority"], "(1) High; (2) Normal", site));
            Assert.Null(ServerValue(schema["Priority"], string.Empty, site));
            // A multi choice becomes a results array. A trailing semicolon adds no empty entry,
            // and empty text gives an empty array rather than null.
            Assert.Equal("{ 'results': ['Hardware','Docs'] }", ServerValue(schema["Tags"], "Hardware; Docs;", site));
            Assert.Equal("{ 'results': [] }", ServerValue(schema["Tags"], string.Empty, site));
            // The result is parsed rather than compared as text, to prove that an apostrophe and a
            // backslash still give valid JSON and come back unchanged.
            Assert.Equal(new[] { "Bob's", "C:\\Docs" },
                JObject.Parse(ServerValue(schema["Tags"], "Bob's; C:\\Docs", site))["results"].Select(t => (string)t));
        }

        // Numbers (currency, number, yes/no) as invariant text, whatever the current culture.
        [Fact]
        public void NumberAndYesNoServerValues()
        {
            var site = mFixture.OpenSite();
            var schema = mFixture.OpenList("Issues").Schema;

            WithCulture("de-DE", () =>
            {
                // Cost rounds to two decimals, so 3.14159 gives 3.14. The text 3.50 is parsed and
                // rewritten as 3.5.
                Assert.Equal("3.14", ServerValue(schema["Cost"], 3.14159, site));
                Assert.Equal("3.5", ServerValue(schema["Cost"], "3.50", site));
                Assert.Equal("2.5", ServerValue(schema["Effort"], 2.5, site));
                // Text is trimmed and parsed invariantly, so " 1234.50 " gives 1234.5. Empty text
                // gives null, and unparsable text is passed through as given.
                Assert.Equal("1234.5", ServerValue(schema["Effort"], " 1234.50 ", site));
                Assert.Null(ServerValue(schema["Effort"], string.Empty, site));
                Assert.Equal("many", ServerValue(schema["Effort"], "many", site));
            });

            // The yes/no checks run outside WithCulture, under the thread's own culture.
            var blocking = schema["Blocking"];
            // A bool, Yes or 0 becomes lowercase true or false. Whitespace gives null, and any
            // other text is passed through.
            Assert.Equal("true", ServerValue(blocking, true, site));
            Assert.Equal("true", ServerValue(blocking, "Yes", site));
            Assert.Equal("false", ServerValue(blocking, "0", site));
            Assert.Null(ServerValue(blocking, " ", site));
            Assert.Equal("maybe", ServerValue(blocking, "maybe", site));
        }

        // Dates in UTC ISO form, date only fields (by
        // DisplayFormat) at midnight, from DateTime and text.
        [Fact]
        public void DateServerValues()
        {
            var site = mFixture.OpenSite();
            var schema = mFixture.OpenList("Issues").Schema;
            var created = schema["Created"];
            var due = schema["DueDate"];

            // A UTC DateTime and the same instant written as text both come out in ISO form with a
            // trailing Z.
            Assert.Equal("2026-12-01T10:00:00Z", ServerValue(created, new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), site));
            Assert.Equal("2026-12-01T10:00:00Z", ServerValue(created, "2026-12-01T10:00:00Z", site));
            // DueDate is date only by its DisplayFormat, so the time of day is dropped and
            // midnight is written without Z: 13:30 becomes 00:00:00.
            Assert.Equal("2026-12-15T00:00:00", ServerValue(due, new DateTime(2026, 12, 15, 13, 30, 0), site));
            // A DateTime given to the text column Title is still expected in UTC ISO form.
            Assert.Equal("2026-12-01T10:00:00Z", ServerValue(schema["Title"], new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), site));
            Assert.Equal("2026-12-15T00:00:00", ServerValue(due, "2026-12-15", site));
            Assert.Equal("2026-12-15T00:00:00", ServerValue(due, "2026-12-15T13:30:00", site));
            // Empty text gives null, and text that is not a date is passed through unchanged.
            Assert.Null(ServerValue(due, string.Empty, site));
            Assert.Equal("soon", ServerValue(due, "soon", site));
        }

        // Lookup values as ids ({"results":[..]} for a multi lookup) under the "Id" name.
        [Fact]
        public void LookupServerValuesAndNames()
        {
            var site = mFixture.OpenSite();
            var schema = mFixture.OpenList("Issues").Schema;
            var related = schema["RelatedIssues"];
            var parent = new Lookup("Parent");

            // A multi lookup takes an int array or id;#title text. Only the ids are kept, 1 and 3
            // here, even when a title contains a comma.
            Assert.Equal("{\"results\":[1,3]}", ServerValue(related, new[] { 1, 3 }, site));
            Assert.Equal("{\"results\":[1,3]}", ServerValue(related, "1;#Printer on floor 2 jams;#3;#Old, closed", site));
            // For the multi lookup, null gives an empty results array; for the single lookup
            // Parent, empty text gives null.
            Assert.Equal("{\"results\":[]}", ServerValue(related, null, site));
            // A single lookup writes the bare id, taken from an int or from the leading id of
            // id;#title text.
            Assert.Equal("5", ServerValue(parent, 5, site));
            Assert.Equal("5", ServerValue(parent, "5;#Title", site));
            Assert.Null(ServerValue(parent, string.Empty, site));

            // Lookup and person columns are sent under their name plus Id; other columns keep
            // their name.
            Assert.Equal("RelatedIssuesId", related.GetServerName());
            Assert.Equal("ParentId", parent.GetServerName());
            Assert.Equal("AssignedToId", schema["AssignedTo"].GetServerName());
            Assert.Equal("Title", schema["Title"].GetServerName());

            // A taxonomy field keeps its own name, and its id;# value is passed through unchanged
            // instead of being treated as a lookup.
            var region = Field("Region", "TaxonomyFieldType");
            Assert.Equal("Region", region.GetServerName());
            Assert.Equal("-1;#Oslo|4b5e6f70-0000-4000-8000-000000000001", ServerValue(region, "-1;#Oslo|4b5e6f70-0000-4000-8000-000000000001", site));
        }

        // Person values as member ids; logins and e-mail addresses resolved through the
        // site's members (and groups when the field allows them).
        [Fact]
        public void PersonServerValuesResolveMembers()
        {
            var site = mFixture.OpenSite();
            var assignedTo = mFixture.OpenList("Issues").Schema["AssignedTo"];
            // The member object is taken from the site's own list, so the Member overload is
            // tested with a real site member.
            Member carol = site.Members.First(m => m.Email == "carol@demo.test");

            // An int is used as the member id as it stands. An e-mail address or a claims login is
            // matched against the site's members and replaced by that member's id.
            Assert.Equal("8", ServerValue(assignedTo, 8, site));
            Assert.Equal("8", ServerValue(assignedTo, "bob@demo.test", site));
            Assert.Equal("10", ServerValue(assignedTo, "i:0#.f|membership|dave@demo.test", site));
            Assert.Equal("9", ServerValue(assignedTo, carol, site));
            // For AssignedTo, the group address is not resolved; like an unknown address, it is
            // returned as given.
            Assert.Equal("demo-owners@demo.test", ServerValue(assignedTo, "demo-owners@demo.test", site));
            Assert.Equal("nobody@demo.test", ServerValue(assignedTo, "nobody@demo.test", site));

            // With SelectionMode set as here, the group address resolves too. UserMulti gives a
            // results array with the ids in input order.
            var reviewers = Field("Reviewers", "UserMulti", "<d:SelectionMode m:type=\"Edm.Int32\">1</d:SelectionMode>");
            Assert.Equal("{\"results\":[7,3]}", ServerValue(reviewers, "ann@demo.test; demo-owners@demo.test", site));
        }

        // A hyperlink shows its description, its raw value is the link, and text
        // is sent as an SP.FieldUrlValue.
        [Fact]
        public async Task HyperlinkOfALinksItem()
        {
            var list = mFixture.OpenList("Links");
            var url = list.Schema["URL"];
            Item item = await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);

            Assert.Equal("Employee handbook", item.DisplayName);
            // GetAttributeValue shows the description by default and the link when its second
            // argument is true.
            Assert.Equal("Employee handbook", item.GetAttributeValue(url));
            Assert.Equal("https://www.example.com/handbook", item.GetAttributeValue(url, true));
            // Text is split at its first comma: the part before it is the link, and the rest,
            // commas included, is the description.
            Assert.Equal("{\"__metadata\":{\"type\":\"SP.FieldUrlValue\"},\"Url\":\"https://a.example/x\",\"Description\":\"A, B\"}",
                ServerValue(url, "https://a.example/x, A, B", mFixture.OpenSite()));
            // A Uri is written with itself as its description, and no site is needed for that.
            Assert.Equal("{\"__metadata\":{\"type\":\"SP.FieldUrlValue\"},\"Url\":\"https://a.example/x\",\"Description\":\"https://a.example/x\"}",
                ServerValue(url, new Uri("https://a.example/x"), null));
            Assert.Null(ServerValue(url, string.Empty, null));
        }

        // Location and thumbnail values (JSON text) and hyperlink or picture values
        // ("description, url" when there is no text value) formatted for display.
        [Fact]
        public void FormatsLocationThumbnailAndHyperlinkValues()
        {
            var list = mFixture.OpenList("Issues");
            // Every test column below is built by Field with a name and type, and its value is
            // read from this one hand-built item under that name.
            XmlNode entry = Entry(
                "<d:ID m:type=\"Edm.Int32\">99</d:ID>" +
                "<d:Office>{\"DisplayName\":\"Main office\",\"Address\":{\"City\":\"Oslo\"}}</d:Office>" +
                "<d:Site>{\"Address\":{\"Street\":\"1 Quay St\",\"City\":\"Oslo\"}}</d:Site>" +
                "<d:Broken>not json</d:Broken>" +
                "<d:Photo>{\"fileName\":\"a.png\",\"serverUrl\":\"https://contoso.example\",\"serverRelativeUrl\":\"/sites/demo/SiteAssets/a.png\"}</d:Photo>" +
                "<d:Icon>{\"fileName\":\"b.png\"}</d:Icon>" +
                "<d:BadPhoto>[1]</d:BadPhoto>" +
                "<d:Home m:type=\"SP.FieldUrlValue\"><d:Description>Intranet, home</d:Description><d:Url>https://intranet.example/</d:Url></d:Home>" +
                "<d:Logo m:type=\"SP.FieldUrlValue\"><d:Description>Logo</d:Description><d:Url>https://intranet.example/logo.png</d:Url></d:Logo>");
            Item item = Connectors.Factory.CreateItem(list, entry);

            // A location shows DisplayName when there is one, otherwise the street of its address.
            // Text that is not JSON is shown as it is.
            Assert.Equal("Main office", item.GetAttributeValue(Field("Office", "Location")));
            Assert.Equal("1 Quay St", item.GetAttributeValue(Field("Site", "Location")));
            Assert.Equal("not json", item.GetAttributeValue(Field("Broken", "Location")));
            // A thumbnail joins serverUrl and serverRelativeUrl and falls back to fileName. A JSON
            // array gives empty text, and the raw value stays the JSON text.
            Assert.Equal("https://contoso.example/sites/demo/SiteAssets/a.png", item.GetAttributeValue(Field("Photo", "Thumbnail")));
            Assert.Equal("b.png", item.GetAttributeValue(Field("Icon", "Thumbnail")));
            Assert.Equal(string.Empty, item.GetAttributeValue(Field("BadPhoto", "Thumbnail")));
            Assert.Equal("{\"fileName\":\"b.png\"}", item.GetAttributeValue(Field("Icon", "Thumbnail"), true));
            // A hyperlink shows its description, including any commas in it.
            Assert.Equal("Intranet, home", item.GetAttributeValue(Field("Home", "URL")));
            // For url-and-comma text with an empty description, GetFormattedValue shows the link.
            Assert.Equal("https://www.example.com/hh", Field("Home", "URL").GetFormattedValue("https://www.example.com/hh, "));
            // With the DisplayFormat given here, the field shows its link instead of its
            // description.
            Assert.Equal("https://intranet.example/logo.png",
                item.GetAttributeValue(Field("Logo", "URL", "<d:DisplayFormat m:type=\"Edm.Int32\">1</d:DisplayFormat>")));
        }

        // The number rules: invariant text, rounding to the decimals, unparsable text as 0.
        [Fact]
        public void NumberConversionRules()
        {
            WithCulture("de-DE", () =>
            {
                // SPNumberToDouble parses invariantly and rounds to the given number of decimals;
                // 2.5 with zero decimals gives 3.
                Assert.Equal(3.14, NumberBase.SPNumberToDouble("3.14159", 2));
                Assert.Equal(3, NumberBase.SPNumberToDouble("2.5", 0));
                // Decimals of -1 mean no rounding, and exponent text is accepted, so 1E3 gives
                // 1000.
                Assert.Equal(1000, NumberBase.SPNumberToDouble("1E3", -1));
                // Even under de-DE, 1,5 is not read as 1.5: it gives 0, and so do abc and null.
                Assert.Equal(0, NumberBase.SPNumberToDouble("1,5", 2));
                Assert.Equal(0, NumberBase.SPNumberToDouble("abc", 2));
                Assert.Equal(0, NumberBase.SPNumberToDouble(null, 2));

                // DoubleToSPNumber rounds the same way and writes no trailing zeros, so 1.5 with
                // four decimals stays 1.5.
                Assert.Equal("1234.57", NumberBase.DoubleToSPNumber(1234.5678, 2));
                Assert.Equal("1235", NumberBase.DoubleToSPNumber(1234.5, 0));
                Assert.Equal("1.5", NumberBase.DoubleToSPNumber(1.5, 4));
                // Without rounding, the full round-trip digits of the double are written.
                Assert.Equal("0.30000000000000004", NumberBase.DoubleToSPNumber(0.1 + 0.2, -1));

                // Currency always uses two decimals: 12.345678 gives 12.35, 19.994 gives 19.99,
                // and empty text gives 0.
                Assert.Equal(12.35, Currency.SPNumberToCurrency("12.345678"));
                Assert.Equal(0, Currency.SPNumberToCurrency(string.Empty));
                Assert.Equal("19.99", Currency.CurrencyToSPNumber(19.994));
                Assert.Equal("12.35", new Currency("Cost").GetFormattedValue("12.345678"));
            });
        }

        // BaseColumn keys a SortedList by name (ordinal): columns with the same name are one key.
        [Fact]
        public void ColumnsWithTheSameNameAreOneSortedListKey()
        {
            var tags = mFixture.OpenList("Issues").Schema["Tags"];
            // The class of a column plays no part in the key; title and Title are different keys
            // because the comparison is ordinal.
            var data = new SortedList<BaseColumn, object>
            {
                { new SingleText("title"), 1 },
                { tags, 2 },
                { new SingleText("Title"), 3 }
            };

            // A Choice made by name compares equal to the schema's Tags column, so this replaces
            // that value instead of adding a key.
            data[new Choice("Tags")] = 4;

            Assert.Equal(3, data.Count);
            // Ordinal order puts upper-case letters before lower case, so Title sorts before
            // title.
            Assert.Equal(new[] { "Tags", "Title", "title" }, data.Keys.Select(k => k.Name));
            Assert.Equal(4, data[tags]);
            // Add throws when the key equals an existing one, even when the new key is a different
            // column class.
            Assert.Throws<ArgumentException>(() => data.Add(new Lookup("Title"), 5));
        }
    }
}

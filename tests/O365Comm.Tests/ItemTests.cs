/*
 * Tests reading and writing list items on the site that SiteFixture serves. Each test opens a list
 * through the fixture and reads items one at a time by ID, or several at once through a Query, a
 * view or a folder. It then checks values, person lookups, file URIs, permissions and how folders
 * nest. xUnit gives every test in the class one shared fixture, so all tests see the same site
 * data. The create test writes only to the item it creates, and the no-change test sends nothing
 * the server accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class ItemTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// xUnit builds one SiteFixture for the whole class and passes it to the constructor of
        /// each test instance.
        /// </summary>
        private readonly SiteFixture mFixture;

        public ItemTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>
        /// Reads one item by ID. The two trailing arguments are empty strings, and
        /// ReadsItemsThroughAViewsQueryAndFields passes a view ID in the first of them, so no view
        /// narrows this read.
        /// </summary>
        private async Task<Item> readAsync(List list, string id)
        {
            return await list.ReadItemAsync(CancellationToken.None, id, string.Empty, string.Empty);
        }

        /// <summary>
        /// An empty folder name reads from the list root. With an empty Query this gives the whole
        /// library, with items nested into their folders (see ReadsAFolderAndNestsItsSubItems).
        /// </summary>
        private static async Task<List<Item>> queryAsync(List list, Query query, string folderName = "")
        {
            return await list.ReadItemsAsync(CancellationToken.None, new RequestParams { Query = query, FolderName = folderName });
        }

        [Fact]
        public async Task QueriesItemsThroughAPredicate()
        {
            List list = mFixture.OpenList("Issues");
            // The predicate takes its column object from the list's schema, not a bare name, so
            // the comparison uses that column's type.
            var query = new Query(new List<Predicate>
            {
                new Predicate(list.Schema["IssueStatus"], Predicate.Comparisons.Equals, "Active")
            });

            List<Item> items = await queryAsync(list, query);

            // Only two issues are Active. Unlike the Active Issues view in the next test, this
            // bare predicate sets no ordering, and item 1's title comes first.
            Assert.Equal(new[] { "Printer on floor 2 jams", "Projector bulb replacement" }, items.Select(i => i.DisplayName));
            // Each item keeps a reference to the very List instance that read it, not a copy.
            Assert.All(items, i => Assert.Same(list, i.ContainingList));
            Assert.Equal("(1) High", items[0].GetAttributeValue("Priority"));
            // Item.cContentType, used as an attribute name, returns the content type's name
            // instead of a column value.
            Assert.Equal("Issue", items[0].GetAttributeValue(Item.cContentType));
        }

        [Fact]
        public async Task ReadsItemsThroughAViewsQueryAndFields()
        {
            List list = mFixture.OpenList("Issues");

            // Active Issues: IssueStatus = Active, ordered by DueDate (issue 4 has none)
            List<Item> items = await list.ReadItemsAsync(CancellationToken.None, new RequestParams { ViewId = "Active Issues" });
            // The view sorts by DueDate, and issue 4 has no due date, so it comes before issue 1.
            Assert.Equal(new[] { "4", "1" }, items.Select(i => i.ID));
            Assert.Equal("Printer on floor 2 jams", items[1].GetAttributeValue("LinkTitle"));
            // Passing the column object rather than its name still resolves a person column to the
            // member's display name.
            Assert.Equal("Bob Baker", items[1].GetAttributeValue(list.Schema["AssignedTo"]));

            // The third argument is the Active Issues view ID. RequiredFields then lists that
            // view's fields in view order, joined by commas, as ListTests'
            // ViewNarrowsTheListsFields expects.
            Item item = await list.ReadItemAsync(CancellationToken.None, "1", "a1c9e2f0-2222-4a2b-9c3d-4e5f60718292", string.Empty);
            Assert.Equal("LinkTitle,AssignedTo,DueDate,Cost,Effort,Blocking,Tags,Category", item.RequiredFields);
        }

        [Fact]
        public async Task ReadsTextValuesAndResolvesPersonLookupsToMembers()
        {
            List list = mFixture.OpenList("Issues");
            Item item = await readAsync(list, "1");

            // With true, the person column returns the stored lookup ID ("8"). Without it, the ID
            // is resolved to the member's display name.
            Assert.Equal("8", item.GetAttributeValue(list.Schema["AssignedTo"], true));
            Assert.Equal("Bob Baker", item.GetAttributeValue(list.Schema["AssignedTo"]));
            Assert.Equal("Paper jams in tray 2 every morning.", item.GetAttributeValue(list.Schema["Comment"]));
            Assert.Equal("Yes", item.GetAttributeValue("Blocking"));
            // A Yes/No column displays "Yes" but returns its raw value as "true".
            Assert.Equal("true", item.GetAttributeValue("Blocking", true));
            // The raw value of a lookup to other issues is the linked item's ID, here issue 4.
            Assert.Equal("4", item.GetAttributeValue(list.Schema["RelatedIssues"], true));
            // An unknown column name gives an empty string, not null or an exception.
            Assert.Equal(string.Empty, item.GetAttributeValue("NoSuchColumn"));
        }

        [Fact]
        public async Task FillsCreatorModifierAndCheckOutInfo()
        {
            Item issue = await readAsync(mFixture.OpenList("Issues"), "1");
            // CreatorInfo and ModifierInfo are both filled from the person lookups with ID,
            // display name and login.
            Assert.Equal("7", issue.CreatorInfo.Id);
            Assert.Equal("Ann Able", issue.CreatorInfo.DisplayName);
            Assert.Equal("ann@demo.test", issue.CreatorInfo.Login);
            Assert.Equal("8", issue.ModifierInfo.Id);
            Assert.Equal("Bob Baker", issue.ModifierInfo.DisplayName);
            Assert.Equal("bob@demo.test", issue.ModifierInfo.Login);

            List documents = mFixture.OpenList("Shared Documents");
            // Item 7 in the library is a checked-out file, so CheckOutInfo is filled like the
            // creator and modifier.
            Item budget = await readAsync(documents, "7");
            Assert.Equal("budget.csv", budget.FileName);
            Assert.Equal("8", budget.CheckOutInfo.Id);
            Assert.Equal("Bob Baker", budget.CheckOutInfo.DisplayName);
            Assert.Equal("bob@demo.test", budget.CheckOutInfo.Login);
            // A file that is not checked out still has a CheckOutInfo object, with an empty Id, so
            // callers can test Id without a null check.
            Assert.Equal(string.Empty, (await readAsync(documents, "6")).CheckOutInfo.Id);
        }

        [Fact]
        public async Task ReadsPermissionsAttachmentsAndKeywords()
        {
            List list = mFixture.OpenList("Issues");
            Item first = await readAsync(list, "1");
            Item second = await readAsync(list, "2");

            // Permissions are per item: the same user can edit item 1 but only open item 2.
            Assert.True(first.HasPermission);
            Assert.True(first.CanOpen);
            Assert.True(first.CanEdit);
            Assert.True(second.CanOpen);
            Assert.False(second.CanEdit);
            // Attachments lists file names. The Attachments column reads as that name.
            Assert.Equal(new[] { "jam-log.txt" }, first.Attachments);
            Assert.Equal("jam-log.txt", first.GetAttributeValue(list.Schema["Attachments"]));
            // An item without attachments has null Attachments, not an empty array.
            Assert.Null(second.Attachments);

            // Matching ignores case by default: "TRAY 2" finds "tray 2" in item 1's comment. With
            // true the case must match, so the same search fails.
            Assert.True(first.IncludesKeyword("TRAY 2"));
            Assert.False(first.IncludesKeyword("TRAY 2", true));
            Assert.False(first.IncludesKeyword("VPN"));
            // "vpn" matches item 2's title only because matching ignores case.
            Assert.True(second.IncludesKeyword("vpn"));
        }

        [Fact]
        public async Task BuildsFileAndThumbnailUris()
        {
            List pictures = mFixture.OpenList("Pictures");
            Item logo = await readAsync(pictures, "4");

            // Items read from a picture library come back as the File subclass of Item.
            Assert.IsType<File>(logo);
            Assert.Equal(new Uri(mFixture.SiteUri, "/sites/demo/Pictures/logo.png"), logo.FileUri);
            // The thumbnail sits in the library's _t folder. Its name replaces the dot before the
            // extension with an underscore and adds .jpg, so logo.png becomes _t/logo_png.jpg.
            Assert.Equal(new Uri(mFixture.SiteUri, "/sites/demo/Pictures/_t/logo_png.jpg"), logo.ThumbnailUri);
            Assert.Equal("png", logo.FileExtension);

            Item readme = await readAsync(mFixture.OpenList("Shared Documents"), "6");
            // The space in the library's folder name is escaped as %20 in FileUri.
            Assert.Equal(new Uri(mFixture.SiteUri, "/sites/demo/Shared%20Documents/readme.txt"), readme.FileUri);
            // A list item's DisplayUri is the list's DispForm.aspx page with the item's ID in the
            // query string.
            Assert.Equal(new Uri(mFixture.SiteUri, "/sites/demo/Lists/Issues/DispForm.aspx?ID=3"),
                (await readAsync(mFixture.OpenList("Issues"), "3")).DisplayUri);
        }

        [Fact]
        public async Task ReadsAFolderAndNestsItsSubItems()
        {
            List documents = mFixture.OpenList("Shared Documents");

            // the folder's direct children only
            List<Item> children = await documents.ReadItemsAsync(CancellationToken.None, new RequestParams { FolderName = "Reports" });
            // The server's order is not asserted, so IDs are sorted first. A bare folder name
            // selects the folder's direct children only.
            Assert.Equal(new[] { "2", "3", "4" }, children.Select(i => i.ID).OrderBy(i => i));
            // FolderName also accepts a server-relative path with a trailing slash, here naming a
            // subfolder of Reports.
            List<Item> archived = await documents.ReadItemsAsync(CancellationToken.None,
                new RequestParams { FolderName = "/sites/demo/Shared Documents/Reports/Archive/" });
            Assert.Equal(new[] { "2025-annual.txt" }, archived.Select(i => i.FileName));

            // the whole library, recursive: files and folders nested into their folders
            List<Item> all = await queryAsync(documents, new Query());
            // The recursive read returns only top-level entries. Items 2 to 5 live under folder 1,
            // not in this list.
            Assert.Equal(new[] { "1", "6", "7" }, all.Select(i => i.ID).OrderBy(i => i));
            Item reports = all.Single(i => i.ID == "1");
            Assert.IsType<Folder>(reports);
            Assert.Equal(new[] { "2", "3", "4" }, reports.SubItems.Select(i => i.ID).OrderBy(i => i));
            // FindItem searches recursively. Item 5 sits inside the Archive folder (item 4) and is
            // still found from Reports. Item 6 is a top-level sibling, so searching Reports for it
            // gives null.
            Item archive = reports.FindItem("4");
            Assert.Equal("2025-annual.txt", reports.FindItem("5").FileName);
            // The static FindItemByFileReference walks the nested list by server-relative path and
            // returns the same instance that FindItem does.
            Assert.Same(reports.FindItem("5"), List.FindItemByFileReference(all, "/sites/demo/Shared Documents/Reports/Archive/2025-annual.txt"));
            Assert.Null(reports.FindItem("6"));

            // RootPath is lower-cased. For a folder it is the folder's own path without a trailing
            // slash. For a file in the library root (item 6) it is the library path with a
            // trailing slash.
            Assert.Equal("/sites/demo/shared documents/reports/archive", archive.RootPath);
            Assert.Equal("/sites/demo/shared documents/", all.Single(i => i.ID == "6").RootPath);
            // Items nested two folders deep still reference the library they were read from.
            Assert.Same(documents, archive.FindItem("5").ContainingList);
        }

        [Fact]
        public async Task CreatesAnItemAndWritesItByColumnAndByName()
        {
            List list = mFixture.OpenList("Issues");
            // Values are given in each column's own terms: a person by member ID string, a date as
            // a UTC DateTime, a Yes/No as bool.
            var data = new SortedList<O365Comm.Columns.BaseColumn, object>
            {
                { list.Schema["Title"], "Created by ItemTests" },
                { list.Schema["AssignedTo"], "8" },
                { list.Schema["Priority"], "(1) High" },
                { list.Schema["DueDate"], new DateTime(2027, 1, 15, 0, 0, 0, DateTimeKind.Utc) },
                { list.Schema["Blocking"], true }
            };

            // The Item is built from the reporter and list without a read. CreateAsync returns the
            // created item, whose values match those sent.
            Item created = await new Item(mFixture.Reporter, list).CreateAsync(data, CancellationToken.None);
            Assert.Equal("Created by ItemTests", created.DisplayName);
            Assert.Equal("Bob Baker", created.GetAttributeValue(list.Schema["AssignedTo"]));
            Assert.Equal("(1) High", created.GetAttributeValue("Priority"));
            Assert.Equal("true", created.GetAttributeValue("Blocking", true));

            var byColumn = new SortedList<O365Comm.Columns.BaseColumn, object> { { list.Schema["IssueStatus"], "Resolved" } };
            // WriteAsync returns the item with its updated values. The test chains the next write
            // on it.
            Item written = await created.WriteAsync(byColumn, CancellationToken.None);
            Assert.Equal("Resolved", written.GetAttributeValue("IssueStatus"));

            // Keys may be a column title ("Effort (days)") or an internal name ("AssignedTo"). A
            // person is again written by member ID.
            var byName = new SortedList<string, object> { { "Effort (days)", 4.5 }, { "AssignedTo", "9" } };
            await written.WriteAsync(byName, CancellationToken.None);

            // Reading back by the created ID shows that both writes reached the server. The title
            // set at creation was left alone by the later writes.
            Item reread = await readAsync(list, created.ID);
            Assert.Equal("Resolved", reread.GetAttributeValue("IssueStatus"));
            Assert.Equal("4.5", reread.GetAttributeValue("Effort", true));
            Assert.Equal("Carol Clark", reread.GetAttributeValue(list.Schema["AssignedTo"]));
            Assert.Equal("Created by ItemTests", reread.DisplayName);
        }

        [Fact]
        public async Task WritesNothingWhenNothingChanged()
        {
            List list = mFixture.OpenList("Issues");
            Item item = await readAsync(list, "2");

            var same = new SortedList<O365Comm.Columns.BaseColumn, object>
            {
                { list.Schema["Title"], "VPN drops connection" },
                { list.Schema["AssignedTo"], "9" }
            };
            // Every value equals the stored one, so WriteAsync returns null and sets Cancelled,
            // while Success stays true: a skipped write counts as success.
            Assert.Null(await item.WriteAsync(same, CancellationToken.None));
            Assert.True(item.Cancelled);
            Assert.True(item.Success);

            // A name that matches no column also returns null, but this time Success is false.
            Assert.Null(await item.WriteAsync(new SortedList<string, object> { { "Not a column", "x" } }, CancellationToken.None));
            Assert.False(item.Success);
        }
    }
}

/*
 * Runs the data classes over items read from the fixture's lists. The tests check that they read
 * column values into properties, write back only what changed, and name the columns they need.
 * Each edit test changes properties, calls WriteAsync and then reads the item again from the list
 * to see what was stored. The lists are shared by all tests in the class, so a write by one test
 * is visible to later ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Connectors;
using O365Comm.Data;
using Xunit;

namespace O365Comm.Tests
{
    /// <summary>
    /// xUnit hands the same SiteFixture instance to every test in this class.
    /// </summary>
    public class DataTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public DataTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public async Task EditsAnIssueThroughItsDataAndWritesItBack()
        {
            var list = mFixture.OpenList("Issues");
            // Going by the read-back checks below, Description maps to the Comment column and
            // Status to IssueStatus.
            var data = new IssuesData(await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty));
            Assert.Equal("Paper jams in tray 2 every morning.", data.Description);
            Assert.Equal("Active", data.Status);

            data.Description = "Tray 2 replaced.";
            data.Status = "Resolved";
            data.Category = "(2) Category2";
            // WriteAsync returns a non-null result when it sends changes, and clears every
            // Modified flag afterwards.
            Assert.NotNull(await data.WriteAsync(CancellationToken.None));
            Assert.False(data.DescriptionModified || data.StatusModified || data.CategoryModified);

            // A fresh read checks the stored copy rather than the data object.
            var item = await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);
            Assert.Equal("Tray 2 replaced.", item.GetAttributeValue("Comment", true));
            Assert.Equal("Resolved", item.GetAttributeValue("IssueStatus", true));
            Assert.Equal("(2) Category2", item.GetAttributeValue("Category", true));
        }

        [Fact]
        public async Task EditsALinkDescriptionInTheListsOwnColumn()
        {
            var list = mFixture.OpenList("Links");
            var link = await list.ReadItemAsync(CancellationToken.None, "2", string.Empty, string.Empty);
            var data = new HyperlinksData(link);
            // On a Links item, HyperlinksData takes its Description from the Comments column.
            Assert.Equal("Outages and maintenance windows.", data.Description);
            // Issue data reads the same column that it fetches and writes.
            var issueData = new IssuesData(link);
            // IssuesData gives the same text for a link item, and reading it does not mark it
            // modified.
            Assert.Equal("Outages and maintenance windows.", issueData.Description);
            Assert.False(issueData.DescriptionModified);

            data.Description = "Planned maintenance only.";
            Assert.NotNull(await data.WriteAsync(CancellationToken.None));

            var item = await list.ReadItemAsync(CancellationToken.None, "2", string.Empty, string.Empty);
            Assert.Equal("Planned maintenance only.", item.GetAttributeValue("Comments", true));
        }

        [Fact]
        public async Task RenamesAFolderThroughItsData()
        {
            var list = mFixture.OpenList("Shared Documents");
            // The folder is created first, so the rename works on a name that no other test uses.
            var folder = await Folder.CreateAsync("DataRenameMe", list, null, CancellationToken.None);
            Assert.NotNull(folder);

            var data = new FolderData(folder);
            // A folder's DisplayName is written to FileLeafRef, as the read-back shows.
            data.DisplayName = "DataRenamed";
            Assert.NotNull(await data.WriteAsync(CancellationToken.None));

            var item = await list.ReadItemAsync(CancellationToken.None, folder.ID, string.Empty, string.Empty);
            // Reading by the folder's ID gives a Folder again, not a plain item.
            Assert.IsType<Folder>(item);
            Assert.Equal("DataRenamed", item.GetAttributeValue("FileLeafRef", true));
            Assert.Equal("DataRenamed", data.DisplayName);
        }

        [Fact]
        public async Task WritesNothingWhenNothingChanged()
        {
            var issues = mFixture.OpenList("Issues");
            var issue = await issues.ReadItemAsync(CancellationToken.None, "2", string.Empty, string.Empty);
            // With nothing changed, WriteAsync sends nothing and returns null.
            Assert.Null(await new IssuesData(issue).WriteAsync(CancellationToken.None));

            // A FolderData always lists the folder's name; an unchanged name must not be sent either.
            var documents = mFixture.OpenList("Shared Documents");
            // Folder 4 is named Archive; the data holds that name, but it is unchanged.
            var folder = (Folder)await documents.ReadItemAsync(CancellationToken.None, "4", string.Empty, string.Empty);
            Assert.Null(await new FolderData(folder).WriteAsync(CancellationToken.None));

            var issueAfter = await issues.ReadItemAsync(CancellationToken.None, "2", string.Empty, string.Empty);
            var folderAfter = await documents.ReadItemAsync(CancellationToken.None, "4", string.Empty, string.Empty);
            // Comparing Modified before and after shows that no update reached the server, not
            // just that WriteAsync returned null.
            Assert.Equal(issue.GetAttributeValue("Modified", true), issueAfter.GetAttributeValue("Modified", true));
            Assert.Equal(folder.GetAttributeValue("Modified", true), folderAfter.GetAttributeValue("Modified", true));
            Assert.Equal("Archive", folderAfter.GetAttributeValue("FileLeafRef", true));
        }

        [Fact]
        public async Task StatusesAreTheIssueStatusChoices()
        {
            var list = mFixture.OpenList("Issues");
            var data = new IssuesData(await list.ReadItemAsync(CancellationToken.None, "3", string.Empty, string.Empty));
            // Statuses lists the IssueStatus choices in their order.
            Assert.Equal(new List<string> { "Active", "Resolved", "Closed" }, data.Statuses);
        }

        [Fact]
        public async Task EachDataClassNamesTheColumnsItNeeds()
        {
            var issue = await mFixture.OpenList("Issues").ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);
            var documents = mFixture.OpenList("Shared Documents");
            var folder = (Folder)await documents.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);
            var document = await documents.ReadItemAsync(CancellationToken.None, "6", string.Empty, string.Empty);
            var picture = await mFixture.OpenList("Pictures").ReadItemAsync(CancellationToken.None, "4", string.Empty, string.Empty);
            var link = await mFixture.OpenList("Links").ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);

            // Each list names the base columns first and then the class's own. Duplicates are
            // kept, as AnnouncementData and DiscussionData repeat Title and Body. Those two
            // classes are built without an item.
            Assert.Equal(new[] { "Title", "Attachments", "Comment", "IssueStatus", "Category" }, new IssuesData(issue).RequiredColumnNames);
            Assert.Equal(new[] { "Title", "Body" }, new FolderData(folder).RequiredColumnNames);
            Assert.Equal(new[] { "Title", "Body", "BaseName", "CheckoutUser", "FSObjType" }, new DocumentData(document).RequiredColumnNames);
            Assert.Equal(new[] { "Title", "Body", "BaseName", "Description", "File_x0020_Type", "ImageCreateDate" }, new ImagingData(picture).RequiredColumnNames);
            Assert.Equal(new[] { "Title", "Body", "Attachments", "Title", "Body", "Expires" }, new AnnouncementData().RequiredColumnNames);
            Assert.Equal(new[] { "Title", "Body", "Attachments", "Title", "Subject", "Body" }, new DiscussionData().RequiredColumnNames);
            Assert.Equal(new[] { "Title", "Body" }, new HyperlinksData(link).RequiredColumnNames);
        }
    }
}

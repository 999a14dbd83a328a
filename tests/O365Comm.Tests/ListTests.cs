/*
 * Tests how a List reads its metadata from the fixture site: list type, root path, REST metadata
 * type, views and schema. It also tests how a View derives its field lists from its view XML,
 * keeping only columns the list has. Other tests cover reading a single view by its REST ID,
 * failed reads for a missing list or view, and opening a list by ID instead of title. Lists come
 * from SiteFixture.OpenList, which these tests show accepts either form.
 */
using System;
using System.Linq;
using System.Xml;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class ListTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// ID of the Active Issues view on the fixture site, used to read that view on its own and
        /// to find it among the list's views.
        /// </summary>
        private const string cActiveIssuesViewId = "a1c9e2f0-2222-4a2b-9c3d-4e5f60718292";

        private readonly SiteFixture mFixture;

        public ListTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void OpensTheIssuesListWithItsTypeAndViews()
        {
            List list = mFixture.OpenList("Issues");

            Assert.Equal(List.ListTypes.IssueTracking, list.ListType);
            Assert.Equal("/sites/demo/Lists/Issues", list.RootPath);
            Assert.Equal("SP.Data.IssuesListItem", list.MetaDataType);

            // Views come back in server order, and exactly one of them is the default.
            Assert.Equal(new[] { "All Issues", "Active Issues" }, list.Views.Select(v => v.DisplayName));
            View defaultView = list.Views.Single(v => v.IsDefault);
            Assert.Equal("All Issues", defaultView.DisplayName);
            // The list's DisplayUri is the page of its default view, All Issues.
            Assert.Equal(new Uri(mFixture.SiteUri, "/sites/demo/Lists/Issues/AllItems.aspx"), list.DisplayUri);
        }

        [Fact]
        public void FindsSchemaColumnsByTitleAndContentTypesByAncestorId()
        {
            List list = mFixture.OpenList("Issues");

            // the title "Description" names the Comment column; without other names only internal names count
            Assert.Same(list.Schema["Comment"], list.FindSchemaColumn("Description", true));
            Assert.Null(list.FindSchemaColumn("Description", false));
            // Title matching ignores case: "due date" finds the DueDate column.
            Assert.Same(list.Schema["DueDate"], list.FindSchemaColumn("due date", true));
            // A content type ID that extends one the list knows resolves to that known type's
            // name. An ID that matches none gives an empty string, not null.
            Assert.Equal("Issue", list.GetContentType("0x010300A1B2C3"));
            Assert.Equal("Folder", list.GetContentType("0x0120"));
            Assert.Equal(string.Empty, list.GetContentType("0x0101"));
        }

        [Fact]
        public void ViewNarrowsTheListsFields()
        {
            List list = mFixture.OpenList("Issues");
            View view = list.Views.Single(v => v.DisplayName == "Active Issues");

            string[] fields = { "LinkTitle", "AssignedTo", "DueDate", "Cost", "Effort", "Blocking", "Tags", "Category" };
            Assert.Equal(fields, view.FieldNames);
            Assert.Equal(fields, view.VisibleFieldNames);
            // Fields rebuilds the CAML ViewFields content as FieldRef elements, concatenated in
            // view order.
            Assert.Equal(string.Concat(fields.Select(f => "<FieldRef Name=\"" + f + "\" />")), view.Fields);
            Assert.Contains("<Eq><FieldRef Name=\"IssueStatus\" />", view.Query);

            // There is one FieldSwitch per visible field, all marked InView. DisplayName is the
            // column title, so Effort shows as "Effort (days)".
            Assert.Equal(fields, view.FieldSwitches.Select(s => s.SPName));
            Assert.All(view.FieldSwitches, s => Assert.True(s.InView));
            Assert.Equal("Effort (days)", view.FieldSwitches.Single(s => s.SPName == "Effort").DisplayName);
            // The list's own FieldSwitches are separate objects, so the view's InView flags leave
            // them all false.
            Assert.DoesNotContain(list.FieldSwitches, s => s.InView);
        }

        [Fact]
        public void FieldsTheListLacksAreNotVisible()
        {
            List list = mFixture.OpenList("Issues");
            var document = new XmlDocument();
            // A hand-made Atom entry whose escaped ListViewXml names "Removed", a field the Issues
            // schema does not have.
            document.LoadXml("<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\""
                + " xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\"><content type=\"application/xml\"><m:properties>"
                + "<d:ListViewXml>&lt;View&gt;&lt;ViewFields&gt;&lt;FieldRef Name=\"Title\" /&gt;&lt;FieldRef Name=\"Removed\" /&gt;"
                + "&lt;FieldRef Name=\"Priority\" /&gt;&lt;/ViewFields&gt;&lt;/View&gt;</d:ListViewXml>"
                + "<d:Title>Old</d:Title></m:properties></content></entry>");
            // The View is built straight from the entry element, so no server call is involved.
            var view = new View(mFixture.Reporter, list, document.DocumentElement);

            Assert.Equal(new[] { "Title", "Removed", "Priority" }, view.FieldNames);
            // FieldNames keeps every name from the XML. VisibleFieldNames, Fields and
            // FieldSwitches drop the one the list lacks.
            Assert.Equal(new[] { "Title", "Priority" }, view.VisibleFieldNames);
            Assert.Equal("<FieldRef Name=\"Title\" /><FieldRef Name=\"Priority\" />", view.Fields);
            Assert.Equal(new[] { "Title", "Priority" }, view.FieldSwitches.Select(s => s.SPName));

            // A view without ViewFields has no fields.
            document.LoadXml(document.OuterXml.Replace("&lt;ViewFields&gt;&lt;FieldRef Name=\"Title\" /&gt;&lt;FieldRef Name=\"Removed\" /&gt;"
                + "&lt;FieldRef Name=\"Priority\" /&gt;&lt;/ViewFields&gt;", string.Empty));
            var noFields = new View(mFixture.Reporter, list, document.DocumentElement);
            Assert.Empty(noFields.FieldNames);
            Assert.Empty(noFields.FieldSwitches);
        }

        [Fact]
        public void ReadsOneViewByItsRestId()
        {
            List list = mFixture.OpenList("Issues");
            // This constructor takes the site URI, view ID and list ID and reads nothing until
            // Read is called.
            var view = new View(mFixture.Reporter, LoginTypes.Office365, mFixture.SiteUri, cActiveIssuesViewId, list.ID);
            bool completed = false;
            view.ReadCompleted += sender => completed = true;

            Assert.True(view.Read(), view.Message);
            // Read raises ReadCompleted before it returns, so the flag is already set here.
            Assert.True(completed);
            Assert.Equal(list.Views.Single(v => v.ID == cActiveIssuesViewId).FieldNames, view.FieldNames);
            Assert.Equal("Active Issues", view.DisplayName);
            Assert.False(view.IsDefault);
            Assert.Contains("IssueStatus", view.Query);

            // The empty GUID names no view on the site, so Read fails.
            var missing = new View(mFixture.Reporter, LoginTypes.Office365, mFixture.SiteUri, System.Guid.Empty.ToString(), list.ID);
            Assert.False(missing.Read());
            Assert.False(missing.Success);
        }

        [Fact]
        public void AListThatDoesNotExistReadsFalseWithTheServersMessage()
        {
            var list = new List(mFixture.Reporter, mFixture.OpenSite(), "No Such List");

            Assert.False(list.Read());
            Assert.False(list.Success);
            Assert.Contains("List 'No Such List' does not exist", list.Message);
            // The failure message is also passed on to the shared Reporter.
            Assert.Equal(list.Message, mFixture.Reporter.Message);
            // After a failed read, Schema and Views are empty collections, not null.
            Assert.Empty(list.Schema);
            Assert.Empty(list.Views);
        }

        [Fact]
        public void OpensAListByItsId()
        {
            // OpenList is given the library's ID instead of its title.
            List list = mFixture.OpenList("9c4b2e71-5a6d-4c8e-9f10-2b3c4d5e6f73");

            Assert.Equal("Shared Documents", list.DisplayName);
            Assert.Equal(List.ListTypes.DocumentLibrary, list.ListType);
            Assert.Equal("/sites/demo/Shared Documents", list.RootPath);
            Assert.True(list.Views.Single(v => v.DisplayName == "All Files").IsFlatView);
            // The space in the library name is escaped in the default view's page URI.
            Assert.Equal(new Uri(mFixture.SiteUri, "/sites/demo/Shared%20Documents/Forms/AllItems.aspx"), list.DisplayUri);
        }
    }
}

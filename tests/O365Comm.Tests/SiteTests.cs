/*
 * Runs Site, SiteContext and Member against the site that SiteFixture serves, with one fixture
 * shared by all tests in the class. The tests cover the URL probe and connection test, reading the
 * current user, building members and groups from the site's entries, and the failure path when no
 * server answers. The expected IDs and names come from the fixture's data.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Connectors;
using O365Comm.Utilities;
using Xunit;

namespace O365Comm.Tests
{
    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public SiteTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public void ProbesTheUrlAndConnectsToTheSite()
        {
            Assert.True(General.IsSharepointSiteUri(mFixture.SiteUri));

            var context = new SiteContext(new Site(mFixture.Reporter, mFixture.SiteUri), false);
            Assert.True(context.TestConnection());
            // A successful test records when it ran, so LastTestedOn moves off MinValue.
            Assert.NotEqual(DateTime.MinValue, context.LastTestedOn);
        }

        [Fact]
        public async Task GetsTheCurrentUser()
        {
            Member user = await Member.GetCurrentUserAsync(mFixture.OpenSite(), CancellationToken.None);

            Assert.NotNull(user);
            Assert.Equal("7", user.ID);
            Assert.Equal("Ann Able", user.DisplayName);
            // AccountName equals the last bar-separated segment of this login name.
            Assert.Equal("i:0#.f|membership|ann@demo.test", user.LoginName);
            Assert.Equal("ann@demo.test", user.AccountName);
            Assert.Equal(Member.PrincipalTypes.User, user.PrincipalType);
            // DisplayUri is the user display page under the site URI, keyed by the user's ID.
            Assert.Equal(new Uri(mFixture.SiteUri, "_layouts/userdisp.aspx?ID=7"), user.DisplayUri);
        }

        [Fact]
        public void BuildsTheSiteMembersAndGroupsFromTheirEntries()
        {
            Site site = mFixture.OpenSite();

            // Members keep this ID order; groups are held separately in Groups, not mixed into
            // Members.
            Assert.Equal(new[] { "1", "7", "8", "9", "10" }, site.Members.Select(m => m.ID));
            Member bob = site.Members.Single(m => m.ID == "8");
            Assert.Equal("Bob Baker", bob.DisplayName);
            Assert.Equal("bob@demo.test", bob.Email);
            Assert.Equal("bob@demo.test", bob.AccountName);
            Assert.All(site.Members, m => Assert.Equal(Member.PrincipalTypes.User, m.PrincipalType));

            Assert.Equal(new[] { "3", "5" }, site.Groups.Select(g => g.ID));
            Assert.Equal(new[] { "Demo Owners", "Demo Members" }, site.Groups.Select(g => g.DisplayName));
            Assert.All(site.Groups, g => Assert.Equal(Member.PrincipalTypes.SharePointGroup, g.PrincipalType));
        }

        [Fact]
        public async Task NothingAnsweringGivesNoConnectionNoUserAndNoMembers()
        {
            // Binding to port 0 lets the system pick a free port; stopping the listener leaves
            // nothing answering there, so connections are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var site = new Site(mFixture.Reporter, new Uri("http://127.0.0.1:" + port + "/sites/none"));

            // A failed test leaves Success false and a non-empty Message; Read then fails, the
            // current user is null rather than an exception, and Members and Groups are empty
            // rather than null.
            Assert.False(new SiteContext(site, false).TestConnection());
            Assert.False(site.Success);
            Assert.False(string.IsNullOrEmpty(site.Message));
            Assert.False(site.Read());
            Assert.Null(await Member.GetCurrentUserAsync(site, CancellationToken.None));
            Assert.Empty(site.Members);
            Assert.Empty(site.Groups);
        }
    }
}

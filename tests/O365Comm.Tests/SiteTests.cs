using System;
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
            Assert.NotEqual(DateTime.MinValue, context.LastTestedOn);
        }
    }
}

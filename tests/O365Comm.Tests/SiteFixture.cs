using System;
using System.IO;
using O365Comm.Connectors;
using O365Comm.Utilities;
using SharePointServer;
using Xunit;

// The library keeps process-wide state (authorizations, probe caches, the log), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace O365Comm.Tests
{
    /// <summary>
    /// The activity reporter a caller of the library hands in.
    /// </summary>
    public sealed class Reporter : IActivityReporter
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// The SharePoint stand-in, started in-process on a free port with a fresh copy of its data.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public SiteFixture()
        {
            Server = new StandInServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json"));
            Server.Start();
        }

        public StandInServer Server { get; }

        public Uri SiteUri => Server.SiteUri;

        public Reporter Reporter { get; } = new Reporter();

        public Site OpenSite()
        {
            var site = new Site(Reporter, SiteUri);
            Assert.True(site.Read(), Reporter.Message);
            return site;
        }

        public List OpenList(string title)
        {
            var list = new List(Reporter, OpenSite(), title);
            Assert.True(list.Read(), Reporter.Message);
            return list;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}

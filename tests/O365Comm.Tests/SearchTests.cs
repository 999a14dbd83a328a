/*
 * Runs keyword searches through Search against the fixture site. Query starts a run and returns
 * true at once. Results arrive later and are announced by QueryCompleted, so the Run helpers wait
 * up to 30 seconds for that event before asserting. The tests cover narrowing by predicate, a
 * second query replacing a running one, and how a failed run clears results without leaving state
 * behind.
 */
using System;
using System.Linq;
using System.Threading;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class SearchTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public SearchTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>Runs the query and waits for QueryCompleted.</summary>
        private static Search Run(Search search, Query query)
        {
            // The handler is removed before the using block disposes the event, so later runs on
            // the same Search do not signal it.
            using (var completed = new ManualResetEventSlim(false))
            {
                O365CommSharePointCallback handler = sender => completed.Set();
                search.QueryCompleted += handler;
                // True here means only that the run started. Success and results are read after
                // QueryCompleted.
                Assert.True(search.Query(query));
                Assert.True(completed.Wait(TimeSpan.FromSeconds(30)), "QueryCompleted was not raised.");
                search.QueryCompleted -= handler;
            }
            return search;
        }

        private Search Run(Uri uri, Query query)
        {
            // Builds a new Search on the given URI for each call, with Office365 login.
            return Run(new Search(mFixture.Reporter, LoginTypes.Office365, uri), query);
        }

        private static Query Keywords(string keywords)
        {
            var query = new Query();
            query.AddKeywords(keywords);
            return query;
        }

        [Fact]
        public void KeywordSearchGivesTheMatchingFilesAndItems()
        {
            Search search = Run(mFixture.SiteUri, Keywords("VPN"));

            Assert.True(search.Success);
            Assert.Equal(new[] { "Update onboarding guide", "VPN drops connection" },
                search.QueryResultItems.Select(r => r.DisplayName).OrderBy(t => t));
            // Both hits are items of the Issues list on the fixture site.
            Assert.All(search.QueryResultItems, r => Assert.StartsWith(mFixture.SiteUri.AbsoluteUri + "Lists/Issues/", r.Url));
        }

        [Fact]
        public void TitlePredicateRestrictsTheKeywordResults()
        {
            // A library page's URI: the search runs on its site.
            var search = new Search(mFixture.Reporter, LoginTypes.Office365, new Uri(mFixture.SiteUri, "Shared Documents/Forms/AllItems.aspx"));
            Query query = Keywords("summary");
            Assert.Equal(2, Run(search, query).QueryResultItems.Count);

            // The predicate is added to the same Query object, so the second run keeps the
            // keywords and narrows them. Of the two "summary" hits, only the one whose title
            // begins with "Q1" remains.
            query.AddPredicate(Query.Conjunctions.And, new Predicate("Title", "Text", Predicate.Comparisons.BeginsWith, "Q1", false));
            Run(search, query);

            Assert.True(search.Success);
            QueryResultItem only = Assert.Single(search.QueryResultItems);
            Assert.Equal("Q1 summary", only.DisplayName);
            Assert.Equal(mFixture.SiteUri.AbsoluteUri + "Shared Documents/Reports/q1-summary.txt", only.Url);
            // FileExtension is taken from the result's file name, here "txt".
            Assert.Equal("txt", only.FileExtension);
        }

        [Fact]
        public void ANewQueryWhileOneRunsReplacesIt()
        {
            var search = new Search(mFixture.Reporter, LoginTypes.Office365, mFixture.SiteUri);
            // The count is 2 because the replaced run also raises QueryCompleted.
            using (var completed = new CountdownEvent(2))
            {
                O365CommSharePointCallback handler = sender => completed.Signal();
                search.QueryCompleted += handler;
                Assert.True(search.Query(Keywords("VPN")));
                Assert.True(search.Query(Keywords("summary")));
                Assert.True(completed.Wait(TimeSpan.FromSeconds(30)), "QueryCompleted was not raised for both runs.");
                search.QueryCompleted -= handler;
            }

            Assert.True(search.Success);
            // Only the second query's results remain: both "summary" files.
            Assert.All(search.QueryResultItems, r => Assert.EndsWith("-summary.txt", r.Url));
            Assert.Equal(2, search.QueryResultItems.Count);
            // The next run is not cancelled.
            Assert.False(Run(search, Keywords("VPN")).Cancelled);
        }

        [Fact]
        public void FailedSearchLeavesNoResultsAndNoSuccess()
        {
            Search search = Run(mFixture.SiteUri, Keywords("VPN"));
            // Two hits set the baseline before the failing runs.
            Assert.Equal(2, search.QueryResultItems.Count);

            // Nothing listens on port 1: the post fails.
            search.Uri = new Uri("http://127.0.0.1:1/sites/demo/");
            Run(search, Keywords("VPN"));
            Assert.False(search.Success);
            // After a failure, QueryResultItems is null, not empty, so the earlier results are
            // dropped.
            Assert.Null(search.QueryResultItems);

            // A site the server does not have: the post answers 404.
            search.Uri = new Uri(mFixture.SiteUri, "/sites/nosuch/");
            Run(search, Keywords("VPN"));
            Assert.False(search.Success);
            Assert.Null(search.QueryResultItems);

            // Restoring the URI brings back the same two hits, so neither failure left state
            // behind.
            search.Uri = mFixture.SiteUri;
            Run(search, Keywords("VPN"));
            Assert.True(search.Success);
            Assert.Equal(2, search.QueryResultItems.Count);
        }
    }
}

// The example program: probes a SharePoint site, reads and writes list items, uploads, downloads,
// checks out and in a file, and searches, all through the O365Comm library. Run it against the
// SharePoint stand-in:  mono Example.exe http://127.0.0.1:8800/sites/demo/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Columns;
using O365Comm.Connectors;
using O365Comm.Utilities;

namespace Example
{
    /// <summary>The minimal activity reporter the library's caller hands in: it prints what the library reports.</summary>
    internal sealed class ConsoleReporter : IActivityReporter
    {
        /// <summary>
        /// Backing store for Message; it holds only the latest value, so earlier messages remain
        /// only in the console output.
        /// </summary>
        private string message;

        /// <summary>
        /// Every assignment is echoed with an indented prefix, so activity the library reports
        /// appears between the example's own lines; a repeated value is printed again.
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; Console.WriteLine("  [activity] " + value); }
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit codes are 2 when no URL is given, 1 for an exception or for any step that calls
            // Fail, and 0 when all six steps complete.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Example.exe SITE-URL");
                return 2;
            }
            // The Uri is parsed before the try, so a malformed argument is not turned into the
            // 'Failed:' message and exit code 1.
            var siteUri = new Uri(args[0]);
            try
            {
                // GetAwaiter().GetResult() blocks until the whole run ends and rethrows the task's
                // own exception rather than an AggregateException, so the handler prints the real
                // error.
                return RunAsync(siteUri, new ConsoleReporter(), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed: " + e);
                return 1;
            }
        }

        private static async Task<int> RunAsync(Uri siteUri, IActivityReporter reporter, CancellationToken ct)
        {
            // 1. Probe the URL and connect.
            Console.WriteLine("Is a SharePoint site: " + General.IsSharepointSiteUri(siteUri, 10000));
            var site = new Site(reporter, siteUri);
            // The || operator short-circuits, so Read is attempted only after TestConnection
            // succeeds; if either fails, the run ends before any list is touched.
            if (!site.TestConnection(null) || !site.Read())
            {
                Console.Error.WriteLine("Cannot connect to " + siteUri);
                return 1;
            }
            Console.WriteLine("Connected to '" + site.DisplayName + "'; members: "
                + string.Join(", ", site.Members.Select(m => m.DisplayName)));

            // 2. Open the Issues list: its schema and views.
            var issues = new List(reporter, site, "Issues");
            // Schema is indexed by column name in steps 3 and 4, so a failed Read stops the run
            // here.
            if (!issues.Read()) return Fail("cannot read the Issues list");
            Console.WriteLine("Issues: " + issues.Schema.Count + " columns, views: "
                + string.Join(", ", issues.Views.Select(v => v.DisplayName + (v.IsDefault ? " (default)" : string.Empty))));

            // 3. Query the active issues.
            var query = new Query();
            // The single predicate opens the query with Begin, since there is no earlier predicate
            // to join it to.
            query.AddPredicate(Query.Conjunctions.Begin,
                new Predicate(issues.Schema["IssueStatus"], Predicate.Comparisons.Equals, "Active"));
            List<Item> active = await issues.ReadItemsAsync(ct, new RequestParams { Query = query });
            Console.WriteLine("Active issues:");
            foreach (Item item in active)
                Console.WriteLine("  #" + item.ID + " " + item.GetAttributeValue("Title") + " (assigned to: "
                    + item.GetAttributeValue("AssignedTo") + ", due " + item.GetAttributeValue("DueDate") + ")");

            // 4. Create an issue, then update it.
            var values = new SortedList<BaseColumn, object>
            {
                { issues.Schema["Title"], "Issue from the example" },
                { issues.Schema["IssueStatus"], "Active" },
                { issues.Schema["Comment"], "Created by the O365Comm example." }
            };
            // A null result ends the run with exit code 1 before ID and CreatorInfo are read.
            Item created = await new Item(reporter, issues).CreateAsync(values, ct);
            if (created == null) return Fail("cannot create an issue");
            Console.WriteLine("Created issue #" + created.ID + " by " + created.CreatorInfo.DisplayName);
            // Unlike CreateAsync, WriteAsync takes internal column names as keys; its result may
            // be null, and the ?. below then turns the status into an empty string.
            Item updated = await created.WriteAsync(new SortedList<string, object> { { "IssueStatus", "Resolved" } }, ct);
            Console.WriteLine("Issue #" + created.ID + " is now " + updated?.GetAttributeValue("IssueStatus"));

            // 5. Upload a new file to Shared Documents, download it, check it out and in.
            var documents = new List(reporter, site, "Shared Documents");
            if (!documents.Read()) return Fail("cannot read Shared Documents");
            // The local file sits in the temp folder and is overwritten on every run.
            string localPath = Path.Combine(Path.GetTempPath(), "o365comm-example.txt");
            System.IO.File.WriteAllText(localPath, "Hello from the O365Comm example.");
            // A UTC timestamp to the second gives runs that start in different seconds different
            // remote names, so a later run does not upload over an earlier file.
            string fileName = "example-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".txt";
            O365Comm.Connectors.File file = await O365Comm.Connectors.File.CreateAsync(localPath, fileName, documents, null, ct);
            if (file == null) return Fail("cannot upload " + fileName);
            Console.WriteLine("Uploaded " + file.FileReference);
            // The stream and the reader are both disposed once the text has been read and printed.
            using (Stream stream = await file.DownloadStreamAsync(ct))
            using (var reader = new StreamReader(stream))
                Console.WriteLine("Downloaded: " + reader.ReadToEnd());
            // Operands are evaluated left to right, so the checkout is awaited before the checkin
            // starts.
            Console.WriteLine("Checked out: " + await file.CheckoutAsync(ct)
                + ", checked in: " + await file.CheckinAsync("Checked in by the example", "1", ct));

            // 6. Search the site, waiting for the background search to complete.
            var search = new Search(reporter, LoginTypes.Office365, siteUri);
            // The handler is attached before Query starts, so a search that completes quickly
            // still sets the event.
            var completed = new ManualResetEventSlim(false);
            search.QueryCompleted += sender => completed.Set();
            var searchQuery = new Query();
            searchQuery.AddKeywords("summary");
            search.Query(searchQuery);
            // Waits at most 60 seconds; on timeout the run fails without waiting further for the
            // search.
            if (!completed.Wait(TimeSpan.FromSeconds(60))) return Fail("the search did not complete");
            Console.WriteLine("Search for 'summary' (success: " + search.Success + "):");
            // A null result list is treated as empty, so the loop prints nothing instead of
            // throwing.
            foreach (QueryResultItem result in search.QueryResultItems ?? new List<QueryResultItem>())
                Console.WriteLine("  " + result);
            return 0;
        }

        /// <summary>
        /// Prints the reason and returns 1, so callers can end RunAsync with the failure exit code
        /// by writing 'return Fail(...)'.
        /// </summary>
        private static int Fail(string what)
        {
            Console.Error.WriteLine("Failed: " + what);
            return 1;
        }
    }
}

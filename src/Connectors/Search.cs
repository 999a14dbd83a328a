using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using O365Comm.REST;
using O365Comm.Utilities;
using O365Comm.Connectors;

namespace O365Comm.Connectors
{
    /// <summary>
    /// SharePoint connector : provides access to the Search Service using REST APIs. Query is the atom of SharePoint search query.
    /// A search query is performed on a SharePoint site.
    /// </summary>
    public class Search : BaseConnector
    {
        #region Events
        public event O365CommSharePointCallback GetSearchMetaDataCompleted;
        public event O365CommSharePointCallback QueryCompleted;
        #endregion

        /// <summary>
        /// SharePoint connector : provides access to the Search Service
        /// </summary>
        /// <param name="activityReporter">Activity monitoring interface, this is <see cref="O365HostService.ActivityReporter"/> in our addin implementation.</param>
        /// <param name="loginType">the login type</param>
        /// <param name="uri">the SharePoint site to connect to</param>
        public Search(IActivityReporter activityReporter, LoginTypes loginType, Uri uri)
            : base(activityReporter, loginType, uri)
        {}

        /// <summary>
        /// The search site is always the containing site of the given uri.
        /// </summary>
        public override Uri Uri
        {
            get
            {
                return base.Uri;
            }
            set
            {
                // The setter normalises any assigned uri to its containing site, so searches
                // always run against the site and never against a document or list path.
                base.Uri = General.EnsureContainerUri(value);
            }
        }

        /// <summary>
        /// method to Get SearchMetaData. GetSearchMetaData() is to retrieve the metadata information about the search system. 
        /// Currently it only reports success and raises the completed event.
        /// </summary>
        /// <returns>always true</returns>
        public bool GetSearchMetaData()
        {
            mSuccess = true;
            GetSearchMetaDataCompleted?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Only rest implementation is available.
        /// </summary>
        /// <param name="query"></param>
        /// <returns>true if child thread is created, otherwise, false</returns>
        public bool Query(Query query)
        {
            // mSuccess and mCancelled are reset before each run because query_DoWork only sets them on failure or cancel.
            mSuccess = true;
            mCancelled = false;
            return restQuery(query);
        }

        #region result cached results
        public List<QueryResultItem> QueryResultItems { get; protected set; }

        /// <summary>
        /// Rest quory result is computed in the query_DoWork function.
        /// This function marshalls the result into cached results.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        protected bool restQuery(Query query)
        {
            QueryBackgroundWorker.RunWorkerAsync(query);
            return true;
        }

        private void notifyQuery()
        {
            // When nobody is subscribed, nothing is posted to the synchronization context. The
            // invoke checks the event again because handlers may be removed before the post runs.
            if (QueryCompleted != null)
            {
                // Listeners are notified on the captured synchronization context rather than on
                // the worker's completion thread.
                callInSynchronizationContext((args) =>
                {
                    QueryCompleted?.Invoke(this);
                }, null);
            }
        }
        #endregion

        #region Background workers
        private System.ComponentModel.BackgroundWorker m_bw;

        protected System.ComponentModel.BackgroundWorker QueryBackgroundWorker
        {
            get
            {
                if (m_bw == null)
                {
                    InitializeBackgroundWorker();
                }
                else
                {
                    // A query issued while a run is busy cancels it and blocks until query_DoWork
                    // signals m_completedEvent in its finally block. The old worker's DoWork is
                    // then detached and a fresh worker is built, so the new query never runs on
                    // the old worker.
                    if (m_bw.IsBusy)
                    {
                        m_bw.CancelAsync();
                        //Potential deadlock
                        //ManualResetEvent.WaitOne blocking read will stop pick this event
                        ///<see cref="query_RunWorkerCompleted"/>
                        // We also cannot do synchronied CancellAsync
                        // this might be a backgound work with read: in query_DoWork
                        // and work: in query_RunWorkerCompleted
                        // this calll to QueryBackgroundWorker still blocks the message loop while bw is busy
                        // and query_RunWorkerCompled is never called.
                        // we have to do a workaround that we create a DoWork handler here, still unregister the handler
                        // in query_RunWorkerCompleted.
                        m_completedEvent?.WaitOne();
                        m_bw.DoWork -= query_DoWork;
                        InitializeBackgroundWorker();
                    }
                    else
                    {
                        // An idle worker may have left the AutoResetEvent signalled from its last
                        // run. Resetting it here keeps a later cancel-and-wait from returning
                        // before the new run finishes.
                        m_completedEvent?.Reset();
                    }
                }
                return m_bw;
            }
        }

        private void InitializeBackgroundWorker()
        {
            m_bw = new System.ComponentModel.BackgroundWorker();
            m_bw.WorkerSupportsCancellation = true;
            m_bw.DoWork += query_DoWork;
            m_bw.RunWorkerCompleted += query_RunWorkerCompleted;
        }

        //When user invoke the Query(s)
        // if the background thread is running, we wait for the 
        // cancellation to complete first.
        // so we control the completed event.
        private System.Threading.AutoResetEvent m_completedEvent = new System.Threading.AutoResetEvent(false);
        #endregion

        #region Event raising functions
        protected void query_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Query query = e.Argument as Query;
            var worker = sender as System.ComponentModel.BackgroundWorker;
            try
            {
                using (var backgroundWorkerCancellationSource = new BackgroundWorkerCancellationSource(worker))
                {
                    var auth = AuthorizationsManager.GetAuthorization(Uri);
                    Uri hostWebUri = Uri;
                    Uri api = General.AppendUriPath(hostWebUri, "_api/search/postquery");

                    // Items gathered from all pages are merged into a set, so any repeats are
                    // collapsed under QueryResultItem's equality.
                    HashSet<QueryResultItem> allItems = new HashSet<QueryResultItem>();
                    List<QueryResultItem> results = null;
                    // QueryResultItems stays null while the run is in progress, and also after a
                    // cancelled or failed run, because it is only assigned once every page is
                    // read.
                    QueryResultItems = null;
                    int startRow = 0;
                    int pageRowCount = 0;
                    // Pages are fetched until one comes back short of cRowLimit. For example, 250
                    // hits take three posts at startRow 0, 100 and 200, returning 100, 100 and 50
                    // rows. Exactly 200 hits need a third post that returns 0 rows.
                    do
                    {
                        string queryREST = query.ToRESTPostQueryText(hostWebUri, cRowLimit, startRow);
                        startRow = startRow + cRowLimit;
                        var searchQueryResult = Task.Run(async () =>
                        {
                            return await O365Comm.REST.IO.PostJsonAsync(auth, Uri, api, queryREST, null, backgroundWorkerCancellationSource.Token);
                        });
                        // GetResult rethrows the task's own exception, so a cancelled post
                        // reaches the OperationCanceledException handler below.
                        var postqueryJson = searchQueryResult.GetAwaiter().GetResult();
                        results = parseRESTQueryResult(postqueryJson, worker);

                        // Parsing stops early when cancellation is pending, so this throw discards
                        // the partial page instead of merging it.
                        backgroundWorkerCancellationSource.Token.ThrowIfCancellationRequested();
                        results.ForEach(item => allItems.Add(item));
                        pageRowCount = (results != null) ? results.Count() : 0;
                    } while (pageRowCount == cRowLimit);

                    backgroundWorkerCancellationSource.Cancel();
                    QueryResultItems = allItems.ToList();
                }
            }
            catch (OperationCanceledException)
            {
                //Cancelled already set to true, based on cancellation source by token's CancelationRequested
                e.Cancel = true;
                // A cancelled run sets mCancelled and leaves mSuccess untouched.
                mCancelled = true;
                return;
            }
            catch (System.Exception exception)
            {
                Logger.LogException(Uri, exception);
                // A failed run is logged and reported through mSuccess only. QueryCompleted still
                // fires.
                mSuccess = false;
                return;
            }
            finally
            {
                // This is set in finally so that a caller waiting in QueryBackgroundWorker wakes
                // after success, cancellation or a logged failure alike.
                m_completedEvent?.Set();
            }
        }
        /// <summary>
        /// make sure we are removing event handler so in next instantiation will not be invoked multiple times
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void query_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (sender is System.ComponentModel.BackgroundWorker)
            {
                System.ComponentModel.BackgroundWorker w = sender as System.ComponentModel.BackgroundWorker;
                //This is a workaround to create another DoWork event handler
                //since our QueryBackgroundWorker may not wait until thread finished to unregister
                //the DoWork method.
                if (m_bw != w)
                {
                    w.RunWorkerCompleted -= query_RunWorkerCompleted;
                }
            }
            notifyQuery();
        }
        #endregion

        #region Parsing query results
        protected List<QueryResultItem> parseRESTQueryResult(Dictionary<string, object> reply, System.ComponentModel.BackgroundWorker worker = null)
        {
            List<QueryResultItem> resultItems = new List<QueryResultItem>();
            // Any status other than OK fails the run: query_DoWork logs it and clears mSuccess.
            if ((reply["StatusCode"] as string) != System.Net.HttpStatusCode.OK.ToString())
            {
                throw new System.Net.Http.HttpRequestException("The search post answered " + reply["StatusCode"] + ".");
            }
            JObject jo = reply["json"] as JObject;
            // This path follows the verbose JSON layout of the postquery response. A missing node
            // throws here, and query_DoWork logs the exception.
            foreach (var jResult in jo["d"]["postquery"]["PrimaryQueryResult"]["RelevantResults"]["Table"]["Rows"]["results"])
            {
                if (worker != null && worker.CancellationPending)
                {
                    break;
                }
                resultItems.Add(new QueryResultItem(jResult));
            }
            return resultItems;
        }
        #endregion
        #region Constants
        /// <summary>
        /// The page size requested per post is also the full-page test that decides whether to
        /// fetch the next page.
        /// </summary>
        const int cRowLimit = 100; // default on sharepoint search is 10.
        public const string cOrderBy = "OrderBy";
        public const string cWhere = "Where";
        #endregion

    }
}

using System.Threading;
using System.Threading.Tasks;

namespace O365Comm.REST {
	/// <summary>
	/// Links a CancellationTokenSource to a BackgroundWorker, so that WebClients with a token from the token source are cancelled when the BackgroundWorker is
	/// </summary>
	public class BackgroundWorkerCancellationSource : System.IDisposable {
		/// <summary>Object that holds the task to cancel</summary>
		private System.ComponentModel.BackgroundWorker m_worker;

		
		/// <summary>Source of cancellation tokens</summary>
		private System.Threading.CancellationTokenSource m_cts;

		
		/// <summary>Task that periodically checks if the BackgroundWorker has been cancelled and if so, issues the same cancellation for the tokens that it has issued</summary>
		private System.Threading.Tasks.Task m_cancellationTask;


		/// <summary>
		/// Creates a CancellationTokenSource and starts a monitoring task which monitors the given BackgroundWorker to issue the cancellation request for CancellationTokens that this object issues
		/// </summary>
		/// <param name="backgroundWorker">BackgroundWorker to monitor</param>
		public BackgroundWorkerCancellationSource(System.ComponentModel.BackgroundWorker backgroundWorker) {
			if (backgroundWorker != null) {
				this.m_worker = backgroundWorker;
				this.m_cts = new System.Threading.CancellationTokenSource();

				// Polls every 25 ms because BackgroundWorker raises no event when cancellation is
				// requested.
				this.m_cancellationTask = System.Threading.Tasks.Task.Run(async () => {
					while (!this.m_cts.IsCancellationRequested) {
						if (this.m_worker.CancellationPending) {
							// After Cancel the loop condition is false, so the task ends normally
							// instead of through the delay throwing.
							this.m_cts.Cancel();
						} else {
							// Passing the token lets Cancel or Dispose end the wait at once; the
							// delay then throws and the task ends as cancelled.
							await Task.Delay(25, m_cts.Token).ConfigureAwait(false);
						}
					}
				});
			}
		}


		/// <summary>
		/// Cancellation token that is cancelled if the associated BackgroundWorker is cancelled
		/// </summary>
		public System.Threading.CancellationToken Token {
			get {
				// With no worker, callers get a token that never cancels.
				return (this.m_cts == null ? CancellationToken.None : this.m_cts.Token);
			}
		}


		/// <summary>
		/// Issues a cancellation to tokens that have been obtained from this object
		/// </summary>
		public void Cancel() {
			if (this.m_cts != null) { this.m_cts.Cancel(); }
		}


		/// <summary>
		/// Stops the monitoring task and releases managed resources
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing && this.m_cts != null) {
				// Stop the monitoring task, if it hasn't stopped yet
				if (!this.m_cancellationTask.IsCompleted) {
					this.m_cts.Cancel();
					try {
						this.m_cancellationTask.Wait();
					} catch { } // No need to handle task cancellation exception here because we are about to get rid of the cancellation source
				}

				// Release resources
				this.m_cts.Dispose();
				// Nulling the source makes a repeated Dispose do nothing and makes Token return
				// CancellationToken.None afterwards.
				this.m_cts = null;
				this.m_cancellationTask.Dispose();
				this.m_cancellationTask = null;
				this.m_worker = null;
			}
		}


		/// <summary>
		/// Implementation for IDisposable.Dispose
		/// </summary>
		public void Dispose() {
			this.Dispose(true);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using O365Comm.Utilities;
using O365Comm.REST;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace O365Comm.Connectors
{
	/// <summary>
	/// File in a SharePoint weblist
	/// </summary>
	public class File : Item
	{
		#region Constants
		/// <summary>
		/// SharePoint error code for a file that already exists at the target URL; CreateAsync
		/// rethrows it without logging, so callers can treat a name clash as an expected outcome.
		/// </summary>
		private const int cFileAlreadyExistsCode = (int)SPException.ErrorCodes.NameAlreadyExists;
		#endregion

		#region Public Constructor - Overloaded
		/// <summary>
		/// Create a new instance without initializing it. Calling a method that requires the File to be initialized
		/// may cause instability.
		/// </summary>
		/// <param name="container">The container using this object</param>
		/// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public File(IActivityReporter activityReporter, BaseConnector container)
			: base(activityReporter, container)
		{
		}

		/// <summary>
		/// Create a new instance and initialize with XmlNode
		/// </summary>
		/// <param name="container">The container using this object</param>
		/// <param name="node">The XmlNode defining this instance</param>
		/// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public File(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
			: base(activityReporter, container, node)
		{
		}

		/// <summary>
		/// Create a new instance and initialize with JObject
		/// </summary>
		/// <param name="container">The container using this object</param>
		/// <param name="jObject">The JObject defining this instance</param>
		/// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public File(IActivityReporter activityReporter, BaseConnector container, JObject jObject)
			: base(activityReporter, container, jObject)
		{
		}
		#endregion

		#region Internal methods
		/// <summary>
		/// Looks up one item by its UniqueId and returns the first match, or null when the query
		/// finds nothing; it is shared by file and folder creation.
		/// </summary>
		internal static async Task<Item> ReadItemByGuidAsync(CancellationToken cancellationToken, List list, string guid, string viewFields)
		{
			if (list == null)
			{
				throw new ArgumentNullException(nameof(list), "Argument can't be null!");
			}
			if (string.IsNullOrEmpty(guid))
			{
				throw new ArgumentException("Argument can't be empty!", nameof(guid));
			}

			Query query = new Query();
			// Falls back to a lookup on the item ID column when the list schema has no UniqueId
			// column.
			Columns.BaseColumn column = list.FindSchemaColumn("UniqueId", true) ?? new Columns.Lookup(cItemID);
			Predicate predicate = new Predicate(column, Predicate.Comparisons.Equals, guid);
			query.AddPredicate(Query.Conjunctions.Begin, predicate);
			// UniqueId is always requested so the returned item can be matched; with no viewFields
			// only UniqueId is fetched.
			viewFields = string.IsNullOrEmpty(viewFields) ? "UniqueId" : viewFields + ",UniqueId";
			RequestParams requestParams = new RequestParams()
			{
				Query = query,
				CustomViewFields = viewFields
			};
			List<Item> items = await list.ReadItemsAsync(cancellationToken, requestParams).ConfigureAwait(false);
			return items.FirstOrDefault();
		}
		#endregion

		/// <summary>
		/// Doubles single quotes for OData string literals before percent-encoding, so "it's"
		/// becomes "it''s" and is then encoded to "it%27%27s". A null src throws.
		/// </summary>
		public static string GetSafeString(string src, bool escapeSingleQuote = true) =>
			Uri.EscapeDataString(escapeSingleQuote ? src.Replace("'", "''") : src);
		
		#region Public Static Methods
		/// <summary>
		/// Create a new file in a list
		/// </summary>
		/// <param name="localPath">The local path of the existing file to be uploaded.</param>
		/// <param name="fileName">The file name of the new file.</param>
		/// <param name="list">The Reference for the weblist this file will belong to</param>
		/// <param name="parentFolder">
		/// The folder the file will be placed in when using a document library for this weblist.
		/// Null when not using a document library.
		/// </param>
		/// <param name="cancellationToken">The cancellationToken to breaking the task</param>
		/// <param name="viewFields">The ViewFields to get the information of the new created File for listing display</param>
		public static async Task<File> CreateAsync(string localPath, string fileName, List list,
			Item parentFolder, CancellationToken cancellationToken, string viewFields = null)
		{
			// Stays null on every failure path except a cancellation or a SharePoint error, both
			// of which propagate.
			File newFile = null;
			if (list != null && !string.IsNullOrEmpty(localPath) && !string.IsNullOrEmpty(fileName))
			{
				Authorization authorization = AuthorizationsManager.GetAuthorization(list.Uri);
				// Without a parent folder the file goes into the list's RootFolder; with one it
				// goes into that item's Folder.
				var rootFolderUriStr = parentFolder != null ? parentFolder.RestID : list.RestID;
				var rootFolderStr = parentFolder != null ? "Folder" : "RootFolder";
				// overwrite=false makes the server refuse an existing name instead of replacing
				// it. Quotes in the name are doubled to keep the URL literal intact.
				var apiUri = new Uri(Utilities.General.AppendUriPath(rootFolderUriStr, rootFolderStr + "/Files/"),
					"Add(overwrite=false,url='" + fileName.Replace("'", "''") + "')");
				try
				{
					// Opened for async reads and shared for reading, so other readers may keep the
					// local file open during upload.
					using (var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
					{
						XmlDocument xmlDocument =
							await IO.CreateAsync(authorization, list.Uri, apiUri, fileStream, "*", cancellationToken)
								.ConfigureAwait(false);
						if (xmlDocument != null)
						{
							IO.ThrowIfError(xmlDocument, apiUri);
							// The created file's UniqueId is read from the response, then the item
							// is reread so the result carries the requested view fields.
							string guid = IO.SelectSingleNode(xmlDocument, "//d:UniqueId")?.InnerText;
							if (!string.IsNullOrEmpty(guid))
							{
								Item item = await ReadItemByGuidAsync(cancellationToken, list, guid, viewFields).ConfigureAwait(false);
								newFile = item as File;
								if (newFile == null)
								{
									Logger.LogError(apiUri, "Unable to get info of created file.");
								}
							}
							else
							{
								Logger.LogError(apiUri, "Unable to get UniqueId of created file.");
							}
						}
						else
						{
							Logger.LogError(apiUri, "Response does not contain value!");
						}
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (SPException spe)
				{
					// Only a name clash skips logging; every SharePoint error is rethrown to the
					// caller.
					if (spe.SPCode != cFileAlreadyExistsCode)
					{
						Logger.LogException(spe);
					}
					throw spe;
				}
				catch (Exception e)
				{
					// Any other failure is logged and reported as a null result instead of an
					// exception.
					Logger.LogException(e);
					newFile = null;
				}
			}
			else
			{
				Logger.LogError("Create file operation can not be started.");
			}
			return newFile;
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Delete a File from the list using RecycleBin.
		/// </summary>
		/// <param name="cancellationToken">The cancellationToken to breaking the task</param>
		public async Task<bool> DeleteAsync(CancellationToken? cancellationToken = null)
		{
			bool res = false;
			// A file with no containing list cannot be deleted; the method returns false after
			// logging.
			if (ContainingList != null)
			{
				try
				{
					Authorization authorization = AuthorizationsManager.GetAuthorization(Uri);
					var apiUri = Utilities.General.AppendUriPath(RestID, "File");
					// The "*" argument is passed as the match value, so the delete does not depend
					// on a particular version of the file.
					res = await IO.DeleteAsync(authorization, Uri, apiUri, null, "*", cancellationToken ?? CancellationToken.None);
					if (!res)
					{
						Logger.LogError(apiUri, "Delete file operation failed.");
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					res = false;
				}
			}
			else
			{
				Logger.LogError("Delete file operation can not be started.");
			}
			return res;
		}

		/// <summary>
		/// Download contents of Item in list, and return them as stream.
		/// </summary>
		public async Task<Stream> DownloadStreamAsync(CancellationToken? cancellationToken = null)
		{
			Stream stream = null;
			List list = ContainingList;
			if (list != null)
			{
				try
				{
					var authorization = AuthorizationsManager.GetAuthorization(Uri);
					// Only access-token authorization uses the REST $value endpoint; other methods
					// download straight from the file's URL.
					Uri apiUri = authorization.Method != EmjAuthorizationMethod.AccessToken
						? FileUri
						: Utilities.General.AppendUriPath(RestID, "file/$value");
					stream = await IO.DownloadAsync(authorization, apiUri, "*", cancellationToken ?? CancellationToken.None);
					// A null stream or a seekable empty one counts as a failed download and yields
					// null. A non-seekable stream is returned untested.
					if (stream == null || (stream.CanSeek && (stream.Length == 0)))
					{
						stream?.Dispose();
						stream = null;
						Logger.LogError(FileUri, "Download file operation failed.");
					}
					else
					{
						return stream;
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (TimeoutException)
				{
					// Timeouts are rethrown so callers can tell them apart from other failures,
					// which are logged and give null.
					throw;
				}
				catch (Exception ex)
				{
					Logger.LogException(list.Uri, ex);
				}
			}
			else
			{
				Logger.LogError("Download file operation can not be started.");
			}
			return stream;
		}

		/// <summary>
		/// Update contents of Item in list, to reflect what is in localPath.
		/// </summary>
		/// <param name="localPath">The local path of the existing file to be uploaded.</param>
		public async Task<bool> UploadAsync(string localPath, CancellationToken? cancellationToken = null)
		{
			var res = false;
			List list = ContainingList;
			if (list != null)
			{
				try
				{
					// The local file is opened before authorization is fetched, so a missing path
					// fails into the catch and returns false.
					using (var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
					{
						Authorization authorization = AuthorizationsManager.GetAuthorization(Uri);
						Uri apiUri = Utilities.General.AppendUriPath(RestID, "file/$value");
						res = await IO.UploadAsync(authorization, Uri, apiUri, fileStream,
							"*", cancellationToken ?? CancellationToken.None);
						if (!res)
						{
							Logger.LogError(apiUri, "Upload file operation failed.");
						}
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Logger.LogException(list.Uri, ex);
					res = false;
				}
			}
			else
			{
				Logger.LogError("Upload file operation can not be started.");
			}
			return res;
		}

		/// <summary>
		/// Checkout the file if you need to edit it
		/// </summary>
		public async Task<bool> CheckoutAsync(CancellationToken? cancellationToken = null)
		{
			bool res = false;
			Authorization authorization = AuthorizationsManager.GetAuthorization(Uri);
			var apiUri = Utilities.General.AppendUriPath(RestID, "file/Checkout()");
			XmlDocument xmlDocument = await IO.PostAsync(authorization, Uri, apiUri, null, "*", cancellationToken ?? CancellationToken.None);
			if (xmlDocument != null)
			{
				// Server error text is logged first, then ThrowIfError may raise it; a null
				// response only gives false.
				string error = IO.GetErrorInfo(xmlDocument);
				if (!string.IsNullOrEmpty(error))
				{
					Logger.LogError(apiUri, error);
				}

				IO.ThrowIfError(xmlDocument, apiUri);
				res = true;
			}
			else
			{
				Logger.LogError(apiUri, "Checkout file operation failed.");
			}
			return res;
		}

		/// <summary>
		/// Check in the file if you no longer need to edit it
		/// </summary>
		public async Task<bool> CheckinAsync(string comment, string checkinType, CancellationToken? cancellationToken = null)
		{
			bool res = false;
			Authorization authorization = AuthorizationsManager.GetAuthorization(Uri);
			// The comment travels as the @a1 alias parameter, quoted and escaped by GetSafeString.
			// checkinType is inserted into the URL unchanged.
			var apiUri = Utilities.General.AppendUriPath(RestID, "file/Checkin(comment=@a1,checkintype=" + checkinType +
				")?@a1=%27" + GetSafeString(comment) + "%27");
			XmlDocument xmlDocument = await IO.PostAsync(authorization, Uri, apiUri, null, "*",
				cancellationToken ?? CancellationToken.None);
			if (xmlDocument != null)
			{
				string error = IO.GetErrorInfo(xmlDocument);
				if (!string.IsNullOrEmpty(error))
				{
					Logger.LogError(apiUri, error);
				}

				IO.ThrowIfError(xmlDocument, apiUri);
				res = true;
			}
			else
			{
				Logger.LogError(apiUri, "Checkin file operation failed.");
			}
			return res;
		}

		/// <summary>
		/// Cancel checkout the file if checked out
		/// </summary>
		public async Task<bool> CancelCheckoutAsync(CancellationToken? cancellationToken = null)
		{
			bool res = false;
			Authorization authorization = AuthorizationsManager.GetAuthorization(Uri);
			// This reverses a checkout and discards any changes made while the file was checked
			// out.
			var apiUri = Utilities.General.AppendUriPath(RestID, "file/UndoCheckout");
			XmlDocument xmlDocument = await IO.PostAsync(authorization, Uri, apiUri, null, "*",
				cancellationToken ?? CancellationToken.None);
			if (xmlDocument != null)
			{
				string error = IO.GetErrorInfo(xmlDocument);
				if (!string.IsNullOrEmpty(error))
				{
					Logger.LogError(apiUri, error);
				}

				IO.ThrowIfError(xmlDocument, apiUri);
				res = true;
			}
			else
			{
				Logger.LogError(apiUri, "Cancel Checkout file operation failed.");
			}
			return res;
		}
		#endregion
	}
}

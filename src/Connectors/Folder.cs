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
	/// Folder in a SharePoint weblist
	/// </summary>
	public class Folder : Item
	{
		#region Public Constructor - Overloaded
		/// <summary>
		/// Create a new instance without initializing it. Calling a method that requires the Folder to be initialized
		/// may cause instability.
		/// </summary>
		/// <param name="container">The container using this object</param>
		/// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public Folder(IActivityReporter activityReporter, BaseConnector container)
			: base(activityReporter, container)
		{ 
		}

		/// <summary>
		/// Create a new instance and initialize with XmlNode
		/// </summary>
		/// <param name="container">The container using this object</param>
		/// <param name="node">The XmlNode defining this instance</param>
		/// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public Folder(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
			: base(activityReporter, container, node)
		{
		}

		/// <summary>
		/// Create a new instance and initialize with JObject
		/// </summary>
		/// <param name="container">The container using this object</param>
		/// <param name="jObject">The JObject defining this instance</param>
		/// <seealso cref="O365Comm.Connectors.BaseConnector"/>
		public Folder(IActivityReporter activityReporter, BaseConnector container, JObject jObject)
			: base(activityReporter, container, jObject)
		{
		}
		#endregion

		#region Public Static Methods
		/// <summary>
		/// Create a new folder in a list
		/// </summary>
		/// <param name="folderName">The name of the new folder</param>
		/// <param name="list">The Reference for the weblist this folder will belong to</param>
		/// <param name="parentFolder">
		/// The folder the folder will be placed in when using a document library for this weblist.
		/// Null when not using a document library, or to create the folder in an existing one.
		/// </param>
		/// <param name="cancellationToken">The cancellationToken to breaking the task</param>
		/// <param name="viewFields">The ViewFields to get the information of the new created Folder for listing display</param>
		public static async Task<Folder> CreateAsync(
			string folderName, List list, Item parentFolder, CancellationToken cancellationToken, string viewFields = null)
		{
			Folder newFolder = null;
			if (list != null && !string.IsNullOrEmpty(folderName))
			{
				Authorization authorization = AuthorizationsManager.GetAuthorization(list.Uri);
				// Folders are created through the web-level folders collection, addressed by
				// server relative URL rather than through the parent item.
				var apiUri = Utilities.General.AppendUriPath(list.Uri, "_api/web/folders");
				// An existing item at the same path raises NameAlreadyExists before anything is
				// sent, giving the same result as the file clash code.
				if (await HasItemAsync(folderName, list, parentFolder, cancellationToken).ConfigureAwait(false))
				{
					throw new SPException("Destination already exists", SPException.ErrorCodes.NameAlreadyExists, apiUri);
				}

				try
				{
					// The new folder's path is its parent's server relative URL plus "/" plus the
					// name, for example "/sites/a/Docs" + "/" + "New" gives "/sites/a/Docs/New".
					string serverRelativeUrl = (parentFolder != null ?
						parentFolder.ServerRelativeUrl :
						list.ServerRelativeUrl) + "/" + folderName;
					JObject jObject = new JObject();
					// The __metadata type is required by the verbose JSON format to identify the
					// entity being created.
					jObject.Add("__metadata", new JObject(new JProperty("type", cMetaDataTypeFolder)));
					jObject.Add(cServerRelativeUrl, serverRelativeUrl);

					XmlDocument xmlDocument = await IO.CreateAsync(authorization,
						list.Uri, apiUri, jObject.ToString(), null, cancellationToken).ConfigureAwait(false);
					if (xmlDocument != null)
					{
						IO.ThrowIfError(xmlDocument, apiUri);
						string guid = IO.SelectSingleNode(xmlDocument, "//d:UniqueId")?.InnerText;
						if (!string.IsNullOrEmpty(guid))
						{
							// The created item is reread by UniqueId; if the result is not a
							// Folder, null is returned and an error is logged.
							Item item = await File.ReadItemByGuidAsync(cancellationToken, list, guid, viewFields).ConfigureAwait(false);
							newFolder = item as Folder;
							if (newFolder == null)
							{
								Logger.LogError(apiUri, "Unable to get info of created folder.");
							}
						}
						else
						{
							Logger.LogError(apiUri, "Unable to get UniqueId of created folder.");
						}
					}
					else
					{
						Logger.LogError(apiUri, "Create folder operation failed.");
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (SPException spe)
				{
					// Unlike file creation, every SharePoint error here is logged before it is
					// rethrown.
					Logger.LogException(spe);
					throw spe;
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					newFolder = null;
				}
			}
			else
			{
				Logger.LogError("Create folder operation can not be started.");
			}
			return newFolder;
		}

		/// <summary>
		/// Delete a folder from the list using RecycleBin.
		/// </summary>
		public async Task<bool> DeleteAsync(CancellationToken? cancellationToken = null)
		{
			bool res = false;
			List list = ContainingList;
			if (list != null)
			{
				try
				{
					Authorization authorization = AuthorizationsManager.GetAuthorization(list.Uri);
					var apiUri = Utilities.General.AppendUriPath(RestID, "Folder");
					// Sends the delete to the folder resource under the item; a false result is
					// logged and returned.
					res = await IO.DeleteAsync(authorization, Uri, apiUri, null, "*", cancellationToken ?? CancellationToken.None);
					if (!res)
					{
						Logger.LogError(apiUri, "Delete folder operation failed.");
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
				Logger.LogError("Can not start delete folder operation.");
			}
			return res;
		}
		#endregion

		/// <summary>
		/// Reports whether an item already sits at the path built like CreateAsync's. Any error
		/// other than cancellation counts as not found, so the create then goes ahead.
		/// </summary>
		private static async Task<bool> HasItemAsync(string itemName, List list, Item parentFolder, CancellationToken cancellationToken)
		{
			bool found = false;
			try
			{
				var path = (parentFolder != null ? parentFolder.ServerRelativeUrl :
					list.ServerRelativeUrl) + "/" + itemName;
				Query query = new Query();
				Columns.BaseColumn column = list.FindSchemaColumn(cFileRef, true) ?? new Columns.Lookup(cFileRef);
				query.AddPredicate(Query.Conjunctions.Begin,
					new Predicate(column, Predicate.Comparisons.Equals, path));
				RequestParams requestParams = new RequestParams()
				{
					Query = query
				};
				var items = await list.ReadItemsAsync(cancellationToken, requestParams).ConfigureAwait(false);
				// The query result is checked again by exact file reference, so the answer never
				// rests on the query filter alone.
				found = List.FindItemByFileReference(items, path) != null;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
			}
			return found;
		}
	}
}

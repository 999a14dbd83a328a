/*
 * Downloads the files behind a tree of list items into a local folder and turns folder items into
 * subdirectories. The public entry point hands off to a recursive method. For each item, that
 * method either fetches the file contents through the getfilebyserverrelativeurl REST endpoint and
 * writes them to disk, or recurses into the item's sub items with a child path. Every target path
 * is checked against the current base folder before anything is written or recursed into. A
 * rejected path skips only that item and sets the result to false. Any other exception ends the
 * pass and returns false, while cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.REST;
using O365Comm.Utilities;

namespace O365Comm.Connectors
{
	/// <summary>
	/// Download the files of list items, including those in sub folders, to a local path.
	/// </summary>
	public static class Imaging
	{
		#region Public methods
		/// <summary>
		/// Download all the files of the items and their sub items to the specified local
		/// path. Returns false if the operation failed.
		/// </summary>
		/// <param name="localPath">The path to download the files to.</param>
		/// <param name="items">The collection of Item holding the files to download.</param>
		/// <returns>True when successful; false otherwise.</returns>
		public static async Task<bool> DownloadImagesAsync(Uri listUri, string localPath, IEnumerable<Item> items, CancellationToken cancellationToken)
		{
			return await DownloadAsync(listUri, localPath, items, cancellationToken).ConfigureAwait(false);
		}

		#endregion

		private static async Task<bool> DownloadAsync(Uri listUri, string path, IEnumerable<Item> items, CancellationToken cancellationToken)
		{
			// A blank path or a null or empty item collection counts as failure.
			if (string.IsNullOrEmpty(path) || !(items?.Any() ?? false))
			{
				return false;
			}

			bool result = true;
			try
			{
				// The directory is created only when the first non-empty file is about to be
				// written, so a folder without downloadable content leaves no empty directory.
				bool directoryCreated = false;
				foreach (Item item in items)
				{
					if (!item.CanContainSubItems)
					{
						REST.Authorization authorization = AuthorizationsManager.GetAuthorization(listUri);
						// Single quotes are doubled inside the quoted URL literal, so a name like
						// it's.doc is sent as it''s.doc.
						Uri apiUri = new Uri(listUri, "_api/web/getfilebyserverrelativeurl('" + item.ServerRelativeUrl?.Replace("'", "''") + "')/$value");
						using (Stream dataStream = await IO.DownloadAsync(
							authorization, apiUri, "*", cancellationToken).ConfigureAwait(false))
						{
							// An empty seekable stream is skipped without changing the result. A
							// non-seekable stream can't report its length, so it is copied anyway.
							if (dataStream != null && (!dataStream.CanSeek || (dataStream.Length > 0)))
							{
								string filePath = Path.Combine(path, item.FileName ?? string.Empty);
								// A name such as ..\x that resolves outside the base folder is
								// refused instead of written.
								if (!IsInsideFolder(path, filePath))
								{
									Logger.LogError("File name points outside the download folder: " + item.FileName);
									result = false;
									continue;
								}
								if (!directoryCreated)
								{
									Directory.CreateDirectory(path);
									directoryCreated = true;
								}
								using (var fileStream = new FileStream(filePath, FileMode.Create,
									FileAccess.Write, FileShare.None, 4096, true))
								{
									await dataStream.CopyToAsync(fileStream, 4096, cancellationToken).ConfigureAwait(false);
								}
							}
						}
					}
					else if (item.SubItems.Count > 0)
					{
						var dir = FileUtilities.RemoveInvalidPathSymbols(Path.Combine(path, item.FileName ?? string.Empty));
						if (!IsInsideFolder(path, dir))
						{
							Logger.LogError("Folder name points outside the download folder: " + item.FileName);
							result = false;
							continue;
						}
						// The &= keeps the result false once any subtree has failed.
						result &= await DownloadAsync(listUri, dir, item.SubItems, cancellationToken).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				result = false;
			}
			return result;
		}

		private static bool IsInsideFolder(string basePath, string candidatePath)
		{
			// The trailing separator stops a sibling from matching, so C:\Out accepts C:\Out\a but
			// rejects C:\Outside\a. The comparison ignores case.
			string baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				+ Path.DirectorySeparatorChar;
			string candidateFull = Path.GetFullPath(candidatePath);
			return candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
	}
}

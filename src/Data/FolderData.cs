using O365Comm.Columns;
using O365Comm.Connectors;
using System.Collections.Generic;

namespace O365Comm.Data {
	/// <summary>
	/// Data for DocumentLibrary Folders
	/// </summary>
	public class FolderData : BaseData{
		public FolderData(Folder spItem) : base(spItem) { }

		public const string cFolderObjType = "FSObjType";

		/// <inheritdoc/>
		/// <remarks>the Title Column in the response always has the name of the folder so rename it to 'BaseName'</remarks>
		protected override SortedList<BaseColumn, object> buildDataColumns() {
			SortedList<BaseColumn, object> data = base.buildDataColumns();

			// The description entry from the base is dropped before the name is added, so folders
			// never write a description.
			removeDescription(data);
			if(mSPItem.Schema.ContainsKey(cBaseName)) {
				// The schema column is reused when present so the key matches the site's own
				// column definition; otherwise a plain text column is made.
				data.Add(mSPItem.Schema[cBaseName], DisplayName);
			} else {
				data.Add(new SingleText(cBaseName), DisplayName);
			}

			//Folder Type
			if(mSPItem.Schema.ContainsKey(cFolderObjType)) {
				// FSObjType is always written as "1", marking the item as a folder rather than a
				// file.
				data.Add(mSPItem.Schema[cFolderObjType], "1");
			} else {
				data.Add(new SingleText(cFolderObjType), "1");
			}

			return data;
		}
	}
}

using O365Comm.Columns;
using O365Comm.Connectors;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace O365Comm.Data {
	/// <summary>
	/// The editable data of a list item: its display name and description, read from the item
	/// when built, changed by the caller and written back to the item by WriteAsync.
	/// Subclasses add their own columns to RequiredColumnNames and buildDataColumns.
	/// </summary>
	public class BaseData {
		/// <summary>
		/// The name of a file or folder without its extension (the column that renames it).
		/// </summary>
		public const string cBaseName = "BaseName";
		/// <summary>
		/// Where a generic item keeps its description: "Body", as in the Task, Announcement and
		/// Discussion content types. The list's own DescriptionColumnName is used instead when
		/// its schema has that column.
		/// </summary>
		public const string cDescription = "Body";

		protected Item mSPItem;

		/// <summary>The display name as read from the item by build.</summary>
		private string mReadDisplayName;

		protected BaseData() { }

		public BaseData(Item spItem) {
			mSPItem = spItem;
			build();
		}

		/// <summary>
		/// The columns a generic item needs: Title and the description. Each call builds a new
		/// list, which subclasses extend or trim.
		/// </summary>
		public virtual List<string> RequiredColumnNames {
			get {
				return new List<string> { "Title", cDescription };
			}
		}

		/// <summary>
		/// The item's display name; a FolderData writes a new one back as the folder's name.
		/// </summary>
		public string DisplayName { get; set; }

		public string Description { get; set; }

		/// <summary>
		/// The description as the server holds it: the raw value of the description column.
		/// </summary>
		public virtual string RawDescription => rawValue(descriptionColumnName());

		public bool DescriptionModified => Description != RawDescription;

		/// <summary>
		/// Writes the changed values back to the item (Item.WriteAsync). Nothing is sent when
		/// nothing changed, or when there is no item: the result is then null. On success the
		/// data follows the re-read item that the write returns.
		/// </summary>
		public async Task<Item> WriteAsync(CancellationToken cancellationToken) {
			if(mSPItem == null) { return null; }

			SortedList<BaseColumn, object> data = buildDataColumns();
			// A FolderData lists the name whether or not it changed, and the item entry holds no
			// BaseName to compare it with: an unchanged name is not sent.
			if(DisplayName == mReadDisplayName) { removeColumns(data, cBaseName); }
			if(data.Count == 0) { return null; }

			Item item = await mSPItem.WriteAsync(data, cancellationToken).ConfigureAwait(false);
			if(item != null) {
				mSPItem = item;
				build();
			}
			return item;
		}

		/// <summary>
		/// Reads the values from the item.
		/// </summary>
		protected virtual void build() {
			Description = RawDescription;
			DisplayName = mSPItem.ToString();
			mReadDisplayName = DisplayName;
		}

		/// <summary>
		/// The changed values keyed by the item's schema columns: the description, when it was
		/// modified and the list has the column.
		/// </summary>
		protected virtual SortedList<BaseColumn, object> buildDataColumns() {
			SortedList<BaseColumn, object> data = new SortedList<BaseColumn, object>();
			if(DescriptionModified) { setValue(data, descriptionColumnName(), Description); }
			return data;
		}

		/// <summary>
		/// Removes the description's entry, whatever column keys it: the one named cDescription
		/// or the list's DescriptionColumnName.
		/// </summary>
		protected void removeDescription(SortedList<BaseColumn, object> data) {
			removeColumns(data, cDescription, mSPItem.ContainingList?.DescriptionColumnName);
		}

		/// <summary>
		/// Removes the entries whose column has one of the names.
		/// </summary>
		private protected static void removeColumns(SortedList<BaseColumn, object> data, params string[] names) {
			foreach(BaseColumn key in data.Keys.Where(k => names.Contains(k.Name)).ToList()) {
				data.Remove(key);
			}
		}

		/// <summary>
		/// Sets the value of the item's schema column of that name, when the list has it.
		/// </summary>
		private protected void setValue(SortedList<BaseColumn, object> data, string columnName, string value) {
			BaseColumn column = findColumn(columnName);
			if(column != null) { data[column] = value; }
		}

		/// <summary>
		/// The item's schema column of that name (the list may also know it by another name).
		/// </summary>
		private protected BaseColumn findColumn(string columnName) {
			return mSPItem.ContainingList?.FindSchemaColumn(columnName, true);
		}

		/// <summary>
		/// The raw value of the column (through its entity name when the schema has it).
		/// </summary>
		private protected string rawValue(string columnName) {
			return mSPItem.GetAttributeValue(mSPItem.ColumnNameToEntityName(columnName), true);
		}

		/// <summary>
		/// The column that holds the description: the list's DescriptionColumnName, else
		/// cDescription; of the two, the first that the list's schema has.
		/// </summary>
		private string descriptionColumnName() {
			string listColumnName = mSPItem.ContainingList?.DescriptionColumnName ?? cDescription;
			return (findColumn(listColumnName) == null && findColumn(cDescription) != null) ? cDescription : listColumnName;
		}
	}
}

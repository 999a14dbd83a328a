using O365Comm.Columns;
using O365Comm.Connectors;
using System.Collections.Generic;

namespace O365Comm.Data {
	/// <summary>
	/// The editable data of a task: the generic item's data and its status.
	/// </summary>
	public class TaskData : BaseData {
		public TaskData(Item spItem) : base(spItem) { }

		/// <summary>The task status column (a Choice)</summary>
		public const string cStatus = "Status";
		/// <summary>The category column; the same in tasks and issues</summary>
		public const string cCategory = "Category";

		/// <inheritdoc/>
		public override List<string> RequiredColumnNames {
			get {
				List<string> retVal = base.RequiredColumnNames;
				retVal.Add(cStatus);
				return retVal;
			}
		}

		public string Status { get; set; }

		/// <summary>
		/// The status as the server holds it: the raw value of the status column.
		/// </summary>
		public virtual string RawStatus => rawValue(cStatus);

		public bool StatusModified => Status != RawStatus;

		/// <summary>
		/// The choices of the status column; empty when the list has no Choice column of that
		/// name.
		/// </summary>
		public virtual List<string> Statuses => (findColumn(cStatus) as Choice)?.Choices ?? new List<string>();

		protected override void build() {
			base.build();
			Status = RawStatus;
		}

		/// <summary>
		/// The generic item's changed values and the status, when it was modified and the list
		/// has the column.
		/// </summary>
		protected override SortedList<BaseColumn, object> buildDataColumns() {
			SortedList<BaseColumn, object> data = base.buildDataColumns();
			if(StatusModified) { setValue(data, cStatus, Status); }
			return data;
		}

		/// <summary>
		/// Removes the status's entry (the column named cStatus).
		/// </summary>
		protected void removeStatus(SortedList<BaseColumn, object> data) {
			removeColumns(data, cStatus);
		}
	}
}

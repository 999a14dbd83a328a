/*
 * Adapts task item handling to issue lists, whose description and status sit in other columns than
 * those of a task. The description comes from the containing list's description column when one is
 * named, else from 'Comment'. build loads Category along with the inherited values, and
 * buildDataColumns writes back only the changed description, status and category values.
 */
using O365Comm.Columns;
using O365Comm.Connectors;
using System.Collections.Generic;

namespace O365Comm.Data {
	public class IssuesData : TaskData {
		public IssuesData(Item spItem) : base(spItem) { }

		public const string cDescription = "Comment";
		public const string cStatus = "IssueStatus";

		private static readonly string[] cBaseIssueColumns = new string[] { "Attachments", cDescription, cStatus, cCategory };

		public override List<string> RequiredColumnNames {
			get {
				List<string> retVal = base.RequiredColumnNames;

				// base column names for Issues are not the same as for a Generic Item
				retVal.Remove(BaseData.cDescription);
				// Drops the inherited description and status names so that only the issue names
				// below are requested.
				retVal.Remove(TaskData.cStatus);

				// now add the base issue names
				foreach(string s in cBaseIssueColumns) {
					if(s != cDescription) {
						retVal.Add(s);
					} else {
						// With no item or containing list, the description column falls back to
						// 'Comment'.
						retVal.Add(mSPItem?.ContainingList?.DescriptionColumnName ?? cDescription);
					}
				}
				return retVal;
			}
		}

		/// <summary>Issues store the description in the list's description column, else 'Comment'</summary>
		public override string RawDescription => mSPItem.GetAttributeValue(mSPItem.ContainingList?.DescriptionColumnName ?? cDescription, true);

		/// <summary>TaskStatus column is 'IssueStatus' for issues</summary>
		public override List<string> Statuses {
			get {
				List<string> retVal = new List<string>();
				// Comparing to true treats a missing item or schema as an absent column, giving an
				// empty list, and a status column that is not a choice column also gives none.
				if(mSPItem?.Schema?.TryGetValue(cStatus, out BaseColumn col) == true) {
					if(col is Choice) {
						retVal = (col as Choice).Choices;
					}
				}
				return retVal;
			}
		}
		
		public override string RawStatus => mSPItem.GetAttributeValue(cStatus, true);

		public bool CategoryModified => Category != RawCategory;
		
		private string RawCategory => mSPItem.GetAttributeValue(cCategory, true);
		public string Category { get; set; }

		protected override void build() {
			// Without an item nothing is loaded, so Category stays null.
			if(mSPItem == null) { return; }
			base.build();

			// category is the same between Issues and task
			Category = RawCategory;
		}

		protected override SortedList<BaseColumn, object> buildDataColumns() {
			SortedList<BaseColumn, object> data = base.buildDataColumns();

			removeDescription(data);
			removeStatus(data);

			

			// Columns that are not in the schema are skipped rather than added.
			System.Action<string, string> addIfInSchema = (string columnName, string columnData) => {
				if(mSPItem.Schema.TryGetValue(columnName, out BaseColumn column)) {
					data.Add(column, columnData);
				}
			};

			if(DescriptionModified) {
				string descCol = mSPItem.ContainingList?.DescriptionColumnName ?? cDescription;
				addIfInSchema(descCol, Description);
			}

			if(StatusModified) {
				addIfInSchema(cStatus, Status);
			}

			if(CategoryModified) {
				addIfInSchema(cCategory, Category);
			}

			return data;
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using O365Comm.Connectors;

namespace O365Comm.Data
{
	/// <summary>
	/// With SharePoint, Discussions are a type of list element with name and description known as 
	/// subject and body
	///
	/// Base columns come from Attachments,Title,Subject,Body,
	/// 
	/// </summary>
	public class DiscussionData : BaseData
	{

		public readonly string[] cBaseDiscussionColumns = new string[]
			{"Attachments",
				"Title",
				"Subject",
				"Body",
			};

		public const string cSubject = "Subject";
		public const string cBody = "Body";

		/// <summary>
		/// Each call builds a new list: the base columns followed by this type's columns, with no
		/// removal of duplicates.
		/// </summary>
		public override List<string>  RequiredColumnNames
		{
			get
			{
				var columns = new List<string>(base.RequiredColumnNames);
				foreach(var column in cBaseDiscussionColumns)
				{
					columns.Add(column);
				}
				return columns;
			}
	}

	}
}

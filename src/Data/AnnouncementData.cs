using System.Collections.Generic;
using System.Linq;

namespace O365Comm.Data
{
	/// <summary>
	/// With SharePoint, Announcements are a type of list element with title, body, and expires
	///
	/// Base columns come from Attachments,Title,Body,Expires
	/// </summary>
	public class AnnouncementData : BaseData
	{

		public readonly string[] cBaseCalendarColumns = new string[]
			{"Attachments",
				"Title",
				"Body",
				"Expires"
			};

		public const string cTitle = "Title";
		public const string cDescription = "Body";
        public const string cExpires = "Expires";

		/// <summary>
		/// Each call builds a new list: the base columns followed by this type's columns, with no
		/// removal of duplicates.
		/// </summary>
		public override List<string>  RequiredColumnNames
		{
			get
			{
				var columns = new List<string>(base.RequiredColumnNames);
				foreach(var column in cBaseCalendarColumns)
				{
					columns.Add(column);
				}
				return columns;
			}
	}

	}
}

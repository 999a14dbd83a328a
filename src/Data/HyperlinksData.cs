/*
 * Holds list item data for a links list, naming its URL and comments columns.
 */
using O365Comm.Connectors;
using O365Comm.Columns;

namespace O365Comm.Data {
	public class HyperlinksData : BaseData {
		public HyperlinksData(Item spItem) : base(spItem) {}

		public const string cUrl = "URL";
		public const string cDescription = "Comments";
	}
}

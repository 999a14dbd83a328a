/*
 * Carries optional request settings, with each Has flag telling whether its setting was supplied.
 */
namespace O365Comm.Connectors
{
	public class RequestParams
	{
		public string FolderName { get; set; } = string.Empty;
		public string ViewId { get; set; } = string.Empty;
		public string CustomViewFields { get; set; } = string.Empty;
		public Query Query { get; set; }

		public bool HasFolderName
		{
			// Null and empty both count as unset, so the empty default means absent.
			get => !string.IsNullOrEmpty(FolderName);
		}

		public bool HasViewId
		{
			get => !string.IsNullOrEmpty(ViewId);
		}

		public bool HasCustomViewFields
		{
			get => !string.IsNullOrEmpty(CustomViewFields);
		}

		public bool HasQuery
		{
			// Query has no default, so it starts null and unset.
			get => Query != null;
		}
	}
}

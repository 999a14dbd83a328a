namespace O365Comm.Connectors
{
	/// <summary>
	/// Summary description for QueryOptions.
	/// The query options supplies all noncaml options to request to
	/// perform a query.  
	/// </summary>
	public class QueryOptions
	{
		public QueryOptions()
		{
		}
		/// <summary>
		/// This property allows us to dictate that datetimes should be
		/// returned in universal time -or- local time.  Recommend that you mark
		/// this true if you don't need conversions or can take the performance
		/// hit of extra processing to do the conversion.
		/// </summary>
		public bool DateInUtc
		{
			get
			{
				return mDateInUtc;
			}
		}
		/// <summary>
		/// Has no setter, so it is always true for now.
		/// </summary>
		bool mDateInUtc = true;

		/// <summary>
		/// Note: We often get the query options externally.  But this doesn't imply
		/// that we will get a whole query that can run right away.
		/// </summary>
		public string ToCaml()
		{
			string query = @"";
			return query;
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using O365Comm.Connectors;
using O365Comm.Columns;
using O365Comm.Utilities;
namespace O365Comm.Data
{
	/// <summary>
	/// Instead of the connectors knowing everything about the data classes,
	/// we shall use this class to provide the connectors with the necessary
	/// method to build classes from any data that a connector can exctract
	/// form a list.
	/// </summary>
	public class Factory
	{
		public static BaseData ToClass(Item item) 
		{
			// The indexer on KeyValuePairs is used directly, so a row without a ContentType entry
			// fails here instead of returning null.
			var contentType = item.KeyValuePairs["ContentType"];
			// Only Task rows become TaskData; any other type gives null, so callers must test for
			// null.
			if( contentType == Query.cContentTypeTask)
				return new TaskData(item);
			return null;
		}
		/// <summary>
		/// This method is used to convert a row from list into a data type.
		/// It was designed to be called from the SPConnector ToListItem.  
		/// Note that ToListItem will pass the row collection as a set of Columns/objects.
		/// </summary>
		public static BaseData ToClass(List container, SortedList<BaseColumn,object> keyValuePairs)
		{
			SingleText column = new SingleText("ContentType");
			// The item is built with a null first argument, and the container and column values
			// are passed through as they are.
			return Factory.ToClass(new Item(null,container,keyValuePairs));
		}

		/// <summary>
		/// This method is used to convert a row from list into a data type.
		/// It was designed to be called from the SPConnector ToListItem.  
		/// Note in this version that ToListItem will pass the row collection as a set of Columns/strings,
		/// ie primitive version.
		/// </summary>
		public static BaseData ToClass(List container, SortedList<string,string> keyValuePairs)
		{
			// Same as the overload above, but the row is passed as column names and plain strings.
			return Factory.ToClass(new Item(null,container,keyValuePairs));
		}

	}
}

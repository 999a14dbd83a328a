using System.Xml;
using O365Comm.Utilities;
using Newtonsoft.Json.Linq;


namespace O365Comm.Connectors
{
	/// <summary>
	/// Builds entries and connectors from server replies and connector XML definitions.
	/// </summary>
	public class Factory
	{

		//
		// --------------------------------------------------------------------
		//	Constants

		public const string cBaseConnector = "BaseConnector";
		public const string cItemConnector = "ItemConnector";
		public const string cSchema = "Schema";
		public const string cQuery = "Query";
		public const string cSharePoint = "SharePoint";
	

	
		//
		// --------------------------------------------------------------------
		//	Public Methods

		/// <summary>
		/// Used by query connector to make Item objects.
		/// </summary>
		/// <param name="list">the list to which the item belongs</param>
		/// <param name="nodeEntry">xml node containing properties of Item</param>
		/// <returns>new Item object</returns>
         public static Item CreateItem(List list, XmlNode nodeEntry)
		{
			Item item = null;
			if (nodeEntry != null)
			{
                string xPath = ".//d:FSObjType";
                // An absent or empty FSObjType yields a plain Item, the value "1" a Folder, and
                // any other value a File.
                string value = BaseConnector.findXmlValue(nodeEntry, xPath);
                if (string.IsNullOrEmpty(value))
                {
                    item = new Item(list.ActivityReporter, list, nodeEntry);
                }
                else if (value == "1")
                {
                    item = new Folder(list.ActivityReporter, list, nodeEntry);
                }
                else
                {
                    item = new File(list.ActivityReporter, list, nodeEntry);
                }
			}
			return item;
		}


        /// <summary>
        /// The JSON form differs from the XML one: only "0" makes a File, while a missing field or
        /// any value other than "0" or "1" makes a plain Item.
        /// </summary>
        public static Item CreateItem(List list, JObject jNode)
        {
            Item item = null;
            // A null node gives null, so callers must check the result before use.
            if (jNode is null)
            {
                return item;
            }
            var field = jNode.Property("FSObjType")?.Value.ToString();

            if (field == "1")
            {
                item = new Folder(list.ActivityReporter, list, jNode);
            }
            else if (field == "0")
            {
                item = new File(list.ActivityReporter, list, jNode);
            }
            else
            {
                item = new Item(list.ActivityReporter, list, jNode);
            }
            

            return item;
        }



		/// <summary>
		/// used to create connector asociated with an Item.  A connector creates hyperlinks
		/// that are associated with an item.
		/// </summary>
		/// <param name="activityReporter"></param>
		/// <param name="container">container, which maybe another connector, or an Item</param>
		/// <param name="node">xml representation of the connector</param>
		/// <returns>new connector object</returns>
        public static BaseConnector CreateConnector(IActivityReporter activityReporter, BaseConnector container, XmlNode node)
        {
            // Only a root named BaseConnector is accepted; any other root is logged and gives
            // null.
            if (node.Name != cBaseConnector)
            {
                Logger.LogError("top level node is not named BaseConnector");
                return null;
            }
            XmlNode nodeFirstChild = node.FirstChild;
            if (nodeFirstChild == null)
            {
                Logger.LogError("node's first child is null");
                return null;
            }

			// itemConnector
			if (nodeFirstChild.Name == cItemConnector)
			{
				return new Item(activityReporter, container, node);
			}

			// An unrecognised connector type gives null without logging.
			return null;
		}

        /// <summary>
        /// The string must be well-formed XML, since LoadXml throws on bad input and nothing here
        /// catches it.
        /// </summary>
        public static BaseConnector CreateConnector(IActivityReporter activityReporter, BaseConnector container, string connectorXml)
        {
            var xDoc = new XmlDocument();
            xDoc.LoadXml(connectorXml);

            return CreateConnector(activityReporter, container, xDoc.DocumentElement);
        }


	}
}

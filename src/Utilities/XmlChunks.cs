/*
 * Miscellaneous CAML chunks for modular assembly
 */
namespace O365Comm.Utilities
{
    /// <summary>
    /// Chunks of XML / CAML for client-side batching
    /// </summary>
    public class XmlChunks
    {
        /// <summary>
        /// Standard XML target for SharePoint batches
        /// </summary>
        public const string cXMLMarker = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>
        /// Standard XML target for SharePoint batches
        /// </summary>
        public const string cCAMLOpenBatch = "<Batch OnError=\"Continue\" PreCalc=\"TRUE\" ListVersion=\"0\" ViewName=\"{0}\">";

        /// <summary>
        /// Standard XML target for SharePoint batches
        /// </summary>
        public const string cCAMLOpenBatchPath = "<Batch OnError=\"Continue\" PreCalc=\"TRUE\" ListVersion=\"0\" ViewName=\"{0}\" RootFolder=\"{1}\">";

        /// <summary>
        /// X-ref string for a method (record) entry in SharePoint batch XML
        /// </summary>
        public const string cCAMLOpenMethod = "<Method ID=\"{0}\" Cmd=\"{1}\">";

        /// <summary>
        /// Close X-ref string for a method (record) entry in SharePoint batch XML
        /// </summary>
        public const string cCAMLCloseMethod = "</Method>";

        /// <summary>
        /// Close X-ref string for a method (record) entry in SharePoint batch XML
        /// </summary>
        public const string cCAMLCloseBatch = "</Batch>";

        /// <summary>
        /// New command to pass in a method open 
        /// </summary>
        public const string cCAMLCreate = "New";

        /// <summary>
        /// Delete command to pass in a method open 
        /// </summary>
        public const string cCAMLDelete = "Delete";

        /// <summary>
        /// Update command to pass in a method open 
        /// </summary>
        public const string cCAMLUpdate = "Update";

        /// <summary>
        /// Add a CAML update field
        /// </summary>
        public const string cCAMLUpdateField = "<Field Name=\"{0}\">{1}</Field>";

        /// <summary>
        /// Add a field to an SPList Web service SOAP query
        /// </summary>
        public const string cCAMLField = "<FieldRef Name='{0}' />";

        /// <summary>
        /// Standard XML for a simple static lookup
        /// </summary>
        public const string cCAMLGetItem = "<Where><Eq><FieldRef Name='ID' /><Value Type='Integer'>{0}</Value></Eq></Where>";

        /// <summary>
        /// Add a JSON update field
        /// </summary>
        /// <remarks>Parameters are name, value as string</remarks>
        public const string cJsonUpdateField = "'{0}': '{1}'";

        /// <summary>
        /// Add a JSON update field
        /// </summary>
        /// <remarks>Parameters are name, value as object</remarks>
        public const string cJsonUpdateObject = "'{0}': {1}";

        /// <summary>
        /// Add a JSON null update clause
        /// </summary>
        public const string cJsonUpdateNull = "'{0}': null";


        /// <summary>
        /// Email clause
        /// </summary>
        public const string cUserEmail = "<User Email='{0}'/>";

        /// <summary>
        /// Use the SharePoint content proxy default properties
        /// </summary>
        public const string cDefaultProperties = "DEFAULTPROPERTIES";

        /// <summary>
        /// T-SQL embedded in a query to get the document or list items and properties
        /// associated with a search.
        /// </summary>
        public const string cMSSQLFTBegin = "SELECT Size, Rank, Path, ContentType, Title, Description, Write FROM portal..scope() WHERE";

        /// <summary>
        /// T-SQL embedded in a query to get the document or list items and properties
        /// associated with a search. Version for SharePoint Server 2010.
        /// </summary>
        public const string cMSSQLFT2010Begin = "SELECT Size, Rank, Path, Title, Description from Scope() WHERE";

        /// <summary>
        /// Comment to add at the end of a FT query to send back a malformed response for parse
        /// </summary>
        public const string cMSSQLFTEnd = " ORDER BY \"RANK\" DESC --";

        /// <summary>
        /// Comment to add at the end of a FT query to send back a malformed response for parse. 2010 version
        /// </summary>
        public const string cMSSQLFT2010End = "";

        /// <summary>
        /// Microsoft Search Response
        /// </summary>
        public const string cMicrosoftSearchReponse = "urn:Microsoft.Search.Response";


        /// <summary>
        /// Microsoft Search Response
        /// </summary>
        public const string cMicrosoftSearchResponseDocument = "urn:Microsoft.Search.Response.Document";


        /// <summary>
        /// Microsoft "REST" Search Response
        /// </summary>
        /// <remarks>Actually Atom/AtomPub/ODATA-like protocol</remarks>
        public const string cMicrosoftRESTSearchReponse = "urn:Microsoft.Search.Response";


        /// <summary>
        /// Microsoft "REST" Search Response
        /// </summary>
        /// <remarks>Actually Atom/AtomPub/ODATA-like protocol</remarks>
        public const string cMicrosoftRESTSearchResponseDocument = "http://schemas.microsoft.com/ado/2007/08/dataservices";

        /// <summary>
        /// Contents uses by FQL
        /// </summary>
        public const string cPresetPropertiesAndSort = "<Properties><Property name=\"ContentType\" /><Property name=\"Rank\" /><Property name=\"Title\" /><Property name=\"Author\" /><Property name=\"Size\" /><Property name=\"Path\" /><Property name=\"Description\" /></Properties><SortByProperties><SortByProperty name=\"Rank\" direction=\"Descending\" order=\"1\"/></SortByProperties>";
    }
}

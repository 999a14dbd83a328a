using System.Collections.Generic;
using O365Comm.Connectors;
using O365Comm.Columns;

namespace O365Comm.Data {
	/// <summary>
	/// Data for List items in a Picture Library
	/// </summary>
	public class ImagingData : BaseData {
		public ImagingData(Item spItem) : base(spItem) { }

		/// <summary>Where the description is stored. Not from schema but hardcoded.</summary>
		/// <remarks>could not find atom/xml version. JSON reader is insensitive to Atom navigation attributes</remarks>
		public const string cDescription = "Description";
		// this column doesn't appeark on the OWA list display but does show up on the decoded url
		public const string cKeywords = "Keywords";
		/// <summary>
		/// "_x0020_" is the encoded space in the internal column name, so this is the "File Type"
		/// column.
		/// </summary>
		public const string cFileType = "File_x0020_Type";
		public const string cImageCreateDate = "ImageCreateDate";
		/// <summary>
		/// The picture library columns; they are appended after the base
		/// columns, and cBaseName may already be among them.
		/// </summary>
		private readonly string[] cBaseImagingColumns = new string[] { cBaseName, cDescription, cFileType, cImageCreateDate };


		/// <inheritdoc/>
		public override List<string> RequiredColumnNames {
			get {
				List<string> retVal = base.RequiredColumnNames;

				// now add the picture library names
				foreach(string s in cBaseImagingColumns) {
					retVal.Add(s);
				}

				return retVal;
			}
		}
		
	}
}

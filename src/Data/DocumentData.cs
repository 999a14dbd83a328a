using System;
using System.Collections.Generic;
using O365Comm.Columns;
using O365Comm.Connectors;
using System.IO;

namespace O365Comm.Data {
	/// <summary>
	/// metadata for a document (File) in a document library (List)
	/// </summary>
	/// <remarks>
	/// in the ItemSchemaCom the Id is static for a given site. It does not correspond to a specific item
	/// This class attempts to provide a way to determine the Id attribute of a document from the List.Read request 
	/// with Document as the Scope and DatesInUtc as the Options parameter.
	/// 
	/// the FileRef is the location on the Sharepoint Site
	/// </remarks>
	public class DocumentData : BaseData {
		public DocumentData(Item spItem) : base(spItem) { }

		/// <summary>
		/// flat column name for the user doing the checkout
		/// </summary>
		/// <remarks>
		/// not a lookup column
		/// </remarks>
		public const string cCheckoutUser = "CheckoutUser";
		/// <summary>
		/// FSObjType is listed literally here and also as cFSObjType below; both name the same
		/// column.
		/// </summary>
		public readonly string[] cBaseDocumentColumns = new string[] { cBaseName, cCheckoutUser, "FSObjType" };

		// a server relative uri for the file  starting with the '/'
		//NOTE: this same data is in the item.Path. Not sure if there are any behavioral changes between the item.Path and FileRef
		public const string cFileRef = "FileRef";
		// Just the file name +Extension
		public const string cFileLeafRef = "FileLeafRef";

		public const string cDocIcon = "DocIcon";
		public const string cFSObjType = "FSObjType";
		
		/// <inheritdoc/>
		public override List<string> RequiredColumnNames {
			get {
				// Entries are appended to the list returned by the base property, so the result
				// contains the base columns first.
				List<string> retVal = base.RequiredColumnNames;
				foreach(string columnName in cBaseDocumentColumns) {
					retVal.Add(columnName);
				}
				return retVal;
			}
		}

		/// <summary>
		/// Determines the file type of the document from the DocIcon column or the file extension
		/// </summary>
		/// <remarks>
		///   The DocIcon attribute holds the file type.
		///   Otherwise parse the file name or the File reference
		/// Also for Onedrive Liststyle they use Name instead of FileReference
		/// </remarks>
		public static string GetFileExtension(Item item) {
			//this is not definitive enough
			string fileType = string.Empty;
			
			// The DocIcon column wins even when its value is empty; the file name and FileRef are
			// only consulted when the column is absent.
			if(item.KeyValuePairs.TryGetValue(cDocIcon, out ColumnData colData)) {
				fileType = colData.Value;
			} else if(!string.IsNullOrEmpty(item.FileName)) {
				// Path.GetExtension returns the dot, which is trimmed, so "report.docx" gives
				// "docx"; a name without a dot gives an empty string.
				fileType = Path.GetExtension(item.FileName).TrimStart(new char[] { '.' });
			} else if (!string.IsNullOrEmpty(item.FileReference)) {
				fileType = Path.GetExtension(item.FileReference).TrimStart(new char[] { '.' });
			}
			return fileType;
		}

		/// <summary>
		/// FileName without path
		/// </summary>
		public static string GetFileName(Item item) {
			string filePath = GetFileReference(item);
			// FileRef is server relative, so "/sites/a/Docs/report.docx" yields "report.docx"
			// here.
			int lastSlash = filePath.LastIndexOf("/");
			// if not found include everything
			if(lastSlash != -1) {
				return filePath.Substring(lastSlash + 1);
			} else {
				return filePath;
			}
		}

		/// <summary>
		/// attribute value for the FileRef value
		/// </summary>
		public static string GetFileReference(Item item) {
			return item.GetAttributeValue(DocumentData.cFileRef, true);
		}

		/// <summary>
		/// Gets the folder (directory) containing the document.
		/// Without the trailing /
		/// </summary>
		public static string GetParentFileReference(Item item) {
			string filePath = GetFileReference(item);
			// A slash at index 0 is not cut, so "/report.docx" is returned whole rather than
			// becoming an empty folder; "/sites/a/Docs/x.docx" gives "/sites/a/Docs".
			int lastSlash = filePath.LastIndexOf('/');
			// if not found include everything
			if(lastSlash > 0) {
				filePath = filePath.Substring(0, lastSlash);
			}
			return filePath;
		}

	}
}

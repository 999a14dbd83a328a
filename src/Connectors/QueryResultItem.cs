/*
 * Holds one search result row as four display strings read from the row's Key and Value cells. Any
 * cell whose key isn't Title, Description, Path or FileExtension is ignored. A missing or null
 * value leaves its property as an empty string. Equality compares all four strings, and the hash
 * combines the same four, so items that are equal hash alike in sets and dictionaries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace O365Comm.Connectors
{
	public class QueryResultItem : IEquatable<QueryResultItem>
	{
		#region Constants
		private const string cTitle = "Title";
		private const string cFileExt = "FileExtension";
		private const string cDescription = "Description";
		private const string cPath = "Path";
		private const string cValue = "Value";
		#endregion

		#region Public Properties
		public string DisplayName { get; protected set; } = string.Empty;

		public string Description { get; protected set; } = string.Empty;

		public string FileExtension { get; protected set; } = string.Empty;

		public string Url { get; protected set; } = string.Empty;
		#endregion

		#region Public Constructor
		public QueryResultItem(JToken jt)
		{
			// The token must hold a Cells object with a results array, and each entry needs a Key.
			IEnumerable<JToken> cells = jt["Cells"]["results"];
			foreach (JToken item in cells)
			{
				switch (item["Key"].ToString())
				{
					case cTitle:
						// A null Value becomes empty, which keeps DisplayName non-null for
						// ToString and Equals.
						DisplayName = item.Value<string>(cValue) ?? string.Empty;
						break;
					case cDescription:
						Description = item.Value<string>(cValue) ?? string.Empty;
						break;
					case cPath:
						Url = item.Value<string>(cValue) ?? string.Empty;
						break;
					case cFileExt:
						FileExtension = item.Value<string>(cValue) ?? string.Empty;
						break;
				}
			}
		}
		#endregion

		#region Public Methods
		public override string ToString()
		{
			return DisplayName + " (" + Url + ")";
		}

		#endregion

		#region Overrides

		public override bool Equals(object obj)
		{
			return Equals(obj as QueryResultItem);
		}

		public bool Equals(QueryResultItem other)
		{
			// A null argument gives false, and the same reference gives true without comparing
			// fields.
			bool res = other != null;
			if (res && !ReferenceEquals(this, other))
			{
				res = DisplayName == other.DisplayName && Description == other.Description
					&& FileExtension == other.FileExtension && Url == other.Url;
			}
			return res;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// The unchecked block lets the multiplications wrap around instead of throwing.
				// Each field is folded in a fixed order, and a null field adds 0.
				int hash = 999331 * 946669;
				hash = hash + (DisplayName?.GetHashCode() ?? 0);
				hash = (hash * 946669) + (Description?.GetHashCode() ?? 0);
				hash = (hash * 946669) + (FileExtension?.GetHashCode() ?? 0);
				hash = (hash * 946669) + (Url?.GetHashCode() ?? 0);
				return hash;
			}
		}
		#endregion
	}
}

// Stand-in for a SharePoint server, used to run the O365Comm library here: the search service
// (_api/search/postquery). It evaluates the part of KQL that Query.ToRESTPostQueryText writes
// (free terms, all of which must match, a trailing * for a prefix; title restrictions title:X,
// title:X*, title:*X* and title<>X) over the items and files of every list, keeps the rows under
// the Path refinement filters, and pages them by StartRow/RowLimit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SharePointServer
{
    internal sealed class SearchEngine
    {
        private sealed class Doc
        {
            public string Title, Path, Description, Extension, FileName, Body;
        }

        private static readonly HashSet<string> TextExtensions = new HashSet<string> { "txt", "csv", "md", "xml", "json", "htm", "html" };
        private readonly Model m;
        private readonly Entities en;

        public SearchEngine(Model model, Entities entities) { m = model; en = entities; }

        private IEnumerable<Doc> Docs()
        {
            // Rows come out in list order and then by item id, with no ranking, whereas SharePoint
            // search sorts by relevance rank by default. Every list is read whatever the calling
            // user may see, whereas SharePoint trims search results to what the user is allowed to
            // open.
            foreach (var l in m.Lists)
                foreach (var it in l.Items.Where(i => !i.IsFolder).OrderBy(i => i.Id))
                {
                    string title = m.Text(l, it, "Title");
                    var url = l.Fields.FirstOrDefault(f => f.Type == "URL");
                    if (title.Length == 0 && url != null && it.Values.TryGetValue(url.Name, out var u)) title = (string)u["Description"];
                    if (title.Length == 0 && l.IsLibrary) title = m.Text(l, it, "BaseName");
                    var body = new StringBuilder();
                    foreach (var f in l.Fields.Where(f => !f.Flag("Hidden") && (f.Type == "Text" || f.Type == "Note" || f.Type == "Choice" || f.Type == "MultiChoice" || f.Type == "URL")))
                        body.Append(m.Text(l, it, f.Name)).Append(' ');
                    if (l.IsLibrary && it.Content != null && TextExtensions.Contains(it.Extension.ToLowerInvariant()))
                        body.Append(Encoding.UTF8.GetString(it.Content));
                    var note = l.Fields.FirstOrDefault(f => f.Type == "Note" && !f.Flag("Hidden"));
                    yield return new Doc
                    {
                        Title = title,
                        Path = l.IsLibrary ? en.AbsoluteUrl(it.FileRef) : en.DisplayFormUrl(l, it),
                        Description = note == null ? null : m.Text(l, it, note.Name),
                        Extension = l.IsLibrary ? it.Extension : null,
                        FileName = l.IsLibrary ? it.Leaf : string.Empty,
                        Body = body.ToString()
                    };
                }
        }

        /// <summary>A free term: a word of the text, or with a trailing * the start of one.</summary>
        private static bool WordMatch(string text, string term)
        {
            bool prefix = term.EndsWith("*");
            term = term.TrimEnd('*');
            if (term.Length == 0) return true;
            return Regex.Split(text, "[^\\p{L}\\p{N}]+").Any(w => prefix ? w.StartsWith(term, StringComparison.OrdinalIgnoreCase)
                                                                        : w.Equals(term, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TokenMatch(Doc d, string token)
        {
            var r = Regex.Match(token, "^title(:|<>)(.*)$", RegexOptions.IgnoreCase);
            if (!r.Success) return WordMatch(d.Title + " " + d.FileName + " " + d.Body, token);
            string x = r.Groups[2].Value;
            if (r.Groups[1].Value == "<>") return !d.Title.Equals(x, StringComparison.OrdinalIgnoreCase);
            if (x.StartsWith("*") && x.EndsWith("*") && x.Length > 1)
                return d.Title.IndexOf(x.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0;
            if (x.EndsWith("*")) return d.Title.StartsWith(x.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);
            return d.Title.Equals(x, StringComparison.OrdinalIgnoreCase) || WordMatch(d.Title, x);
        }

        /// <summary>Runs one query and answers the verbose JSON body of postquery.</summary>
        public JObject Run(string queryText, string template, int startRow, int rowLimit, IEnumerable<string> refiners)
        {
            string q = string.IsNullOrWhiteSpace(template) ? queryText ?? string.Empty : template.Replace("{searchterms}", queryText ?? string.Empty);
            var tokens = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var prefixes = new List<string>();
            foreach (var f in refiners)
            {
                var r = Regex.Match(f, "^Path:\\(\"([^\"]*)\\*\"\\)$");
                // A refinement filter in any other form is dropped without notice in this stub,
                // whereas SharePoint applies it.
                if (r.Success) prefixes.Add(r.Groups[1].Value);
            }
            var all = tokens.Length == 0 ? new List<Doc>() : Docs().Where(d => tokens.All(t => TokenMatch(d, t))).ToList();
            if (prefixes.Count > 0)
                all = all.Where(d => prefixes.Any(p => d.Path.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
            var page = all.Skip(startRow).Take(rowLimit).ToList();
            var rows = new JArray();
            foreach (var d in page)
            {
                // Only these four cells are returned, whatever properties the request selects,
                // whereas SharePoint returns the selected managed properties. The RelevantResults
                // object here also lacks the RowCount and TotalRows values that SharePoint
                // includes.
                var cells = new JArray
                {
                    Cell("Title", d.Title),
                    Cell("Path", d.Path),
                    Cell("Description", d.Description),
                    Cell("FileExtension", d.Extension),
                };
                rows.Add(new JObject(Meta("SP.SimpleDataRow"), new JProperty("Cells", new JObject(new JProperty("results", cells)))));
            }
            var relevant = new JObject(
                Meta("Microsoft.Office.Server.Search.REST.RelevantResults"),
                new JProperty("Table", new JObject(Meta("SP.SimpleDataTable"), new JProperty("Rows", new JObject(new JProperty("results", rows))))));
            var result = new JObject(
                Meta("Microsoft.Office.Server.Search.REST.SearchResult"),
                new JProperty("PrimaryQueryResult", new JObject(
                    Meta("Microsoft.Office.Server.Search.REST.QueryResult"),
                    new JProperty("RelevantResults", relevant))));
            return new JObject(new JProperty("d", new JObject(new JProperty("postquery", result))));
        }

        private static JProperty Meta(string type)
        {
            return new JProperty("__metadata", new JObject(new JProperty("type", type)));
        }

        private static JObject Cell(string key, string value)
        {
            return new JObject(Meta("SP.KeyValue"), new JProperty("Key", key), new JProperty("Value", value));
        }
    }
}

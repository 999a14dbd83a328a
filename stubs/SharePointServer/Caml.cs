// Stand-in for a SharePoint server, used to run the O365Comm library here: evaluates the CAML of
// a getitems request (View Scope, Query/Where with And/Or nesting, the comparison elements that
// Predicate writes, OrderBy, RowLimit) over a list's in-memory items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SharePointServer
{
    internal sealed class Caml
    {
        private enum Mode { Text, Number, Date, Bool, Id }

        private readonly Model m;
        private readonly ListData l;

        private Caml(Model model, ListData list) { m = model; l = list; }

        private static SpError Bad(string message)
        {
            return new SpError(400, SpError.BadRequest, message);
        }

        /// <summary>The items of the list that the view XML selects, in its order.</summary>
        public static List<ItemData> Run(Model m, ListData l, string viewXml, string folderUrl)
        {
            var view = XElement.Parse(viewXml);
            var c = new Caml(m, l);
            var query = view.Element("Query");
            var where = query.Element("Where")?.Elements().FirstOrDefault();
            var orderBy = query.Element("OrderBy");

            string folder = string.IsNullOrEmpty(folderUrl) ? l.RootUrl : folderUrl.TrimEnd('/');
            if (!m.FolderExists(l, folder)) return new List<ItemData>();

            IEnumerable<ItemData> items;
            // A Scope of FilesOnly takes the default branch here, so subfolders of the folder are
            // returned as well, whereas SharePoint returns only the files for that scope.
            switch (((string)view.Attribute("Scope") ?? string.Empty).ToLowerInvariant())
            {
                case "recursive": items = l.Items.Where(i => !i.IsFolder && Model.AtOrUnder(i.Dir, folder)); break;
                case "recursiveall": items = l.Items.Where(i => Model.AtOrUnder(i.Dir, folder)); break;
                default: items = l.Items.Where(i => Model.SamePath(i.Dir, folder)); break;
            }
            if (where != null) items = items.Where(i => c.Eval(where, i));
            var result = items.OrderBy(i => i.Id).ToList();
            if (orderBy != null)
            {
                IOrderedEnumerable<ItemData> sorted = null;
                foreach (var fr in orderBy.Elements("FieldRef"))
                {
                    string name = c.Resolve(fr);
                    bool desc = string.Equals((string)fr.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<ItemData, object> key = i => c.SortKey(name, i);
                    if (sorted == null) sorted = desc ? result.OrderByDescending(key, KeyComparer.Instance) : result.OrderBy(key, KeyComparer.Instance);
                    else sorted = desc ? sorted.ThenByDescending(key, KeyComparer.Instance) : sorted.ThenBy(key, KeyComparer.Instance);
                }
                if (sorted != null) result = sorted.ThenBy(i => i.Id).ToList();
            }
            var limit = view.Element("RowLimit");
            if (limit != null && int.TryParse(limit.Value.Trim(), out int n) && n > 0 && result.Count > n)
                result = result.GetRange(0, n);
            return result;
        }

        /// <summary>The internal name a FieldRef points at; unknown fields are an error, as on SharePoint.</summary>
        private string Resolve(XElement fieldRef)
        {
            string name = (string)fieldRef.Attribute("Name");
            var field = name == null ? null : l.Field(name);
            if (field == null && !Model.Special.Contains(name ?? string.Empty))
                throw new SpError(400, "-2130575340, Microsoft.SharePoint.SPException",
                    "One or more field types are not installed properly. Go to the list settings page to delete these fields.");
            return field?.Name ?? name;
        }

        private bool IsPrincipalOrLookup(string name)
        {
            return name == "Author" || name == "Editor" || name == "CheckoutUser" || (l.Field(name)?.IsPersonOrLookup ?? false);
        }

        private bool Eval(XElement e, ItemData it)
        {
            string op = e.Name.LocalName;
            if (op == "And") return e.Elements().All(x => Eval(x, it));
            if (op == "Or") return e.Elements().Any(x => Eval(x, it));

            var fr = e.Element("FieldRef");
            string name = Resolve(fr);
            if (op == "IsNull" || op == "IsNotNull")
            {
                object raw = m.Raw(l, it, name);
                bool empty = raw == null || (raw is string s && s.Length == 0) || (raw is System.Collections.ICollection col && col.Count == 0);
                return op == "IsNull" ? empty : !empty;
            }

            var v = e.Element("Value");
            bool lookupId = string.Equals((string)fr.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            Mode mode = op == "Contains" || op == "BeginsWith" ? Mode.Text : ModeOf(v, name, lookupId);
            var mine = ItemValues(name, it, mode);
            object target = Target(v, mode);
            bool includeTime = string.Equals((string)v.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
            Func<object, int> cmp = x => CompareValues(x, target, mode, includeTime);
            switch (op)
            {
                case "Eq": return mine.Any(x => cmp(x) == 0);
                case "Neq": return !mine.Any(x => cmp(x) == 0);
                case "Gt": return mine.Any(x => cmp(x) > 0);
                case "Geq": return mine.Any(x => cmp(x) >= 0);
                case "Lt": return mine.Any(x => cmp(x) < 0);
                case "Leq": return mine.Any(x => cmp(x) <= 0);
                case "Contains": return mine.Any(x => ((string)x).IndexOf((string)target, StringComparison.OrdinalIgnoreCase) >= 0);
                case "BeginsWith": return mine.Any(x => ((string)x).StartsWith((string)target, StringComparison.OrdinalIgnoreCase));
            }
            // Elements that SharePoint evaluates but this code does not, such as In, Includes,
            // NotIncludes, DateRangesOverlap and Membership, end here in a 400 error.
            throw Bad("Unsupported CAML element <" + op + ">.");
        }

        private Mode ModeOf(XElement value, string name, bool lookupId)
        {
            if (lookupId && IsPrincipalOrLookup(name)) return Mode.Id;
            switch ((string)value.Attribute("Type"))
            {
                case "DateTime": return Mode.Date;
                case "Number": case "Integer": case "Counter": case "Currency": return Mode.Number;
                case "Boolean": return Mode.Bool;
                default: return Mode.Text;
            }
        }

        private static object Target(XElement v, Mode mode)
        {
            // Only the literal text of Value is read, so a Today element inside it, which
            // SharePoint turns into the current date, is not recognized here.
            string text = v.Value.Trim();
            switch (mode)
            {
                case Mode.Id:
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) throw Bad("'" + text + "' is not a lookup id.");
                    return id;
                case Mode.Number:
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) throw Bad("'" + text + "' is not a number.");
                    return d;
                case Mode.Bool:
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
                case Mode.Date:
                    try { return Model.ParseDate(text).Value; }
                    catch (FormatException) { throw Bad("'" + text + "' is not a date."); }
                default:
                    return text;
            }
        }

        private List<object> ItemValues(string name, ItemData it, Mode mode)
        {
            object raw = m.Raw(l, it, name);
            var result = new List<object>();
            if (raw == null) return result;
            if (mode == Mode.Id)
            {
                if (raw is List<int> ids) result.AddRange(ids.Cast<object>());
                else if (raw is int i) result.Add(i);
                return result;
            }
            if (IsPrincipalOrLookup(name))
            {
                var f = l.Field(name);
                var ids = raw as List<int> ?? new List<int> { (int)raw };
                foreach (var id in ids)
                {
                    string t = m.LookupText(f, id);
                    if (mode == Mode.Text) result.Add(t);
                    else if (mode == Mode.Number) result.Add((double)id);
                }
                return result;
            }
            var list = raw is List<string> many ? many.Cast<object>().ToList() : new List<object> { raw };
            foreach (var x in list)
            {
                switch (mode)
                {
                    case Mode.Number:
                        if (x is int n) result.Add((double)n);
                        else if (x is double d) result.Add(d);
                        else if (x is bool b) result.Add(b ? 1.0 : 0.0);
                        else if (double.TryParse(x.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) result.Add(p);
                        break;
                    case Mode.Date:
                        if (x is DateTime dt) result.Add(dt);
                        else if (DateTime.TryParse(x.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime pd)) result.Add(pd);
                        break;
                    case Mode.Bool:
                        if (x is bool bb) result.Add(bb);
                        else if (x is int ni) result.Add(ni != 0);
                        break;
                    default:
                        result.Add(ToText(x));
                        break;
                }
            }
            return result;
        }

        private static string ToText(object x)
        {
            if (x is DateTime d) return Model.Iso(d);
            if (x is double n) return Model.Num(n);
            if (x is bool b) return b ? "1" : "0";
            if (x is Newtonsoft.Json.Linq.JObject url) return (string)url["Url"];
            return Convert.ToString(x, CultureInfo.InvariantCulture);
        }

        private static int CompareValues(object mine, object target, Mode mode, bool includeTime)
        {
            switch (mode)
            {
                case Mode.Number: return ((double)mine).CompareTo((double)target);
                case Mode.Id: return ((int)mine).CompareTo((int)target);
                case Mode.Bool: return ((bool)mine).CompareTo((bool)target);
                case Mode.Date:
                    var a = (DateTime)mine; var b = (DateTime)target;
                    return includeTime ? a.CompareTo(b) : a.Date.CompareTo(b.Date);
                default: return string.Compare((string)mine, (string)target, StringComparison.OrdinalIgnoreCase);
            }
        }

        private object SortKey(string name, ItemData it)
        {
            object raw = m.Raw(l, it, name);
            if (raw == null) return null;
            if (IsPrincipalOrLookup(name)) return m.Text(l, it, name);
            if (raw is int i) return (double)i;
            if (raw is double || raw is DateTime || raw is bool) return raw;
            if (raw is List<string> many) return string.Join("; ", many);
            return ToText(raw);
        }

        private sealed class KeyComparer : IComparer<object>
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

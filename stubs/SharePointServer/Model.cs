// Stand-in for a SharePoint server, used to run the O365Comm library here: the in-memory site
// (users, groups, lists, fields, views, items, files and folders) loaded from the JSON data file,
// and the tokens of the OAuth2 sign-in service stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointServer
{
    internal sealed class UserData
    {
        public int Id;
        public string Title, Email, LoginName;
        public bool IsGroup;
    }

    internal sealed class TokenData
    {
        public string Token;
        public int UserId;
        public DateTime ExpiresOn = DateTime.MaxValue;
        public bool Used;
    }

    internal sealed class ContentTypeData
    {
        public string Name, StringId;
    }

    internal sealed class ViewData
    {
        public Guid Id;
        public string Title, ViewQuery, Url;
        public bool DefaultView;
        public int Scope;
        public List<string> ViewFields = new List<string>();
    }

    internal sealed class FieldData
    {
        public string Name, Title, Type;
        public JObject Props;

        public bool Has(string key) { return Props[key] != null && Props[key].Type != JTokenType.Null; }
        public bool Flag(string key) { var t = Props[key]; return t != null && t.Type == JTokenType.Boolean && (bool)t; }
        public string Str(string key) { var t = Props[key]; return t == null || t.Type == JTokenType.Null ? null : t.ToString(); }
        public Guid Id { get { return Has("Id") ? Guid.Parse(Str("Id")) : Model.NameGuid("field:" + Name); } }
        public bool IsUser { get { return Type == "User" || Type == "UserMulti"; } }
        public bool IsLookup { get { return (Type == "Lookup" || Type == "LookupMulti") && !Model.Special.Contains(Name); } }
        public bool IsMulti { get { return Type.EndsWith("Multi") || Flag("AllowMultipleValues"); } }
        public bool IsPersonOrLookup { get { return (IsUser || IsLookup) && !Model.Special.Contains(Name); } }
        public List<string> Choices
        {
            get { return Props["Choices"] is JArray a ? a.Select(x => x.ToString()).ToList() : new List<string>(); }
        }
    }

    internal sealed class ItemData
    {
        public int Id, FSObjType, AuthorId, EditorId, Version = 1;
        public int? CheckoutUserId;
        public Guid UniqueId;
        public string Dir, Leaf, ContentType, PermMask = "0x7fffffffffffffff";
        public byte[] Content;
        public DateTime Created, Modified;
        public List<string> Attachments = new List<string>();
        public Dictionary<string, JToken> Values = new Dictionary<string, JToken>();

        public string FileRef { get { return Dir + "/" + Leaf; } }
        public bool IsFolder { get { return FSObjType == 1; } }
        public string Extension
        {
            get { int p = Leaf.LastIndexOf('.'); return FSObjType == 1 || p < 0 ? string.Empty : Leaf.Substring(p + 1); }
        }
    }

    internal sealed class ListData
    {
        public Guid Id, RootFolderId;
        public string Title, Url, ItemType;
        public int BaseTemplate, BaseType, NextId = 1;
        public DateTime Created;
        public List<FieldData> Fields = new List<FieldData>();
        public List<ViewData> Views = new List<ViewData>();
        public List<ContentTypeData> ContentTypes = new List<ContentTypeData>();
        public List<ItemData> Items = new List<ItemData>();
        public string RootUrl;

        public bool IsLibrary { get { return BaseType == 1; } }

        public FieldData Field(string name)
        {
            return Fields.FirstOrDefault(f => f.Name == name)
                ?? Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ItemData Item(int id) { return Items.FirstOrDefault(i => i.Id == id); }

        public ContentTypeData CT(string name)
        {
            return ContentTypes.FirstOrDefault(c => c.Name == name) ?? ContentTypes.FirstOrDefault();
        }

        public string ContentTypeId(ItemData it)
        {
            return (CT(it.ContentType)?.StringId ?? "0x01") + "00" + Id.ToString("N").ToUpperInvariant();
        }
    }

    /// <summary>The whole site. Every access happens under the server's lock.</summary>
    internal sealed class Model
    {
        public static readonly HashSet<string> Special = new HashSet<string>
        {
            "ID", "FileRef", "FileDirRef", "FileLeafRef", "FSObjType", "File_x0020_Size", "UniqueId", "GUID",
            "ContentType", "ContentTypeId", "Created", "Modified", "Author", "Editor", "CheckoutUser", "Attachments",
            "LinkTitle", "LinkTitleNoMenu", "LinkFilename", "LinkFilenameNoMenu", "DocIcon", "BaseName", "File_x0020_Type"
        };

        public Guid WebId;
        public string Title, Description, ServerRelativeUrl, TenantId;
        public int DefaultUserId;
        public DateTime Created;
        public List<UserData> Users = new List<UserData>();
        public List<UserData> Groups = new List<UserData>();
        public List<TokenData> AccessTokens = new List<TokenData>();
        public List<TokenData> RefreshTokens = new List<TokenData>();
        public List<ListData> Lists = new List<ListData>();
        public Dictionary<string, DateTime> Digests = new Dictionary<string, DateTime>();

        /// <summary>
        /// Derives a fixed GUID from the MD5 hash of the name, so the same name gives the same id
        /// on every load, while SharePoint assigns new random GUIDs.
        /// </summary>
        public static Guid NameGuid(string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        public UserData Principal(int id)
        {
            return Users.FirstOrDefault(u => u.Id == id) ?? Groups.FirstOrDefault(g => g.Id == id);
        }

        public ListData ListByTitle(string title)
        {
            return Lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public static bool SamePath(string a, string b)
        {
            return string.Equals(a?.TrimEnd('/'), b?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether path is the folder or lies below it.</summary>
        public static bool AtOrUnder(string path, string folder)
        {
            return SamePath(path, folder) || path.StartsWith(folder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The list whose root folder holds the path (or is the path).</summary>
        public ListData ListOfPath(string path)
        {
            return Lists.OrderByDescending(l => l.RootUrl.Length)
                .FirstOrDefault(l => AtOrUnder(path, l.RootUrl));
        }

        public ItemData ItemByUrl(ListData l, string path)
        {
            return l?.Items.FirstOrDefault(i => SamePath(i.FileRef, path));
        }

        /// <summary>Whether path is the root folder of l or one of its folder items.</summary>
        public bool FolderExists(ListData l, string path)
        {
            return SamePath(l.RootUrl, path) || l.Items.Any(i => i.IsFolder && SamePath(i.FileRef, path));
        }

        #region loading

        public static Model Load(string file)
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            var root = JsonConvert.DeserializeObject<JObject>(System.IO.File.ReadAllText(file), settings);
            var m = new Model
            {
                Title = (string)root["title"],
                Description = (string)root["description"] ?? string.Empty,
                ServerRelativeUrl = "/" + ((string)root["serverRelativeUrl"]).Trim('/'),
                WebId = Guid.Parse((string)root["webId"]),
                TenantId = (string)root["tenantId"],
                DefaultUserId = (int)root["defaultUserId"],
                Created = ParseDate((string)root["created"]) ?? DateTime.UtcNow,
            };
            foreach (var u in (JArray)root["users"])
                m.Users.Add(new UserData
                {
                    Id = (int)u["id"], Title = (string)u["title"], Email = (string)u["email"] ?? string.Empty,
                    LoginName = (string)u["loginName"]
                });
            foreach (var g in (JArray)root["groups"])
                m.Groups.Add(new UserData
                {
                    Id = (int)g["id"], Title = (string)g["title"], Email = (string)g["email"] ?? string.Empty,
                    LoginName = (string)g["title"], IsGroup = true
                });
            foreach (var t in (JArray)root["tokens"]["access"])
                m.AccessTokens.Add(new TokenData
                {
                    Token = (string)t["token"], UserId = (int)t["userId"],
                    ExpiresOn = ParseDate((string)t["expiresOn"]) ?? DateTime.MaxValue
                });
            foreach (var t in (JArray)root["tokens"]["refresh"])
                m.RefreshTokens.Add(new TokenData { Token = (string)t["token"], UserId = (int)t["userId"] });

            var common = (JArray)root["commonFields"] ?? new JArray();
            var library = (JArray)root["libraryFields"] ?? new JArray();
            foreach (JObject l in (JArray)root["lists"])
                m.Lists.Add(m.LoadList(l, common, library));
            return m;
        }

        private ListData LoadList(JObject j, JArray common, JArray library)
        {
            var l = new ListData
            {
                Id = Guid.Parse((string)j["id"]),
                Title = (string)j["title"],
                Url = ((string)j["url"]).Trim('/'),
                BaseTemplate = (int)j["baseTemplate"],
                BaseType = (int?)j["baseType"] ?? 0,
                ItemType = (string)j["listItemEntityTypeFullName"],
                Created = ParseDate((string)j["created"]) ?? Created,
            };
            l.RootUrl = ServerRelativeUrl + "/" + l.Url;
            l.RootFolderId = j["rootFolderId"] != null ? Guid.Parse((string)j["rootFolderId"]) : NameGuid("root:" + l.Id);
            foreach (var c in (JArray)j["contentTypes"])
                l.ContentTypes.Add(new ContentTypeData
                {
                    Name = (string)c["name"], StringId = (string)c["id"]
                });
            var fields = common.Concat(l.IsLibrary ? library : new JArray()).Concat((JArray)j["fields"]).Cast<JObject>();
            foreach (var f in fields)
            {
                var fd = new FieldData
                {
                    Name = (string)f["InternalName"], Title = (string)f["Title"] ?? (string)f["InternalName"],
                    Type = (string)f["TypeAsString"], Props = (JObject)f.DeepClone()
                };
                int at = l.Fields.FindIndex(x => x.Name == fd.Name);
                if (at >= 0) l.Fields[at] = fd; else l.Fields.Add(fd);
            }
            foreach (var v in (JArray)j["views"])
                l.Views.Add(new ViewData
                {
                    Id = Guid.Parse((string)v["id"]), Title = (string)v["title"], Url = (string)v["url"],
                    DefaultView = (bool?)v["defaultView"] ?? false, ViewQuery = (string)v["viewQuery"] ?? string.Empty,
                    Scope = (int?)v["scope"] ?? 0,
                    ViewFields = ((JArray)v["viewFields"]).Select(x => x.ToString()).ToList()
                });
            foreach (JObject i in (JArray)j["items"])
                l.Items.Add(LoadItem(l, i));
            l.NextId = l.Items.Count == 0 ? 1 : l.Items.Max(i => i.Id) + 1;
            return l;
        }

        private ItemData LoadItem(ListData l, JObject j)
        {
            var it = new ItemData
            {
                Id = (int)j["ID"],
                FSObjType = (int?)j["FSObjType"] ?? 0,
                AuthorId = (int?)j["AuthorId"] ?? DefaultUserId,
                EditorId = (int?)j["EditorId"] ?? (int?)j["AuthorId"] ?? DefaultUserId,
                CheckoutUserId = (int?)j["CheckoutUserId"],
                Created = ParseDate((string)j["Created"]) ?? l.Created,
                ContentType = (string)j["ContentType"],
            };
            if (j["PermMask"] != null) it.PermMask = (string)j["PermMask"];
            it.Modified = ParseDate((string)j["Modified"]) ?? it.Created;
            it.UniqueId = j["UniqueId"] != null ? Guid.Parse((string)j["UniqueId"]) : NameGuid("item:" + l.Id + ":" + it.Id);
            string folder = ((string)j["Folder"] ?? string.Empty).Trim('/');
            it.Dir = folder.Length == 0 ? l.RootUrl : l.RootUrl + "/" + folder;
            it.Leaf = (string)j["FileLeafRef"] ?? it.Id + "_.000";
            if (j["content"] != null) it.Content = Encoding.UTF8.GetBytes((string)j["content"]);
            if (j["contentBase64"] != null) it.Content = Convert.FromBase64String((string)j["contentBase64"]);
            if (l.IsLibrary && it.FSObjType == 0 && it.Content == null) it.Content = new byte[0];
            if (it.ContentType == null) it.ContentType = it.IsFolder ? "Folder" : l.ContentTypes[0].Name;
            foreach (var a in (JArray)j["attachments"] ?? new JArray())
                it.Attachments.Add((string)a["fileName"]);
            foreach (var p in j.Properties())
            {
                string name = p.Name;
                if (Special.Contains(name) || name == "AuthorId" || name == "EditorId" || name == "CheckoutUserId"
                    || name == "Folder" || name == "content" || name == "contentBase64" || name == "attachments" || name == "PermMask")
                    continue;
                var f = l.Field(name);
                if ((f == null || !f.IsPersonOrLookup) && name.EndsWith("Id"))
                    f = l.Field(name.Substring(0, name.Length - 2));
                if (f == null) throw new InvalidDataException("List " + l.Title + ": item " + it.Id + ": no field " + name);
                var v = Coerce(f, p.Value);
                if (v != null) it.Values[f.Name] = v;
            }
            return it;
        }

        #endregion

        #region values

        public static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            return DateTime.Parse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private static IEnumerable<JToken> Multi(JToken v)
        {
            if (v is JObject o && o["results"] is JArray r) return r;
            if (v is JArray a) return a;
            string s = v.ToString();
            return s.Split(new[] { ";#", ";", "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (JToken)x.Trim()).Where(x => x.ToString().Length > 0);
        }

        /// <summary>
        /// Turns a value that came from the data file or a request (usually a string) into the
        /// stored form of the field's type; null for no value. Throws FormatException.
        /// </summary>
        public static JToken Coerce(FieldData f, JToken v)
        {
            if (v == null || v.Type == JTokenType.Null) return null;
            if (v.Type == JTokenType.String && v.ToString().Length == 0 && f.Type != "Text" && f.Type != "Note") return null;
            var inv = CultureInfo.InvariantCulture;
            switch (f.Type)
            {
                case "User": case "UserMulti": case "Lookup": case "LookupMulti":
                    if (f.IsMulti)
                        return new JArray(Multi(v).Select(x => int.Parse(x.ToString(), inv)));
                    int id = int.Parse(v is JObject o && o["results"] is JArray r ? r.First.ToString() : v.ToString(), inv);
                    return id <= 0 ? null : new JValue(id);
                case "MultiChoice":
                    return new JArray(Multi(v).Select(x => x.ToString()));
                case "Number": case "Currency":
                    return new JValue(double.Parse(v.ToString(), NumberStyles.Float, inv));
                case "Integer": case "Counter":
                    return new JValue(int.Parse(v.ToString(), inv));
                case "Boolean":
                    string b = v.ToString().Trim().ToLowerInvariant();
                    if (b == "true" || b == "1" || b == "yes") return new JValue(true);
                    if (b == "false" || b == "0" || b == "no") return new JValue(false);
                    throw new FormatException("'" + v + "' is not a Boolean value.");
                case "DateTime":
                    return new JValue(ParseDate(v.ToString()).Value.ToString("yyyy-MM-ddTHH:mm:ssZ", inv));
                case "URL":
                    if (v is JObject u)
                        return new JObject(new JProperty("Url", (string)u["Url"]), new JProperty("Description", (string)u["Description"] ?? (string)u["Url"]));
                    string[] parts = v.ToString().Split(new[] { ", " }, 2, StringSplitOptions.None);
                    return new JObject(new JProperty("Url", parts[0]), new JProperty("Description", parts.Length > 1 ? parts[1] : parts[0]));
                case "Guid":
                    return new JValue(Guid.Parse(v.ToString()).ToString());
                default:
                    if (v is JObject || v is JArray) throw new FormatException("A " + f.Type + " value must be a string.");
                    return new JValue(v.ToString());
            }
        }

        public static string Iso(DateTime d)
        {
            return d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static string Num(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>The principal/lookup ids held by a person or lookup field.</summary>
        public static List<int> Ids(JToken v)
        {
            if (v == null) return new List<int>();
            return v is JArray a ? a.Select(x => (int)x).ToList() : new List<int> { (int)v };
        }

        /// <summary>The raw value of a field as a typed object (int, double, bool, DateTime, string, List).</summary>
        public object Raw(ListData l, ItemData it, string name)
        {
            switch (name)
            {
                case "ID": case "Id": return it.Id;
                case "FileRef": return it.FileRef;
                case "FileDirRef": return it.Dir;
                case "FileLeafRef": case "LinkFilename": case "LinkFilenameNoMenu": return it.Leaf;
                case "BaseName": int p = it.Leaf.LastIndexOf('.'); return it.IsFolder || p < 0 ? it.Leaf : it.Leaf.Substring(0, p);
                case "FSObjType": return it.FSObjType;
                case "File_x0020_Size": return it.Content == null || it.IsFolder ? (object)null : it.Content.Length;
                case "UniqueId": case "GUID": return it.UniqueId.ToString();
                case "ContentType": return it.ContentType;
                case "ContentTypeId": return l.ContentTypeId(it);
                case "Created": return it.Created;
                case "Modified": return it.Modified;
                case "Author": return it.AuthorId;
                case "Editor": return it.EditorId;
                case "CheckoutUser": return it.CheckoutUserId;
                case "Attachments": return it.Attachments.Count > 0;
                case "LinkTitle": case "LinkTitleNoMenu": return Val(it, "Title");
                case "DocIcon": case "File_x0020_Type": return it.IsFolder ? null : it.Extension;
            }
            var f = l.Field(name);
            var v = Val(it, f?.Name ?? name);
            if (v == null) return null;
            if (f != null && f.IsPersonOrLookup) return f.IsMulti ? (object)Ids(v) : (int)v;
            switch (v.Type)
            {
                case JTokenType.Integer: return (int)v;
                case JTokenType.Float: return (double)v;
                case JTokenType.Boolean: return (bool)v;
                case JTokenType.Array: return v.Select(x => x.ToString()).ToList();
                case JTokenType.Object: return v;
            }
            if (f != null && f.Type == "DateTime") return ParseDate(v.ToString()).Value;
            return v.ToString();
        }

        private static JToken Val(ItemData it, string name)
        {
            return it.Values.TryGetValue(name, out JToken v) ? v : null;
        }

        /// <summary>Display text of a principal or lookup id.</summary>
        public string LookupText(FieldData f, int id)
        {
            if (f.IsUser || f.Name == "Author" || f.Name == "Editor" || f.Name == "CheckoutUser")
                return Principal(id)?.Title ?? string.Empty;
            string listRef = f.Str("LookupList")?.Trim('{', '}');
            var target = Lists.FirstOrDefault(x => x.Id.ToString().Equals(listRef, StringComparison.OrdinalIgnoreCase));
            var it = target?.Item(id);
            if (it == null) return id.ToString(CultureInfo.InvariantCulture);
            return Text(target, it, f.Str("LookupField") ?? "Title");
        }

        /// <summary>The text of a field as FieldValuesAsText shows it.</summary>
        public string Text(ListData l, ItemData it, string name)
        {
            var f = l.Field(name);
            object raw = Raw(l, it, name);
            if (raw == null) return string.Empty;
            var inv = CultureInfo.InvariantCulture;
            string type = f?.Type ?? string.Empty;
            if (name == "Author" || name == "Editor" || name == "CheckoutUser" || (f != null && f.IsPersonOrLookup))
                return string.Join("; ", (raw is List<int> ids ? ids : new List<int> { (int)raw }).Select(id => LookupText(f, id)));
            // Dates show in UTC with a fixed US-style pattern and the invariant culture, while
            // SharePoint formats them in the site's time zone and regional settings.
            if (raw is DateTime d)
                return f != null && f.Str("DisplayFormat") == "0" && f.Type == "DateTime"
                    ? d.ToString("M/d/yyyy", inv) : d.ToString("M/d/yyyy h:mm tt", inv);
            if (raw is bool bo) return name == "Attachments" ? (bo ? "true" : "false") : (bo ? "Yes" : "No");
            if (raw is double n)
            {
                if (type == "Currency")
                {
                    try { return n.ToString("C2", new CultureInfo((int?)f.Props["CurrencyLocaleId"] ?? 1033)); }
                    catch (CultureNotFoundException) { return n.ToString("N2", inv); }
                }
                return n.ToString("#,##0.##########", inv);
            }
            if (raw is List<string> many) return string.Join("; ", many);
            if (raw is JObject url) return (string)url["Url"] + ", " + (string)url["Description"];
            if (raw is int i) return i.ToString(inv);
            return raw.ToString();
        }

        #endregion
    }
}

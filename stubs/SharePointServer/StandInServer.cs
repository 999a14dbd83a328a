// Stand-in for a SharePoint server (and for the OAuth2 sign-in service's token endpoint), used to
// run the O365Comm library here. An HttpListener on 127.0.0.1 serves one site from the JSON data
// file: the REST API (_api) in OData v3 Atom XML and verbose JSON, form digests, the site's page
// and its files, and the refresh-token grant of the token endpoint. Every reply is computed from
// the in-memory data and the request; one lock guards the data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointServer
{
    /// <summary>An OData error answer: status, m:code and m:message.</summary>
    internal sealed class SpError : Exception
    {
        public const string BadRequest = "-1, Microsoft.SharePoint.Client.InvalidClientQueryException";
        public const string FileNotFound = "-2147024894, System.IO.FileNotFoundException";
        public const string NameClash = "-2130575257, Microsoft.SharePoint.SPException";
        public const string BadDigest = "-2130575252, Microsoft.SharePoint.SPException";
        public const string CheckOut = "-2130575306, Microsoft.SharePoint.SPFileCheckOutException";
        public const string Argument = "-1, System.ArgumentException";
        public const string ItemArgument = "-2147024809, System.ArgumentException";
        public const string Service = "-1, Microsoft.SharePoint.Client.ClientServiceException";
        public const string Denied = "-2147024891, System.UnauthorizedAccessException";
        public const string NoResource = "-1, Microsoft.SharePoint.Client.ResourceNotFoundException";

        public readonly int Status;
        public readonly string Code;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public SpError(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    public sealed class StandInServer : IDisposable
    {
        private sealed class Seg
        {
            public string Name, Args;
        }

        private sealed class Req
        {
            public string Method, HttpMethod, Path;
            public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public System.Collections.Specialized.NameValueCollection Headers;
            public byte[] Body;
            public int UserId;

            public JObject Json()
            {
                var s = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
                return JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(Body), s);
            }

            public HashSet<string> Expand()
            {
                Query.TryGetValue("$expand", out string e);
                return new HashSet<string>((e ?? string.Empty).Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0));
            }
        }

        private sealed class Resp
        {
            public int Status = 200;
            public string ContentType;
            public byte[] Body = new byte[0];
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        private readonly Model m;
        private readonly Entities en;
        private readonly SearchEngine search;
        private readonly object gate = new object();
        private readonly Uri baseUri;
        private HttpListener listener;
        private Thread loop;

        /// <summary>Loads the data file (a fresh in-memory site); port 0 picks a free loopback port.</summary>
        public StandInServer(string dataFile, int port = 0)
        {
            m = Model.Load(dataFile);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            baseUri = new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            SiteUri = new Uri(baseUri, m.ServerRelativeUrl.TrimStart('/') + "/");
            TokenEndpointUri = new Uri(baseUri, m.TenantId + "/oauth2/v2.0/token");
            en = new Entities(m, baseUri.GetLeftPart(UriPartial.Authority));
            search = new SearchEngine(m, en);
        }

        public Uri SiteUri { get; }

        /// <summary>The token endpoint of the sign-in stand-in, with the data file's tenant id.</summary>
        public Uri TokenEndpointUri { get; }

        public string TenantId { get { return m.TenantId; } }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(baseUri.ToString());
            listener.Start();
            loop = new Thread(Loop) { IsBackground = true, Name = "SharePointServer" };
            loop.Start();
        }

        public void Dispose()
        {
            var l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (Exception) { }
        }

        private void Loop()
        {
            var l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        #region plumbing

        private void Handle(HttpListenerContext ctx)
        {
            Resp resp;
            bool site = false;
            try
            {
                var req = Read(ctx.Request);
                site = Model.AtOrUnder(req.Path, m.ServerRelativeUrl);
                lock (gate) resp = Dispatch(req);
            }
            catch (SpError e)
            {
                resp = Error(e);
            }
            catch (Exception e)
            {
                resp = Error(new SpError(500, "-2146233088, System.InvalidOperationException", e.Message));
            }
            try
            {
                var r = ctx.Response;
                r.StatusCode = resp.Status;
                if (site) r.AddHeader("MicrosoftSharePointTeamServices", "16.0.0.0");
                foreach (var h in resp.Headers) r.AddHeader(h.Key, h.Value);
                if (resp.ContentType != null) r.ContentType = resp.ContentType;
                r.ContentLength64 = resp.Body.Length;
                if (resp.Body.Length > 0) r.OutputStream.Write(resp.Body, 0, resp.Body.Length);
                r.OutputStream.Close();
            }
            catch (Exception) { }
        }


        private static Req Read(HttpListenerRequest hr)
        {
            var req = new Req { HttpMethod = hr.HttpMethod.ToUpperInvariant(), Headers = hr.Headers };
            string xMethod = hr.Headers["X-HTTP-Method"];
            req.Method = req.HttpMethod == "POST" && !string.IsNullOrEmpty(xMethod) ? xMethod.Trim().ToUpperInvariant() : req.HttpMethod;
            string raw = hr.RawUrl;
            int q = raw.IndexOf('?');
            req.Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
            req.Query = Form(q < 0 ? string.Empty : raw.Substring(q + 1));
            using (var ms = new MemoryStream())
            {
                if (hr.HasEntityBody) hr.InputStream.CopyTo(ms);
                req.Body = ms.ToArray();
            }
            return req;
        }

        /// <summary>The pairs of a query string or of a form-urlencoded body.</summary>
        private static Dictionary<string, string> Form(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                d[Decode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? string.Empty : Decode(pair.Substring(eq + 1));
            }
            return d;
        }

        private static string Decode(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        private static Resp Error(SpError e)
        {
            var r = new Resp { Status = e.Status, ContentType = "application/xml;charset=utf-8", Body = Atom.Error(e.Code, e.Message) };
            foreach (var h in e.Headers) r.Headers[h.Key] = h.Value;
            return r;
        }

        private string ApiBase { get { return SiteUri + "_api/"; } }

        private Resp EntryResp(Entry e, int status = 200)
        {
            return new Resp { Status = status, ContentType = "application/atom+xml;type=entry;charset=utf-8", Body = Atom.EntryDocument(e, ApiBase) };
        }

        private Resp FeedResp(string id, IEnumerable<Entry> entries)
        {
            return new Resp { ContentType = "application/atom+xml;type=feed;charset=utf-8", Body = Atom.FeedDocument(id, entries.ToList(), ApiBase) };
        }

        private static Resp Bytes(byte[] b, string contentType = "application/octet-stream")
        {
            return new Resp { ContentType = contentType, Body = b };
        }

        private static Resp Empty(int status) { return new Resp { Status = status }; }

        private static Resp JsonResp(JToken j, int status = 200, string type = "application/json;odata=verbose;charset=utf-8")
        {
            return new Resp { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(j.ToString(Formatting.None)) };
        }

        private static Resp Void(string name)
        {
            return new Resp { ContentType = "application/xml;charset=utf-8", Body = Atom.ValueDocument(name) };
        }

        private static void Allow(Req r, params string[] methods)
        {
            if (!methods.Contains(r.Method))
            {
                var e = new SpError(405, SpError.Service, "The HTTP method '" + r.Method + "' cannot be used to access the resource '" + r.Path + "'.");
                e.Headers["Allow"] = string.Join(", ", methods);
                throw e;
            }
        }

        private static SpError NotFound(Req r)
        {
            return new SpError(404, SpError.NoResource, "Cannot find resource for the request " + r.Path + ".");
        }

        private static SpError FileMissing() { return new SpError(404, SpError.FileNotFound, "File Not Found."); }

        /// <summary>Splits the part after _api/ at '/' outside quotes and parentheses.</summary>
        private static List<Seg> Split(string path)
        {
            var segs = new List<Seg>();
            var sb = new StringBuilder();
            bool quote = false;
            int depth = 0;
            Action flush = () =>
            {
                string raw = sb.ToString();
                sb.Clear();
                if (raw.Length == 0) return;
                int p = raw.IndexOf('(');
                if (p > 0 && raw.EndsWith(")"))
                    segs.Add(new Seg { Name = raw.Substring(0, p).ToLowerInvariant(), Args = raw.Substring(p + 1, raw.Length - p - 2) });
                else segs.Add(new Seg { Name = raw.ToLowerInvariant() });
            };
            foreach (char c in path)
            {
                if (c == '\'') quote = !quote;
                else if (!quote && c == '(') depth++;
                else if (!quote && c == ')') depth--;
                if (c == '/' && !quote && depth == 0) { flush(); continue; }
                sb.Append(c);
            }
            flush();
            return segs;
        }

        /// <summary>An OData literal: 'text' (quotes doubled), guid'..' or a bare value.</summary>
        private static string Literal(string a)
        {
            a = (a ?? string.Empty).Trim();
            if (a.StartsWith("guid'", StringComparison.OrdinalIgnoreCase)) a = a.Substring(4);
            if (a.Length >= 2 && a[0] == '\'' && a[a.Length - 1] == '\'') a = a.Substring(1, a.Length - 2).Replace("''", "'");
            return a;
        }

        /// <summary>Named arguments: overwrite=false,url='n' (aliases such as @a1 resolved from the query string).</summary>
        private static Dictionary<string, string> Named(Req r, string args)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool quote = false;
            foreach (char c in args ?? string.Empty)
            {
                if (c == '\'') quote = !quote;
                if (c == ',' && !quote) { parts.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            parts.Add(sb.ToString());
            foreach (var p in parts)
            {
                int eq = p.IndexOf('=');
                if (eq <= 0) continue;
                string v = p.Substring(eq + 1).Trim();
                if (v.StartsWith("@") && r.Query.TryGetValue(v, out string alias)) v = alias;
                d[p.Substring(0, eq).Trim()] = Literal(v);
            }
            return d;
        }

        private static int IntArg(string args)
        {
            if (!int.TryParse(Literal(args), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                throw new SpError(400, SpError.BadRequest, "'" + args + "' is not a valid Int32 value.");
            return n;
        }

        #endregion

        #region dispatch

        private Resp Dispatch(Req r)
        {
            var token = Regex.Match(r.Path, "^/([^/]+)/oauth2/v2\\.0/token/?$", RegexOptions.IgnoreCase);
            if (token.Success) return Token(r, token.Groups[1].Value);
            string sitePath = m.ServerRelativeUrl;
            if (!Model.AtOrUnder(r.Path, sitePath))
                return new Resp { Status = 404, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("404 NOT FOUND") };
            r.UserId = Authenticate(r);
            string rest = r.Path.Length > sitePath.Length ? r.Path.Substring(sitePath.Length + 1) : string.Empty;
            if (rest.Equals("_api", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("_api/", StringComparison.OrdinalIgnoreCase))
            {
                var segs = Split(rest.Substring(4));
                bool isContext = segs.Count == 1 && segs[0].Name == "contextinfo";
                // Every call that is not a GET, except contextinfo, needs a valid digest here,
                // even with a bearer token. SharePoint does not ask for a form digest on calls
                // authorised by an OAuth access token.
                if (r.HttpMethod != "GET" && !isContext) CheckDigest(r);
                return Api(r, segs);
            }
            Allow(r, "GET");
            if (rest.Length == 0) return Html(m.Title, "<p>" + WebUtility.HtmlEncode(m.Description) + "</p>");
            var file = LibraryFile(r.Path.TrimEnd('/'), out ListData _);
            return Bytes(file.Content, Mime.TryGetValue(file.Extension, out string mime) ? mime : "application/octet-stream");
        }

        private int Authenticate(Req r)
        {
            string auth = r.Headers["Authorization"];
            // A request without a bearer token runs as the data file's default user in this stub.
            // SharePoint refuses an unauthenticated REST call instead of running it as any user.
            if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return m.DefaultUserId;
            string value = auth.Substring(7).Trim();
            var t = m.AccessTokens.FirstOrDefault(x => x.Token == value);
            if (t != null && t.ExpiresOn > DateTime.UtcNow) return t.UserId;
            var e = new SpError(401, SpError.Denied, t == null ? "Invalid JWT token. The token is not recognized." : "Invalid JWT token. The token is expired.");
            e.Headers["WWW-Authenticate"] = "Bearer realm=\"" + m.TenantId + "\",client_id=\"00000003-0000-0ff1-ce00-000000000000\",authorization_uri=\""
                + new Uri(baseUri, m.TenantId + "/oauth2/authorize") + "\"";
            throw e;
        }

        private void CheckDigest(Req r)
        {
            string digest = r.Headers["X-RequestDigest"] ?? string.Empty;
            string hash = digest.Split(',')[0].Trim();
            if (hash.Length == 0 || !m.Digests.TryGetValue(hash, out DateTime expires) || expires < DateTime.UtcNow)
                throw new SpError(403, SpError.BadDigest,
                    "The security validation for this page is invalid and might be corrupted. Please use your web browser's Back button to try your operation again.");
        }

        private Resp Api(Req r, List<Seg> s)
        {
            if (s.Count == 0) throw NotFound(r);
            switch (s[0].Name)
            {
                case "contextinfo":
                    if (s.Count != 1) break;
                    Allow(r, "POST");
                    var bytes = new byte[64];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                    string hash = "0x" + BitConverter.ToString(bytes).Replace("-", string.Empty);
                    var now = DateTime.UtcNow;
                    foreach (var old in m.Digests.Where(d => d.Value < now).Select(d => d.Key).ToList()) m.Digests.Remove(old);
                    m.Digests[hash] = now.AddSeconds(1800);
                    string value = hash + "," + now.ToString("dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " -0000";
                    return new Resp { ContentType = "application/xml;charset=utf-8", Body = Atom.ContextInfo(value) };
                case "search":
                    if (s.Count == 2 && s[1].Name == "postquery") return PostQuery(r);
                    break;
                case "web":
                    return Web(r, s);
            }
            throw NotFound(r);
        }

        private Resp Web(Req r, List<Seg> s)
        {
            if (s.Count == 1) { Allow(r, "GET"); return EntryResp(en.Web()); }
            var seg = s[1];
            bool last = s.Count == 2;
            switch (seg.Name)
            {
                case "currentuser":
                    if (!last) break;
                    Allow(r, "GET");
                    return EntryResp(en.Principal(m.Principal(r.UserId)));
                case "siteusers":
                case "sitegroups":
                    if (!last) break;
                    Allow(r, "GET");
                    return seg.Name == "siteusers" ? FeedResp("Web/SiteUsers", m.Users.Select(en.Principal))
                                                   : FeedResp("Web/SiteGroups", m.Groups.Select(en.Principal));
                case "lists":
                    if (seg.Args != null) return ListRoute(r, ListById(Literal(seg.Args)), s, 2);
                    if (s.Count < 3 || s[2].Name != "getbytitle") break;
                    string title = Literal(s[2].Args);
                    var l = m.ListByTitle(title);
                    if (l == null) throw new SpError(404, SpError.Argument, "List '" + title + "' does not exist at site with URL '" + SiteUri.ToString().TrimEnd('/') + "'.");
                    return ListRoute(r, l, s, 3);
                case "folders":
                    if (!last) break;
                    Allow(r, "POST");
                    return CreateFolder(r);
                case "getfilebyserverrelativeurl":
                    var file = LibraryFile(Literal(seg.Args), out ListData fl);
                    return FileRoute(r, fl, file, s, 2);
            }
            throw NotFound(r);
        }

        private ListData ListById(string id)
        {
            Guid.TryParse(id, out Guid g);
            var l = m.Lists.FirstOrDefault(x => x.Id == g);
            if (l == null) throw new SpError(404, SpError.Argument, "List does not exist.\n\nThe page you selected contains a list that does not exist.  It may have been deleted by another user.");
            return l;
        }

        /// <summary>The file of a document library at a server relative URL, else 404.</summary>
        private ItemData LibraryFile(string path, out ListData l)
        {
            l = m.ListOfPath(path);
            var it = m.ItemByUrl(l, path);
            if (it == null || it.IsFolder || !l.IsLibrary) throw FileMissing();
            return it;
        }

        private Resp ListRoute(Req r, ListData l, List<Seg> s, int i)
        {
            if (i == s.Count) { Allow(r, "GET"); return EntryResp(en.List(l, r.Expand())); }
            var seg = s[i];
            bool last = i + 1 == s.Count;
            switch (seg.Name)
            {
                case "fields":
                    if (!last || seg.Args != null) break;
                    Allow(r, "GET");
                    return FeedResp(Entities.ListPath(l) + "/Fields", l.Fields.Select(x => en.Field(l, x)));
                case "views":
                    ViewData v;
                    if (seg.Args != null && last) v = l.Views.FirstOrDefault(x => x.Id.ToString() == Literal(seg.Args).ToLowerInvariant());
                    else if (last) { Allow(r, "GET"); return FeedResp(Entities.ListPath(l) + "/Views", l.Views.Select(x => en.View(l, x))); }
                    else break;
                    Allow(r, "GET");
                    if (v == null) throw new SpError(404, SpError.Argument, "The specified view is invalid.");
                    return EntryResp(en.View(l, v));
                case "rootfolder":
                    return FolderRoute(r, l, null, s, i + 1);
                case "items":
                    if (seg.Args != null) return ItemRoute(r, l, l.Item(IntArg(seg.Args)), s, i + 1);
                    if (!last) break;
                    Allow(r, "POST");
                    return CreateItem(r, l);
                case "getitems":
                    if (!last) break;
                    Allow(r, "POST");
                    var q = (JObject)r.Json()["query"];
                    var items = Caml.Run(m, l, (string)q["ViewXml"], (string)q["FolderServerRelativeUrl"]);
                    var expand = r.Expand();
                    return FeedResp(Entities.ListPath(l) + "/Items", items.Select(x => en.Item(l, x, expand)));
            }
            throw NotFound(r);
        }

        private Resp ItemRoute(Req r, ListData l, ItemData it, List<Seg> s, int i)
        {
            if (it == null && i < s.Count && (s[i].Name == "file" || s[i].Name == "folder")) throw FileMissing();
            if (it == null) throw new SpError(404, SpError.ItemArgument, "Item does not exist. It may have been deleted by another user.");
            if (i == s.Count)
            {
                Allow(r, "GET", "MERGE");
                if (r.Method == "GET") return EntryResp(en.Item(l, it, r.Expand()));
                Apply(l, it, r.Json());
                Touch(it, r.UserId);
                return Empty(204);
            }
            switch (s[i].Name)
            {
                case "file":
                    if (it.IsFolder || !l.IsLibrary) throw FileMissing();
                    return FileRoute(r, l, it, s, i + 1);
                case "folder":
                    if (!it.IsFolder) throw FileMissing();
                    return FolderRoute(r, l, it, s, i + 1);
            }
            throw NotFound(r);
        }

        private Resp FileRoute(Req r, ListData l, ItemData it, List<Seg> s, int i)
        {
            if (i == s.Count)
            {
                Allow(r, "DELETE");
                return Delete(r, l, it);
            }
            var seg = s[i];
            if (i + 1 != s.Count) throw NotFound(r);
            switch (seg.Name)
            {
                case "$value":
                    Allow(r, "GET", "PUT");
                    if (r.Method == "GET") return Bytes(it.Content);
                    CheckNotLockedByOther(it, r.UserId);
                    it.Content = r.Body;
                    Touch(it, r.UserId);
                    return Empty(204);
                case "checkout":
                    Allow(r, "POST");
                    CheckNotLockedByOther(it, r.UserId);
                    it.CheckoutUserId = r.UserId;
                    it.Version++;
                    return Void("CheckOut");
                case "checkin":
                case "undocheckout":
                    Allow(r, "POST");
                    if (!it.CheckoutUserId.HasValue)
                        throw new SpError(400, SpError.CheckOut, "The file \"" + it.FileRef + "\" is not checked out.");
                    CheckNotLockedByOther(it, r.UserId);
                    it.CheckoutUserId = null;
                    if (seg.Name == "undocheckout") { it.Version++; return Void("UndoCheckOut"); }
                    // The check-in type is only validated here, and the comment argument is never
                    // read. Minor, major and overwrite check-ins all count as one more version.
                    // SharePoint keeps minor and major versions apart, and an overwrite check-in
                    // replaces the current version without adding one.
                    var args = Named(r, seg.Args);
                    args.TryGetValue("checkintype", out string type);
                    if (!string.IsNullOrEmpty(type) && type != "0" && type != "1" && type != "2")
                        throw new SpError(400, SpError.BadRequest, "Invalid check-in type '" + type + "'.");
                    Touch(it, r.UserId);
                    return Void("CheckIn");
            }
            throw NotFound(r);
        }

        /// <summary>A folder item (its deletion or Files/Add) or, with folder null, the list's root folder (Files/Add).</summary>
        private Resp FolderRoute(Req r, ListData l, ItemData folder, List<Seg> s, int i)
        {
            if (i == s.Count && folder != null)
            {
                Allow(r, "DELETE");
                return Delete(r, l, folder);
            }
            if (i + 2 == s.Count && s[i].Name == "files" && s[i + 1].Name == "add")
            {
                Allow(r, "POST");
                return AddFile(r, l, folder == null ? l.RootUrl : folder.FileRef, Named(r, s[i + 1].Args));
            }
            throw NotFound(r);
        }

        #endregion

        #region changes

        private void CheckNotLockedByOther(ItemData it, int userId)
        {
            if (it.CheckoutUserId.HasValue && it.CheckoutUserId.Value != userId)
                throw new SpError(400, SpError.CheckOut, "The file \"" + it.FileRef + "\" is checked out for editing by "
                    + (m.Principal(it.CheckoutUserId.Value)?.LoginName ?? "another user") + ".");
        }

        private static void Touch(ItemData it, int userId)
        {
            it.Modified = Now();
            it.EditorId = userId;
            it.Version++;
        }

        private static DateTime Now()
        {
            var n = DateTime.UtcNow;
            return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second, DateTimeKind.Utc);
        }

        private static readonly char[] BadNameChars = "\"*:<>?/\\|".ToCharArray();

        private static void CheckName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(BadNameChars) >= 0 || name.Trim() != name || name.EndsWith("."))
                throw new SpError(400, "-2130575245, Microsoft.SharePoint.SPException",
                    "The file or folder name \"" + name + "\" contains characters that are not permitted.");
        }

        private SpError Clash(ItemData existing)
        {
            string rel = existing.FileRef.Substring(m.ServerRelativeUrl.Length + 1);
            if (existing.IsFolder)
                return new SpError(400, SpError.NameClash, "A file or folder with the name " + rel + " already exists.");
            return new SpError(400, SpError.NameClash, "A file with the name '" + rel + "' already exists. It was last modified by "
                + (m.Principal(existing.EditorId)?.LoginName ?? string.Empty) + " on "
                + existing.Modified.ToString("dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " -0000.");
        }

        /// <summary>A new item of the list (a list item when leaf is null); Insert adds it.</summary>
        private static ItemData NewItem(ListData l, string dir, string leaf, int fsObjType, int userId)
        {
            var now = Now();
            return new ItemData
            {
                Id = l.NextId, UniqueId = Guid.NewGuid(), FSObjType = fsObjType, Dir = dir, Leaf = leaf ?? l.NextId + "_.000",
                Created = now, Modified = now, AuthorId = userId, EditorId = userId,
                ContentType = fsObjType == 1 ? "Folder" : l.ContentTypes[0].Name
            };
        }

        private static void Insert(ListData l, ItemData it)
        {
            l.Items.Add(it);
            l.NextId++;
        }

        private Resp CreateItem(Req r, ListData l)
        {
            if (l.IsLibrary)
                throw new SpError(400, SpError.ItemArgument, "To add an item to a document library, use SPFileCollection.Add()");
            var it = NewItem(l, l.RootUrl, null, 0, r.UserId);
            Apply(l, it, r.Json());
            Insert(l, it);
            return EntryResp(en.Item(l, it, r.Expand()), 201);
        }

        private static readonly HashSet<string> ReadOnly = new HashSet<string>
        {
            "ID", "FileRef", "FileDirRef", "FSObjType", "File_x0020_Size", "UniqueId", "GUID", "ContentTypeId", "ContentType",
            "Attachments", "CheckoutUser", "LinkTitle", "LinkTitleNoMenu", "LinkFilename", "LinkFilenameNoMenu", "DocIcon", "BaseName",
            "File_x0020_Type", "Author", "Editor", "Created", "Modified"
        };

        /// <summary>Writes the verbose JSON properties of a create or MERGE onto the item (all checked before any is set).</summary>
        private void Apply(ListData l, ItemData it, JObject body)
        {
            var changes = new List<Action>();
            foreach (var p in body.Properties().Where(x => x.Name != "__metadata"))
            {
                // Person and lookup fields are written through "<Name>Id".
                string key = p.Name;
                var f = l.Fields.FirstOrDefault(x => x.Name == key && !x.IsPersonOrLookup);
                if (f == null && key.EndsWith("Id"))
                    f = l.Fields.FirstOrDefault(x => x.Name == key.Substring(0, key.Length - 2) && x.IsPersonOrLookup);
                if (f == null)
                    throw new SpError(400, SpError.BadRequest, "The property '" + key + "' does not exist on type '" + l.ItemType + "'. Make sure to only use property names that are defined by the type.");
                bool rename = f.Name == "BaseName" && l.IsLibrary;
                if (!rename && ((ReadOnly.Contains(f.Name) && f.Name != "FSObjType") || f.Type == "Counter" || f.Type == "Computed" || f.Type == "Calculated"))
                    throw new SpError(400, SpError.BadRequest, "The property '" + key + "' is read-only and cannot be set.");
                JToken v;
                try { v = Model.Coerce(f, p.Value); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidOperationException || e is ArgumentException)
                {
                    throw new SpError(400, "-2146232832, Microsoft.SharePoint.SPFieldValidationException", "Invalid value for the field '" + f.Title + "': " + e.Message);
                }
                if (f.IsUser && Model.Ids(v).Any(id => m.Principal(id) == null))
                    throw new SpError(400, "-2146232832, Microsoft.SharePoint.SPFieldValidationException", "The user does not exist or is not unique.");
                var field = f;
                switch (f.Name)
                {
                    case "FSObjType":
                        if (p.Value.ToString() != it.FSObjType.ToString(CultureInfo.InvariantCulture))
                            throw new SpError(400, SpError.BadRequest, "The property 'FSObjType' is read-only and cannot be set.");
                        break;
                    case "BaseName":
                    case "FileLeafRef":
                        string leaf = (string)v;
                        if (f.Name == "BaseName" && !it.IsFolder && it.Extension.Length > 0) leaf += "." + it.Extension;
                        if (leaf == it.Leaf) break;
                        CheckName(leaf);
                        var other = l.Items.FirstOrDefault(x => x != it && Model.SamePath(x.FileRef, it.Dir + "/" + leaf));
                        if (other != null) throw Clash(other);
                        changes.Add(() => Rename(l, it, leaf));
                        break;
                    default:
                        changes.Add(() => { if (v == null) it.Values.Remove(field.Name); else it.Values[field.Name] = v; });
                        break;
                }
            }
            changes.ForEach(c => c());
        }

        private static void Rename(ListData l, ItemData it, string leaf)
        {
            string old = it.FileRef;
            it.Leaf = leaf;
            if (!it.IsFolder) return;
            foreach (var x in l.Items.Where(x => Model.AtOrUnder(x.Dir, old)))
                x.Dir = it.FileRef + x.Dir.Substring(old.Length);
        }

        private Resp Delete(Req r, ListData l, ItemData it)
        {
            if (!it.IsFolder) CheckNotLockedByOther(it, r.UserId);
            string path = it.FileRef;
            l.Items.RemoveAll(x => x == it || (it.IsFolder && Model.AtOrUnder(x.Dir, path)));
            return Empty(200);
        }

        private Resp AddFile(Req r, ListData l, string folder, Dictionary<string, string> args)
        {
            if (!l.IsLibrary) throw new SpError(400, SpError.ItemArgument, "Files can only be added to a document library.");
            args.TryGetValue("url", out string name);
            CheckName(name);
            // The overwrite argument is never read, so an existing name always fails with a clash.
            // SharePoint replaces the existing file when overwrite is true.
            var existing = l.Items.FirstOrDefault(x => Model.SamePath(x.FileRef, folder + "/" + name));
            if (existing != null) throw Clash(existing);
            var it = NewItem(l, folder, name, 0, r.UserId);
            it.Content = r.Body;
            Insert(l, it);
            return EntryResp(en.File(l, it), 201);
        }

        private Resp CreateFolder(Req r)
        {
            string path = ((string)r.Json()["ServerRelativeUrl"]).TrimEnd('/');
            var l = m.ListOfPath(path);
            if (l == null) throw FileMissing();
            var existing = m.ItemByUrl(l, path);
            if (existing != null) throw Clash(existing);
            string dir = path.Substring(0, path.LastIndexOf('/')), name = path.Substring(path.LastIndexOf('/') + 1);
            if (!m.FolderExists(l, dir)) throw FileMissing();
            CheckName(name);
            var it = NewItem(l, dir, name, 1, r.UserId);
            Insert(l, it);
            return EntryResp(en.Folder(l, it), 201);
        }

        private Resp PostQuery(Req r)
        {
            Allow(r, "POST");
            var q = (JObject)r.Json()["request"];
            var refiners = (q["RefinementFilters"]?["results"] as JArray)?.Select(x => x.ToString()) ?? Enumerable.Empty<string>();
            return JsonResp(search.Run((string)q["Querytext"], (string)q["QueryTemplate"],
                (int?)q["StartRow"] ?? 0, (int?)q["RowLimit"] ?? 10, refiners));
        }

        #endregion

        #region page and tokens

        private static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"txt","text/plain"},{"csv","text/csv"},{"htm","text/html"},{"html","text/html"},{"xml","text/xml"},{"json","application/json"},
            {"png","image/png"},{"jpg","image/jpeg"},{"jpeg","image/jpeg"},{"gif","image/gif"},{"pdf","application/pdf"}
        };

        private static Resp Html(string title, string body)
        {
            string page = "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><h1>"
                + WebUtility.HtmlEncode(title) + "</h1>" + body + "</body></html>";
            return new Resp { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(page) };
        }

        /// <summary>The sign-in stand-in: the refresh-token grant of the OAuth2 v2.0 token endpoint.</summary>
        private Resp Token(Req r, string tenant)
        {
            Func<string, string, Resp> fail = (error, text) => JsonResp(new JObject(
                new JProperty("error", error), new JProperty("error_description", text),
                new JProperty("error_codes", new JArray(int.Parse(text.Substring(6, text.IndexOf(':') - 6), CultureInfo.InvariantCulture))),
                new JProperty("timestamp", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture))), 400, "application/json; charset=utf-8");
            // Only the data file's tenant id is accepted in the path. The real token endpoint also
            // takes the tenant's domain name and the common and organizations segments.
            if (!tenant.Equals(m.TenantId, StringComparison.OrdinalIgnoreCase))
                return fail("invalid_request", "AADSTS90002: Tenant '" + tenant + "' not found.");
            // The grant_type parameter is never read, so every request is handled as a
            // refresh-token grant. The real endpoint requires grant_type and also supports other
            // grants. The client_id is only checked for being present, whereas the real endpoint
            // rejects an application that is not registered.
            var form = Form(Encoding.UTF8.GetString(r.Body));
            if (!form.TryGetValue("client_id", out string client) || client.Length == 0)
                return fail("invalid_request", "AADSTS900144: The request body must contain the following parameter: 'client_id'.");
            form.TryGetValue("refresh_token", out string refresh);
            var old = m.RefreshTokens.FirstOrDefault(t => t.Token == refresh && !t.Used);
            if (old == null)
                return fail("invalid_grant", "AADSTS70000: Provided grant is invalid or malformed. The refresh token is unknown or has already been used.");
            old.Used = true;
            var access = new TokenData { Token = "at." + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), UserId = old.UserId, ExpiresOn = DateTime.UtcNow.AddSeconds(3600) };
            var next = new TokenData { Token = "rt." + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), UserId = old.UserId };
            m.AccessTokens.Add(access);
            m.RefreshTokens.Add(next);
            form.TryGetValue("scope", out string scope);
            var resp = JsonResp(new JObject(
                new JProperty("token_type", "Bearer"),
                new JProperty("scope", string.IsNullOrEmpty(scope) ? baseUri.GetLeftPart(UriPartial.Authority) + "/.default" : scope),
                new JProperty("expires_in", 3600),
                new JProperty("ext_expires_in", 3600),
                new JProperty("access_token", access.Token),
                new JProperty("refresh_token", next.Token)), 200, "application/json; charset=utf-8");
            resp.Headers["Cache-Control"] = "no-store, no-cache";
            return resp;
        }

        #endregion
    }
}

// Stand-in for a SharePoint server, used to run the O365Comm library here: builds the OData
// entities (SP.Web, SP.User, SP.Group, SP.List, SP.Field*, SP.View, list items, SP.File,
// SP.Folder, SP.Attachment, SP.ContentType, SP.FieldStringValues) from the in-memory site.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharePointServer
{
    /// <summary>
    /// Builds the OData entries of a SharePoint REST service from the in-memory Model. Each public
    /// method takes list and item records and returns an Entry with its path, entity type and
    /// properties. Keys in the expand collection add nested links, and those links are built by the
    /// other methods here. Item and FieldValuesAsText read stored values through Model.Raw and
    /// Model.Text, so the Model decides both value types and display text.
    /// </summary>
    internal sealed class Entities
    {
        private readonly Model m;
        private readonly string origin;

        public Entities(Model model, string origin) { m = model; this.origin = origin; }

        private static string Q(string s) { return s.Replace("'", "''"); }
        public static string ListPath(ListData l) { return "Web/Lists(guid'" + l.Id + "')"; }
        public static string ItemPath(ListData l, ItemData it) { return ListPath(l) + "/Items(" + it.Id + ")"; }

        /// <summary>
        /// In this stub SP.Web carries only Id, ServerRelativeUrl and Title, while the SharePoint
        /// service returns many more web properties.
        /// </summary>
        public Entry Web()
        {
            return new Entry("Web", "SP.Web")
                .Add("Id", "Edm.Guid", m.WebId)
                .Add("ServerRelativeUrl", m.ServerRelativeUrl)
                .Add("Title", m.Title);
        }

        public Entry Principal(UserData u)
        {
            if (u.IsGroup)
                return new Entry("Web/SiteGroups/GetById(" + u.Id + ")", "SP.Group")
                    .Add("Id", "Edm.Int32", u.Id)
                    .Add("LoginName", u.LoginName)
                    .Add("Title", u.Title)
                    .Add("PrincipalType", "Edm.Int32", 8)
                    .Add("Email", u.Email);
            return new Entry("Web/GetUserById(" + u.Id + ")", "SP.User")
                .Add("Id", "Edm.Int32", u.Id)
                .Add("LoginName", u.LoginName)
                .Add("Title", u.Title)
                .Add("PrincipalType", "Edm.Int32", 1)
                .Add("Email", u.Email);
        }

        public Entry List(ListData l, ICollection<string> expand)
        {
            var e = new Entry(ListPath(l), "SP.List") { ETag = "\"" + l.Items.Count + "\"" };
            if (expand.Contains("rootfolder"))
                e.Links.Add(new Link { Title = "RootFolder", Href = ListPath(l) + "/RootFolder", Entry = Folder(l, null) });
            if (expand.Contains("contenttypes"))
                e.Links.Add(new Link { Title = "ContentTypes", Href = ListPath(l) + "/ContentTypes", Feed = l.ContentTypes.Select(c => ContentType(l, c)).ToList() });
            return e.Add("BaseTemplate", "Edm.Int32", l.BaseTemplate)
                .Add("Id", "Edm.Guid", l.Id)
                .Add("ListItemEntityTypeFullName", l.ItemType)
                .Add("Title", l.Title);
        }

        private static string ViewUrl(ListData l, ViewData v)
        {
            return l.RootUrl + (l.IsLibrary ? "/Forms/" : "/") + v.Url;
        }

        private static readonly Dictionary<string, string> EntityTypes = new Dictionary<string, string>
        {
            {"Text","SP.FieldText"},{"Note","SP.FieldMultiLineText"},{"Choice","SP.FieldChoice"},{"MultiChoice","SP.FieldMultiChoice"},
            {"Number","SP.FieldNumber"},{"Currency","SP.FieldCurrency"},{"DateTime","SP.FieldDateTime"},{"User","SP.FieldUser"},
            {"UserMulti","SP.FieldUser"},{"Lookup","SP.FieldLookup"},{"LookupMulti","SP.FieldLookup"},{"URL","SP.FieldUrl"},
            {"Computed","SP.FieldComputed"},{"Calculated","SP.FieldCalculated"},{"Guid","SP.FieldGuid"},{"Integer","SP.FieldNumber"}
        };

        public Entry Field(ListData l, FieldData f)
        {
            var e = new Entry(ListPath(l) + "/Fields(guid'" + f.Id + "')",
                EntityTypes.TryGetValue(f.Type, out string et) ? et : "SP.Field");
            var defaults = new List<Prop>();
            Action<string, string, object> def = (n, t, v) => defaults.Add(new Prop { Name = n, Type = t, Value = Atom.Fmt(v) });
            def("EnforceUniqueValues", "Edm.Boolean", false);
            def("EntityPropertyName", "Edm.String", f.Name);
            def("InternalName", "Edm.String", f.Name);
            def("Title", "Edm.String", f.Title);
            def("TypeAsString", "Edm.String", f.Type);
            switch (f.Type)
            {
                case "Choice": case "MultiChoice":
                    def("EditFormat", "Edm.Int32", 0); def("FillInChoice", "Edm.Boolean", false);
                    def("Choices", "Collection(Edm.String)", new List<string>()); break;
                case "Number": case "Currency": case "Integer":
                    def("MaximumValue", "Edm.Double", double.MaxValue); def("MinimumValue", "Edm.Double", -double.MaxValue);
                    break;
                case "DateTime": def("DisplayFormat", "Edm.Int32", 1); break;
                case "URL": def("DisplayFormat", "Edm.Int32", 0); break;
                case "Calculated": def("OutputType", "Edm.Int32", 2); break;
                case "User": case "UserMulti": def("SelectionMode", "Edm.Int32", 0); break;
            }
            foreach (var p in f.Props.Properties())
            {
                var existing = defaults.Find(d => d.Name == p.Name);
                object v = p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null
                    : p.Value is Newtonsoft.Json.Linq.JArray a ? (object)a.Select(x => x.ToString()).ToList()
                    : p.Value is Newtonsoft.Json.Linq.JValue jv ? Atom.Fmt(jv.Value)
                    : p.Value.ToString(Newtonsoft.Json.Formatting.None);
                string type = existing?.Type ?? InferType(p.Value);
                if (existing != null) existing.Value = v;
                else defaults.Add(new Prop { Name = p.Name, Type = type, Value = v });
            }
            e.Props.AddRange(defaults);
            return e;
        }

        private static string InferType(Newtonsoft.Json.Linq.JToken t)
        {
            switch (t.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Boolean: return "Edm.Boolean";
                case Newtonsoft.Json.Linq.JTokenType.Integer: return "Edm.Int32";
                case Newtonsoft.Json.Linq.JTokenType.Float: return "Edm.Double";
                case Newtonsoft.Json.Linq.JTokenType.Array: return "Collection(Edm.String)";
                default: return "Edm.String";
            }
        }

        public Entry View(ListData l, ViewData v)
        {
            string url = ViewUrl(l, v);
            var xml = new StringBuilder();
            xml.Append("<View><ViewFields>");
            foreach (var f in v.ViewFields) xml.Append("<FieldRef Name=\"").Append(f).Append("\" />");
            xml.Append("</ViewFields></View>");
            // In this stub ListViewXml holds only the ViewFields element, while in SharePoint it
            // also carries the view's query, row limit and other view settings.
            return new Entry(ListPath(l) + "/Views(guid'" + v.Id + "')", "SP.View")
                .Add("DefaultView", "Edm.Boolean", v.DefaultView)
                .Add("Id", "Edm.Guid", v.Id)
                .Add("ListViewXml", xml.ToString())
                .Add("Scope", "Edm.Int32", v.Scope)
                .Add("ServerRelativeUrl", url)
                .Add("Title", v.Title)
                .Add("ViewQuery", v.ViewQuery);
        }

        public Entry Item(ListData l, ItemData it, ICollection<string> expand)
        {
            string path = ItemPath(l, it);
            var e = new Entry(path, l.ItemType) { ETag = "\"" + it.Version + "\"" };
            if (expand.Contains("fieldvaluesastext"))
                e.Links.Add(new Link { Title = "FieldValuesAsText", Href = path + "/FieldValuesAsText", Entry = FieldValuesAsText(l, it) });
            if (expand.Contains("contenttype"))
                e.Links.Add(new Link { Title = "ContentType", Href = path + "/ContentType", Entry = ContentType(l, l.CT(it.ContentType)) });
            if (expand.Contains("attachmentfiles"))
                e.Links.Add(new Link { Title = "AttachmentFiles", Href = path + "/AttachmentFiles", Feed = it.Attachments.Select(a => Attachment(l, it, a)).ToList() });

            e.Add("Id", "Edm.Int32", it.Id)
             .Add("ContentTypeId", l.ContentTypeId(it));
            foreach (var f in l.Fields)
            {
                if (e.HasProp(f.Name) || f.Type == "Computed" || f.Name == "ID" || f.Name == "ContentTypeId") continue;
                object raw = m.Raw(l, it, f.Name);
                switch (f.Name)
                {
                    case "FSObjType": e.Add(f.Name, "Edm.Int32", raw); continue;
                    case "File_x0020_Size": case "FileRef": case "FileDirRef": case "FileLeafRef": e.Add(f.Name, raw); continue;
                    case "UniqueId": case "GUID": e.Add(f.Name, "Edm.Guid", raw); continue;
                    case "Author": case "Editor": case "CheckoutUser": e.Add(f.Name + "Id", "Edm.Int32", raw); continue;
                }
                if (f.IsPersonOrLookup)
                {
                    if (f.IsMulti)
                        e.Add(f.Name + "Id", "Collection(Edm.Int32)", ((List<int>)raw ?? new List<int>()).Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList());
                    else e.Add(f.Name + "Id", "Edm.Int32", raw);
                    continue;
                }
                switch (f.Type)
                {
                    case "Number": case "Currency": e.Add(f.Name, "Edm.Double", raw); break;
                    case "Integer": case "Counter": e.Add(f.Name, "Edm.Int32", raw); break;
                    case "Boolean": case "Attachments": e.Add(f.Name, "Edm.Boolean", raw); break;
                    case "DateTime": e.Add(f.Name, "Edm.DateTime", raw); break;
                    case "Guid": e.Add(f.Name, "Edm.Guid", raw); break;
                    case "MultiChoice": e.Add(f.Name, "Collection(Edm.String)", raw ?? new List<string>()); break;
                    case "URL":
                        var u = raw as Newtonsoft.Json.Linq.JObject;
                        e.Add(f.Name, "SP.FieldUrlValue", u == null ? null : new List<Prop>
                        {
                            new Prop { Name = "Description", Type = "Edm.String", Value = (string)u["Description"] },
                            new Prop { Name = "Url", Type = "Edm.String", Value = (string)u["Url"] }
                        });
                        break;
                    default: e.Add(f.Name, raw); break;
                }
            }
            if (!e.HasProp("ID")) e.Add("ID", "Edm.Int32", it.Id);
            if (!e.HasProp("Attachments")) e.Add("Attachments", "Edm.Boolean", it.Attachments.Count > 0);
            if (!e.HasProp("GUID")) e.Add("GUID", "Edm.Guid", it.UniqueId);
            if (!e.HasProp("FSObjType")) e.Add("FSObjType", "Edm.Int32", it.FSObjType);
            // PermMask is whatever the item record holds, which is a full mask unless the data
            // file sets one, not the calling user's effective rights as SharePoint reports them.
            e.Add("PermMask", it.PermMask);
            return e;
        }

        private static string Escape(string name) { return name.Replace("_", "_x005f_"); }

        public Entry FieldValuesAsText(ListData l, ItemData it)
        {
            var e = new Entry(ItemPath(l, it) + "/FieldValuesAsText", "SP.FieldStringValues");
            foreach (var f in l.Fields) e.Add(Escape(f.Name), m.Text(l, it, f.Name));
            if (!e.HasProp("ContentType")) e.Add("ContentType", it.ContentType);
            return e;
        }

        /// <summary>
        /// In this stub a content type has only Name and StringId, while SharePoint's
        /// SP.ContentType also returns Id, Description, Group and other properties.
        /// </summary>
        public Entry ContentType(ListData l, ContentTypeData c)
        {
            return new Entry(ListPath(l) + "/ContentTypes('" + c.StringId + "')", "SP.ContentType")
                .Add("Name", c.Name)
                .Add("StringId", c.StringId);
        }

        /// <summary>
        /// In this stub an attachment carries only FileName, while SharePoint's SP.Attachment also
        /// returns its ServerRelativeUrl.
        /// </summary>
        public Entry Attachment(ListData l, ItemData it, string fileName)
        {
            return new Entry(ItemPath(l, it) + "/AttachmentFiles('" + Q(fileName) + "')", "SP.Attachment")
                .Add("FileName", fileName);
        }

        /// <summary>
        /// In this stub SP.File exposes only UniqueId and the ETag, while SharePoint also returns
        /// Name, ServerRelativeUrl, Length and other file properties.
        /// </summary>
        public Entry File(ListData l, ItemData it)
        {
            return new Entry("Web/GetFileByServerRelativeUrl('" + Q(it.FileRef) + "')", "SP.File") { ETag = "\"{" + it.UniqueId.ToString().ToUpperInvariant() + "}," + it.Version + "\"" }
                .Add("UniqueId", "Edm.Guid", it.UniqueId);
        }

        /// <summary>The list's root folder (it == null) or a folder item.</summary>
        public Entry Folder(ListData l, ItemData it)
        {
            string path = it == null ? l.RootUrl : it.FileRef;
            return new Entry("Web/GetFolderByServerRelativeUrl('" + Q(path) + "')", "SP.Folder")
                .Add("ServerRelativeUrl", path)
                .Add("UniqueId", "Edm.Guid", it?.UniqueId ?? l.RootFolderId);
        }

        public string AbsoluteUrl(string serverRelative) { return origin + serverRelative; }

        public string DisplayFormUrl(ListData l, ItemData it)
        {
            return origin + l.RootUrl + (l.IsLibrary ? "/Forms" : string.Empty) + "/DispForm.aspx?ID=" + it.Id;
        }
    }
}

// Stand-in for a SharePoint server, used to run the O365Comm library here: builds the OData
// entities (SP.Web, SP.User, SP.Group, SP.List, SP.Field*, SP.View, list items, SP.File,
// SP.Folder, SP.Attachment, SP.ContentType, SP.FieldStringValues) from the in-memory site.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace SharePointServer
{
    internal sealed class Entities
    {
        private readonly Model m;
        private readonly string origin;

        public Entities(Model model, string origin) { m = model; this.origin = origin; }

        private static string Q(string s) { return s.Replace("'", "''"); }
        public static string ListPath(ListData l) { return "Web/Lists(guid'" + l.Id + "')"; }
        public static string ItemPath(ListData l, ItemData it) { return ListPath(l) + "/Items(" + it.Id + ")"; }

        public Entry Web()
        {
            return new Entry("Web", "SP.Web")
                .Add("AllowRssFeeds", "Edm.Boolean", true)
                .Add("Created", "Edm.DateTime", m.Created)
                .Add("Description", m.Description)
                .Add("Id", "Edm.Guid", m.WebId)
                .Add("Language", "Edm.Int32", 1033)
                .Add("LastItemModifiedDate", "Edm.DateTime", m.Lists.SelectMany(l => l.Items).Select(i => i.Modified).DefaultIfEmpty(m.Created).Max())
                .Add("ServerRelativeUrl", m.ServerRelativeUrl)
                .Add("Title", m.Title)
                .Add("UIVersion", "Edm.Int32", 15)
                .Add("Url", origin + m.ServerRelativeUrl)
                .Add("WebTemplate", "STS");
        }

        public Entry Principal(UserData u)
        {
            if (u.IsGroup)
                return new Entry("Web/SiteGroups/GetById(" + u.Id + ")", "SP.Group")
                    .Add("Id", "Edm.Int32", u.Id)
                    .Add("IsHiddenInUI", "Edm.Boolean", false)
                    .Add("LoginName", u.LoginName)
                    .Add("Title", u.Title)
                    .Add("PrincipalType", "Edm.Int32", 8)
                    .Add("AllowMembersEditMembership", "Edm.Boolean", false)
                    .Add("Description", u.Description)
                    .Add("Email", u.Email)
                    .Add("OnlyAllowMembersViewMembership", "Edm.Boolean", true)
                    .Add("OwnerTitle", u.OwnerTitle);
            return new Entry("Web/GetUserById(" + u.Id + ")", "SP.User")
                .Add("Id", "Edm.Int32", u.Id)
                .Add("IsHiddenInUI", "Edm.Boolean", false)
                .Add("LoginName", u.LoginName)
                .Add("Title", u.Title)
                .Add("PrincipalType", "Edm.Int32", 1)
                .Add("Email", u.Email)
                .Add("IsShareByEmailGuestUser", "Edm.Boolean", false)
                .Add("IsSiteAdmin", "Edm.Boolean", u.IsSiteAdmin)
                .Add("UserId", "SP.UserIdInfo", null);
        }

        public Entry List(ListData l, ICollection<string> expand)
        {
            var e = new Entry(ListPath(l), "SP.List") { ETag = "\"" + l.Items.Count + "\"" };
            if (expand.Contains("rootfolder"))
                e.Links.Add(new Link { Title = "RootFolder", Href = ListPath(l) + "/RootFolder", Entry = Folder(l, null) });
            if (expand.Contains("contenttypes"))
                e.Links.Add(new Link { Title = "ContentTypes", Href = ListPath(l) + "/ContentTypes", Feed = l.ContentTypes.Select(c => ContentType(l, c)).ToList() });
            return e.Add("AllowContentTypes", "Edm.Boolean", true)
                .Add("BaseTemplate", "Edm.Int32", l.BaseTemplate)
                .Add("BaseType", "Edm.Int32", l.BaseType)
                .Add("ContentTypesEnabled", "Edm.Boolean", l.IsLibrary)
                .Add("Created", "Edm.DateTime", l.Created)
                .Add("DefaultViewUrl", ViewUrl(l, l.Views.FirstOrDefault(v => v.DefaultView) ?? l.Views.FirstOrDefault()))
                .Add("Description", l.Description)
                .Add("EnableAttachments", "Edm.Boolean", !l.IsLibrary)
                .Add("EnableFolderCreation", "Edm.Boolean", l.IsLibrary)
                .Add("EnableVersioning", "Edm.Boolean", l.IsLibrary)
                .Add("EntityTypeName", l.EntityTypeName)
                .Add("ForceCheckout", "Edm.Boolean", false)
                .Add("HasExternalDataSource", "Edm.Boolean", false)
                .Add("Hidden", "Edm.Boolean", false)
                .Add("Id", "Edm.Guid", l.Id)
                .Add("ItemCount", "Edm.Int32", l.Items.Count)
                .Add("LastItemModifiedDate", "Edm.DateTime", l.Items.Select(i => i.Modified).DefaultIfEmpty(l.Created).Max())
                .Add("ListItemEntityTypeFullName", l.ItemType)
                .Add("ParentWebUrl", m.ServerRelativeUrl)
                .Add("Title", l.Title);
        }

        private static string ViewUrl(ListData l, ViewData v)
        {
            return v == null ? null : l.RootUrl + (l.IsLibrary ? "/Forms/" : "/") + v.Url;
        }

        private static readonly Dictionary<string, int> Kinds = new Dictionary<string, int>
        {
            {"Integer",1},{"Text",2},{"Note",3},{"DateTime",4},{"Counter",5},{"Choice",6},{"Lookup",7},{"Boolean",8},
            {"Number",9},{"Currency",10},{"URL",11},{"Computed",12},{"Guid",14},{"MultiChoice",15},{"Calculated",17},
            {"File",18},{"Attachments",19},{"User",20},{"UserMulti",20},{"LookupMulti",7}
        };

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
            bool fromBase = f.Flag("FromBaseType") || Model.Special.Contains(f.Name) || f.Name == "Title";
            def("AutoIndexed", "Edm.Boolean", false);
            def("CanBeDeleted", "Edm.Boolean", !fromBase);
            def("DefaultValue", "Edm.String", null);
            def("Description", "Edm.String", string.Empty);
            def("Direction", "Edm.String", "none");
            def("EnforceUniqueValues", "Edm.Boolean", false);
            def("EntityPropertyName", "Edm.String", f.Name);
            def("Filterable", "Edm.Boolean", true);
            def("FromBaseType", "Edm.Boolean", fromBase);
            def("Group", "Edm.String", fromBase ? "_Hidden" : "Custom Columns");
            def("Hidden", "Edm.Boolean", false);
            def("Id", "Edm.Guid", f.Id);
            def("Indexed", "Edm.Boolean", false);
            def("InternalName", "Edm.String", f.Name);
            def("ReadOnlyField", "Edm.Boolean", false);
            def("Required", "Edm.Boolean", false);
            def("SchemaXml", "Edm.String", null);
            def("Scope", "Edm.String", l.RootUrl);
            def("Sealed", "Edm.Boolean", fromBase);
            def("Sortable", "Edm.Boolean", true);
            def("StaticName", "Edm.String", f.Name);
            def("Title", "Edm.String", f.Title);
            def("FieldTypeKind", "Edm.Int32", Kinds.TryGetValue(f.Type, out int k) ? k : 0);
            def("TypeAsString", "Edm.String", f.Type);
            def("TypeDisplayName", "Edm.String", f.Type);
            def("ValidationFormula", "Edm.String", null);
            def("ValidationMessage", "Edm.String", null);
            switch (f.Type)
            {
                case "Text": def("MaxLength", "Edm.Int32", 255); break;
                case "Note":
                    def("AllowHyperlink", "Edm.Boolean", false); def("AppendOnly", "Edm.Boolean", false);
                    def("NumberOfLines", "Edm.Int32", 6); def("RichText", "Edm.Boolean", false); break;
                case "Choice": case "MultiChoice":
                    def("EditFormat", "Edm.Int32", 0); def("FillInChoice", "Edm.Boolean", false);
                    def("Mappings", "Edm.String", null); def("Choices", "Collection(Edm.String)", new List<string>()); break;
                case "Number": case "Currency": case "Integer":
                    def("MaximumValue", "Edm.Double", double.MaxValue); def("MinimumValue", "Edm.Double", -double.MaxValue);
                    if (f.Type == "Currency") def("CurrencyLocaleId", "Edm.Int32", 1033);
                    break;
                case "DateTime":
                    def("DateTimeCalendarType", "Edm.Int32", 0); def("DisplayFormat", "Edm.Int32", 1); break;
                case "URL": def("DisplayFormat", "Edm.Int32", 0); break;
                case "Calculated": def("Formula", "Edm.String", string.Empty); def("OutputType", "Edm.Int32", 2); break;
                case "User": case "UserMulti": case "Lookup": case "LookupMulti":
                    def("AllowMultipleValues", "Edm.Boolean", f.Type.EndsWith("Multi"));
                    def("IsRelationship", "Edm.Boolean", false);
                    def("LookupField", "Edm.String", f.IsUser ? "ImnName" : "Title");
                    def("LookupList", "Edm.String", f.IsUser ? "{" + Model.NameGuid("userinfo") + "}" : string.Empty);
                    def("LookupWebId", "Edm.Guid", m.WebId);
                    if (f.IsUser) { def("Presence", "Edm.Boolean", true); def("SelectionGroup", "Edm.Int32", 0); def("SelectionMode", "Edm.Int32", 0); }
                    break;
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
            var schema = defaults.Find(d => d.Name == "SchemaXml");
            if (schema.Value == null) schema.Value = SchemaXml(l, f, defaults);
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

        private static string SchemaXml(ListData l, FieldData f, List<Prop> props)
        {
            Func<string, string> get = n => props.Find(p => p.Name == n)?.Value as string;
            Func<string, string> up = n => (get(n) ?? "false").ToUpperInvariant();
            var sb = new StringBuilder();
            sb.Append("<Field Type=\"").Append(f.Type).Append("\" DisplayName=\"").Append(SecurityElement.Escape(f.Title))
              .Append("\" Required=\"").Append(up("Required")).Append("\" EnforceUniqueValues=\"").Append(up("EnforceUniqueValues"))
              .Append("\" ID=\"{").Append(f.Id).Append("}\" SourceID=\"{").Append(l.Id).Append("}\" StaticName=\"").Append(f.Name)
              .Append("\" Name=\"").Append(f.Name).Append('"');
            if (up("Hidden") == "TRUE") sb.Append(" Hidden=\"TRUE\"");
            if (up("ReadOnlyField") == "TRUE") sb.Append(" ReadOnly=\"TRUE\"");
            switch (f.Type)
            {
                case "Choice": sb.Append(" Format=\"").Append(get("EditFormat") == "1" ? "RadioButtons" : "Dropdown").Append('"'); break;
                case "Number": case "Currency": case "Integer":
                    if (f.Has("MinimumValue")) sb.Append(" Min=\"").Append(get("MinimumValue")).Append('"');
                    if (f.Has("MaximumValue")) sb.Append(" Max=\"").Append(get("MaximumValue")).Append('"');
                    if (f.Type == "Currency") sb.Append(" LCID=\"").Append(get("CurrencyLocaleId")).Append("\" Decimals=\"2\"");
                    if (f.Has("Percentage")) sb.Append(" Percentage=\"").Append(up("Percentage")).Append('"');
                    break;
                case "DateTime": sb.Append(" Format=\"").Append(get("DisplayFormat") == "0" ? "DateOnly" : "DateTime").Append('"'); break;
                case "Note": sb.Append(" NumLines=\"").Append(get("NumberOfLines")).Append("\" RichText=\"").Append(up("RichText")).Append('"'); break;
                case "URL": sb.Append(" Format=\"Hyperlink\""); break;
                case "User": case "UserMulti": case "Lookup": case "LookupMulti":
                    sb.Append(" List=\"").Append(get("LookupList")).Append("\" ShowField=\"").Append(get("LookupField")).Append('"');
                    if (up("AllowMultipleValues") == "TRUE") sb.Append(" Mult=\"TRUE\"");
                    break;
                case "Calculated": case "Computed":
                    if (get("Format") != null) sb.Append(" Format=\"").Append(SecurityElement.Escape(get("Format"))).Append('"');
                    if (f.Has("OutputType")) sb.Append(" ResultType=\"").Append(f.Str("ResultType") ?? "Text").Append('"');
                    break;
            }
            sb.Append('>');
            if (f.Type == "Choice" || f.Type == "MultiChoice")
            {
                sb.Append("<CHOICES>");
                foreach (var c in f.Choices) sb.Append("<CHOICE>").Append(SecurityElement.Escape(c)).Append("</CHOICE>");
                sb.Append("</CHOICES>");
            }
            if (f.Type == "Calculated") sb.Append("<Formula>").Append(SecurityElement.Escape(get("Formula"))).Append("</Formula>");
            return sb.Append("</Field>").ToString();
        }

        public Entry View(ListData l, ViewData v)
        {
            string url = ViewUrl(l, v);
            var xml = new StringBuilder();
            xml.Append("<View Name=\"{").Append(v.Id.ToString().ToUpperInvariant()).Append("}\"")
               .Append(v.DefaultView ? " DefaultView=\"TRUE\"" : string.Empty)
               .Append(" Type=\"HTML\" DisplayName=\"").Append(SecurityElement.Escape(v.Title)).Append("\" Url=\"")
               .Append(SecurityElement.Escape(url)).Append("\" Level=\"1\" BaseViewID=\"1\" ContentTypeID=\"0x\"")
               .Append(v.Scope == 1 ? " Scope=\"Recursive\"" : v.Scope == 2 ? " Scope=\"RecursiveAll\"" : string.Empty)
               .Append("><Query>").Append(v.ViewQuery).Append("</Query><ViewFields>");
            foreach (var f in v.ViewFields) xml.Append("<FieldRef Name=\"").Append(f).Append("\" />");
            xml.Append("</ViewFields><RowLimit Paged=\"TRUE\">").Append(v.RowLimit)
               .Append("</RowLimit><JSLink>clienttemplates.js</JSLink><XslLink Default=\"TRUE\">main.xsl</XslLink><Toolbar Type=\"Standard\"/></View>");
            return new Entry(ListPath(l) + "/Views(guid'" + v.Id + "')", "SP.View")
                .Add("BaseViewId", "1")
                .Add("DefaultView", "Edm.Boolean", v.DefaultView)
                .Add("Hidden", "Edm.Boolean", false)
                .Add("HtmlSchemaXml", xml.ToString())
                .Add("Id", "Edm.Guid", v.Id)
                .Add("ListViewXml", xml.ToString())
                .Add("MobileDefaultView", "Edm.Boolean", v.DefaultView)
                .Add("Paged", "Edm.Boolean", true)
                .Add("PersonalView", "Edm.Boolean", false)
                .Add("ReadOnlyView", "Edm.Boolean", false)
                .Add("RowLimit", "Edm.Int32", v.RowLimit)
                .Add("Scope", "Edm.Int32", v.Scope)
                .Add("ServerRelativeUrl", url)
                .Add("Title", v.Title)
                .Add("ViewQuery", v.ViewQuery)
                .Add("ViewType", "HTML");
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

            e.Add("FileSystemObjectType", "Edm.Int32", it.FSObjType)
             .Add("Id", "Edm.Int32", it.Id)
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
            e.Add("PermMask", "0x7fffffffffffffff");
            e.Add("OData__UIVersionString", it.Major + "." + it.Minor);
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

        public Entry ContentType(ListData l, ContentTypeData c)
        {
            return new Entry(ListPath(l) + "/ContentTypes('" + c.StringId + "')", "SP.ContentType")
                .Add("Description", c.Description)
                .Add("Group", c.Group)
                .Add("Hidden", "Edm.Boolean", false)
                .Add("Name", c.Name)
                .Add("StringId", c.StringId);
        }

        public Entry Attachment(ListData l, ItemData it, string fileName)
        {
            return new Entry(ItemPath(l, it) + "/AttachmentFiles('" + Q(fileName) + "')", "SP.Attachment")
                .Add("FileName", fileName)
                .Add("ServerRelativeUrl", l.RootUrl + "/Attachments/" + it.Id + "/" + fileName);
        }

        public Entry File(ListData l, ItemData it)
        {
            var checkout = it.CheckoutUserId.HasValue ? m.Principal(it.CheckoutUserId.Value) : null;
            return new Entry("Web/GetFileByServerRelativeUrl('" + Q(it.FileRef) + "')", "SP.File") { ETag = "\"{" + it.UniqueId.ToString().ToUpperInvariant() + "}," + it.Version + "\"" }
                .Add("CheckInComment", it.CheckInComment)
                .Add("CheckOutType", "Edm.Int32", checkout == null ? 2 : 0)
                .Add("ContentTag", "{" + it.UniqueId.ToString().ToUpperInvariant() + "}," + it.Version + "," + it.Version)
                .Add("CustomizedPageStatus", "Edm.Int32", 0)
                .Add("ETag", "\"{" + it.UniqueId.ToString().ToUpperInvariant() + "}," + it.Version + "\"")
                .Add("Exists", "Edm.Boolean", true)
                .Add("Length", "Edm.Int64", (long)(it.Content?.Length ?? 0))
                .Add("Level", "Edm.Byte", checkout == null ? 1 : 255)
                .Add("MajorVersion", "Edm.Int32", it.Major)
                .Add("MinorVersion", "Edm.Int32", it.Minor)
                .Add("Name", it.Leaf)
                .Add("ServerRelativeUrl", it.FileRef)
                .Add("TimeCreated", "Edm.DateTime", it.Created)
                .Add("TimeLastModified", "Edm.DateTime", it.Modified)
                .Add("Title", it.Values.TryGetValue("Title", out var t) ? t?.ToString() : null)
                .Add("UIVersion", "Edm.Int32", it.Major * 512 + it.Minor)
                .Add("UIVersionLabel", it.Major + "." + it.Minor)
                .Add("UniqueId", "Edm.Guid", it.UniqueId);
        }

        /// <summary>The list's root folder (it == null) or a folder item.</summary>
        public Entry Folder(ListData l, ItemData it)
        {
            string path = it == null ? l.RootUrl : it.FileRef;
            int count = l.Items.Count(i => Model.SamePath(i.Dir, path));
            return new Entry("Web/GetFolderByServerRelativeUrl('" + Q(path) + "')", "SP.Folder")
                .Add("Exists", "Edm.Boolean", true)
                .Add("IsWOPIEnabled", "Edm.Boolean", false)
                .Add("ItemCount", "Edm.Int32", count)
                .Add("Name", it == null ? l.Url.Substring(l.Url.LastIndexOf('/') + 1) : it.Leaf)
                .Add("ProgID", null)
                .Add("ServerRelativeUrl", path)
                .Add("TimeCreated", "Edm.DateTime", it?.Created ?? l.Created)
                .Add("TimeLastModified", "Edm.DateTime", it?.Modified ?? l.Created)
                .Add("UniqueId", "Edm.Guid", it?.UniqueId ?? l.RootFolderId)
                .Add("WelcomePage", string.Empty);
        }

        public string AbsoluteUrl(string serverRelative) { return origin + serverRelative; }

        public string DisplayFormUrl(ListData l, ItemData it)
        {
            return origin + l.RootUrl + (l.IsLibrary ? "/Forms" : string.Empty) + "/DispForm.aspx?ID=" + it.Id;
        }
    }
}

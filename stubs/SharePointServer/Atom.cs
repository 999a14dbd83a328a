// Stand-in for a SharePoint server, used to run the O365Comm library here: the OData v3 Atom
// documents (entries, feeds, inline expansions) and the OData error document it answers with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace SharePointServer
{
    /// <summary>One d: property. Value is null, a string, a List&lt;string&gt; (a collection) or a List&lt;Prop&gt; (a complex value).</summary>
    internal sealed class Prop
    {
        public string Name, Type;
        public object Value;
    }

    /// <summary>An inline expansion: an entry, or a feed when Feed is set.</summary>
    internal sealed class Link
    {
        public string Title, Href;
        public Entry Entry;
        public List<Entry> Feed;
    }

    internal sealed class Entry
    {
        public string Id, Type, ETag;
        public List<Prop> Props = new List<Prop>();
        public List<Link> Links = new List<Link>();

        public Entry(string id, string type) { Id = id; Type = type; }

        /// <summary>Adds a property; value may be string, bool, int, long, double, DateTime, Guid, a list or null.</summary>
        public Entry Add(string name, string edmType, object value)
        {
            Props.Add(new Prop { Name = name, Type = edmType, Value = Atom.Fmt(value) });
            return this;
        }

        public Entry Add(string name, object value) { return Add(name, "Edm.String", value); }

        public bool HasProp(string name) { return Props.Exists(p => p.Name == name); }
    }

    internal static class Atom
    {
        public const string NsAtom = "http://www.w3.org/2005/Atom";
        public const string NsD = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public const string NsM = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private const string Related = "http://schemas.microsoft.com/ado/2007/08/dataservices/related/";
        private const string Scheme = "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme";

        public static object Fmt(object v)
        {
            var inv = CultureInfo.InvariantCulture;
            if (v == null || v is string || v is List<string> || v is List<Prop>) return v;
            if (v is bool b) return b ? "true" : "false";
            if (v is DateTime d) return Model.Iso(d);
            if (v is double n) return Model.Num(n);
            if (v is Guid g) return g.ToString();
            if (v is IFormattable f) return f.ToString(null, inv);
            return v.ToString();
        }

        /// <summary>A UTF-8 XML document (no byte order mark) that write fills.</summary>
        private static byte[] Document(Action<XmlWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    w.WriteStartDocument();
                    write(w);
                    w.WriteEndDocument();
                }
                return ms.ToArray();
            }
        }

        private static void Namespaces(XmlWriter w, string apiBase)
        {
            w.WriteAttributeString("xml", "base", null, apiBase);
            w.WriteAttributeString("xmlns", NsAtom);
            w.WriteAttributeString("xmlns", "d", null, NsD);
            w.WriteAttributeString("xmlns", "m", null, NsM);
            w.WriteAttributeString("xmlns", "georss", null, "http://www.georss.org/georss");
            w.WriteAttributeString("xmlns", "gml", null, "http://www.opengis.net/gml");
        }

        public static byte[] EntryDocument(Entry e, string apiBase)
        {
            return Document(w => WriteEntry(w, e, apiBase, true));
        }

        public static byte[] FeedDocument(string id, List<Entry> entries, string apiBase)
        {
            return Document(w => WriteFeed(w, id, entries, apiBase, true));
        }

        private static void WriteFeed(XmlWriter w, string id, List<Entry> entries, string apiBase, bool top)
        {
            w.WriteStartElement("feed", NsAtom);
            if (top) Namespaces(w, apiBase);
            w.WriteElementString("id", NsAtom, apiBase + id);
            w.WriteStartElement("title", NsAtom);
            w.WriteAttributeString("type", "text");
            w.WriteEndElement();
            w.WriteElementString("updated", NsAtom, Model.Iso(DateTime.UtcNow));
            foreach (var e in entries) WriteEntry(w, e, apiBase, false);
            w.WriteStartElement("link", NsAtom);
            w.WriteAttributeString("rel", "self");
            w.WriteAttributeString("href", id);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteEntry(XmlWriter w, Entry e, string apiBase, bool top)
        {
            w.WriteStartElement("entry", NsAtom);
            if (top) Namespaces(w, apiBase);
            if (e.ETag != null) w.WriteAttributeString("m", "etag", NsM, e.ETag);
            w.WriteElementString("id", NsAtom, apiBase + e.Id);
            w.WriteStartElement("category", NsAtom);
            w.WriteAttributeString("term", e.Type);
            w.WriteAttributeString("scheme", Scheme);
            w.WriteEndElement();
            // Only expansions get a link here, whereas SharePoint also writes a deferred link,
            // without m:inline, for each navigation property that was not expanded.
            w.WriteStartElement("link", NsAtom);
            w.WriteAttributeString("rel", "edit");
            w.WriteAttributeString("href", e.Id);
            w.WriteEndElement();
            foreach (var l in e.Links)
            {
                w.WriteStartElement("link", NsAtom);
                w.WriteAttributeString("rel", Related + l.Title);
                w.WriteAttributeString("type", "application/atom+xml;type=" + (l.Feed != null ? "feed" : "entry"));
                w.WriteAttributeString("title", l.Title);
                w.WriteAttributeString("href", l.Href);
                w.WriteStartElement("m", "inline", NsM);
                if (l.Feed != null) WriteFeed(w, l.Href, l.Feed, apiBase, false);
                else WriteEntry(w, l.Entry, apiBase, false);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteElementString("title", NsAtom, string.Empty);
            w.WriteElementString("updated", NsAtom, Model.Iso(DateTime.UtcNow));
            w.WriteStartElement("author", NsAtom);
            w.WriteElementString("name", NsAtom, string.Empty);
            w.WriteEndElement();
            w.WriteStartElement("content", NsAtom);
            w.WriteAttributeString("type", "application/xml");
            w.WriteStartElement("m", "properties", NsM);
            foreach (var p in e.Props) WriteProp(w, p);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteProp(XmlWriter w, Prop p)
        {
            w.WriteStartElement("d", p.Name, NsD);
            if (p.Type != "Edm.String") w.WriteAttributeString("m", "type", NsM, p.Type);
            if (p.Value == null) w.WriteAttributeString("m", "null", NsM, "true");
            else if (p.Value is List<string> items)
                foreach (var s in items) w.WriteElementString("d", "element", NsD, s);
            else if (p.Value is List<Prop> complex)
                foreach (var c in complex) WriteProp(w, c);
            else w.WriteString((string)p.Value);
            w.WriteEndElement();
        }

        /// <summary>A bare null d: value document, as SharePoint answers a service operation without a result.</summary>
        public static byte[] ValueDocument(string name)
        {
            return Document(w =>
            {
                w.WriteStartElement("d", name, NsD);
                w.WriteAttributeString("xmlns", "d", null, NsD);
                w.WriteAttributeString("xmlns", "m", null, NsM);
                w.WriteAttributeString("m", "null", NsM, "true");
                w.WriteEndElement();
            });
        }

        /// <summary>The contextinfo reply (SP.ContextWebInformation).</summary>
        public static byte[] ContextInfo(string digest)
        {
            // Only the two form digest properties are written, with a fixed 1800-second timeout,
            // whereas SharePoint's reply also carries LibraryVersion, SiteFullUrl, WebFullUrl and
            // SupportedSchemaVersions.
            return Document(w =>
            {
                w.WriteStartElement("d", "GetContextWebInformation", NsD);
                w.WriteAttributeString("xmlns", "d", null, NsD);
                w.WriteAttributeString("xmlns", "m", null, NsM);
                w.WriteAttributeString("xmlns", "georss", null, "http://www.georss.org/georss");
                w.WriteAttributeString("xmlns", "gml", null, "http://www.opengis.net/gml");
                w.WriteAttributeString("m", "type", NsM, "SP.ContextWebInformation");
                WriteProp(w, new Prop { Name = "FormDigestTimeoutSeconds", Type = "Edm.Int32", Value = "1800" });
                WriteProp(w, new Prop { Name = "FormDigestValue", Type = "Edm.String", Value = digest });
                w.WriteEndElement();
            });
        }

        public static byte[] Error(string code, string message)
        {
            return Document(w =>
            {
                w.WriteStartElement("m", "error", NsM);
                w.WriteAttributeString("xmlns", "m", null, NsM);
                w.WriteElementString("m", "code", NsM, code);
                w.WriteStartElement("m", "message", NsM);
                w.WriteAttributeString("xml", "lang", null, "en-US");
                w.WriteString(message);
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }
    }
}

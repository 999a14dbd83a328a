/*
 * Checks the General and SharePoint helpers that need no server: cutting page, list and library
 * URLs down to their site, escaping names for URLs and XML, decoding numeric character references,
 * splitting choice text, reading authentication headers, moving cookies between sites, building
 * creation URIs and filtering Atom entries by e-mail. Each test pairs ordinary input with edge
 * cases such as null or empty text, unparseable URIs, absent headers and empty containers.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml;
using O365Comm.Utilities;
using Xunit;

namespace O365Comm.Tests
{
    public class GeneralTests
    {
        [Fact]
        public void ContainerUriOfAPageOrListIsTheSite()
        {
            // BuildContainerUri lowercases the text, drops the list path and the query, and ends
            // with a slash. The second case shows that backslashes are read as slashes and that
            // http is assumed when no scheme is given.
            Assert.Equal("http://host/sites/demo/",
                General.BuildContainerUri("HTTP://Host/Sites/Demo/Lists/Issues/AllItems.aspx?View=1").ToString());
            Assert.Equal("http://host/sites/demo/", General.BuildContainerUri(@"host\sites\demo").ToString());
            // Text that does not parse as a URI gives null rather than throwing.
            Assert.Null(General.BuildContainerUri("1host:99999/"));

            // EnsureContainerUri keeps the scheme and port, lowercases the path, and drops
            // fragments, page names, list paths and library folders, ending with a slash.
            Assert.Equal("https://host/sites/demo/",
                General.EnsureContainerUri(new Uri("https://host/sites/demo/sitepages/home.aspx#top")).ToString());
            Assert.Equal("https://host/sites/demo/",
                General.EnsureContainerUri(new Uri("https://host/Sites/Demo/Lists/Issues/AllItems.aspx")).ToString());
            Assert.Equal("https://host/sites/demo/",
                General.EnsureContainerUri(new Uri("https://host/sites/demo/Shared%20Documents/folder/")).ToString());
            Assert.Equal("https://host:8443/sites/demo/",
                General.EnsureContainerUri(new Uri("https://host:8443/sites/demo")).ToString());
        }

        [Fact]
        public void NormalizeSiteUrlCutsPagesListsAndFormsAndKeepsCase()
        {
            // Unlike the two helpers above, NormalizeSiteUrl keeps the case and cuts at a Forms,
            // Lists, _layouts or SitePages segment. A URL with nothing to cut comes back
            // unchanged, without a trailing slash.
            Assert.Equal("https://Host/Sites/Demo/", General.NormalizeSiteUrl("https://Host/Sites/Demo/Shared Documents/Forms/AllItems.aspx"));
            Assert.Equal("https://Host/Sites/Demo/", General.NormalizeSiteUrl("https://Host/Sites/Demo/Lists/Issues/NewForm.aspx"));
            Assert.Equal("https://Host/Sites/Demo/", General.NormalizeSiteUrl("https://Host/Sites/Demo/_layouts/15/start.aspx"));
            Assert.Equal("https://Host/Sites/Demo/", General.NormalizeSiteUrl("https://Host/Sites/Demo/SitePages/Home.aspx"));
            Assert.Equal("https://Host/Sites/Demo", General.NormalizeSiteUrl("https://Host/Sites/Demo"));
            Assert.Equal(string.Empty, General.NormalizeSiteUrl(null));
        }

        [Fact]
        public void EscapeAndUnescapeRoundTrip()
        {
            const string name = "50% a/b\\c:d*e?f<g>h|i[j]k'l";
            string escaped = General.Escape(name);

            // Escape percent-encodes the space and every special character in this input, %
            // included, and Unescape restores the original text.
            Assert.Equal("50%25%20a%2Fb%5Cc%3Ad%2Ae%3Ff%3Cg%3Eh%7Ci%5Bj%5Dk%27l", escaped);
            Assert.Equal(name, General.Unescape(escaped));
            // An existing escape is not kept: %41 becomes %2541. On unescape, an incomplete %4 is
            // left as it stands.
            Assert.Equal("%2541", General.Escape("%41"));
            Assert.Equal("a%4", General.Unescape("a%4"));
            // Of this input, XMLEscape encodes only the quotes, the slash and the percent sign,
            // leaving spaces, colons, asterisks, question marks and bars as they are.
            Assert.Equal("a b:c*d?e|f%22g%22%2Fh%25", General.XMLEscape("a b:c*d?e|f\"g\"/h%"));
            Assert.Equal(string.Empty, General.Escape(null));
            Assert.Equal(string.Empty, General.Unescape(string.Empty));
            Assert.Equal(string.Empty, General.XMLEscape(null));
        }

        [Fact]
        public void AmpDecoderReplacesDecimalReferences()
        {
            // Each decimal reference &#n; is replaced by the character with that code, so 60 and
            // 62 give the angle brackets.
            Assert.Equal("a<b>c", General.AmpDecoder("a&#60;b&#62;c"));
            // A decoded '&' that starts a new reference is decoded too.
            Assert.Equal("A", General.AmpDecoder("&#38;#65;"));
            // A reference without its closing semicolon stays as plain text, and the hexadecimal
            // form throws FormatException, since the text after &# is read as decimal.
            Assert.Equal("x&#60", General.AmpDecoder("x&#60"));
            Assert.Throws<FormatException>(() => General.AmpDecoder("&#x3C;"));
        }

        [Fact]
        public void SplitChoicesTrimsAndDropsEmptiesAndRepeats()
        {
            // The text is split on both semicolons and commas and each piece is trimmed. Empty
            // pieces and the repeated a are dropped, and first-seen order is kept.
            Assert.Equal(new[] { "a", "b", "c", "d" }, General.SplitChoices(" a; b,a;;c , d,"));
            Assert.Empty(General.SplitChoices(null));
        }

        [Fact]
        public void HeaderReadersReadTheirHeadersOrGiveNothing()
        {
            var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            // The MS-DAV extension error header carries a form-based-authentication error text,
            // escaped with '+' for spaces, and IsFormBaseWebDavError must recognise it.
            response.Headers.TryAddWithoutValidation("X-MSDAVEXT_Error",
                Uri.EscapeDataString("917656; Access denied. Before opening files in this location, you must first browse to the web site and select the option to login automatically.").Replace("%20", "+"));
            response.Headers.TryAddWithoutValidation("WWW-Authenticate", "Bearer realm=\"r\"");
            response.Headers.TryAddWithoutValidation("X-FORMS_BASED_AUTH_REQUIRED", "https://login.example.com/auth");
            response.Headers.TryAddWithoutValidation("X-FORMS_BASED_AUTH_RETURN_URL", "https://host/done");
            response.Headers.TryAddWithoutValidation("X-FORMS_BASED_AUTH_DIALOG_SIZE", "800x600");

            Assert.True(General.IsFormBaseWebDavError(General.GetMsDavExtError(response.Headers)));
            Assert.Equal("Bearer realm=\"r\"", General.GetWwwAuthenticate(response.Headers));
            Assert.Equal(new Uri("https://login.example.com/auth"), General.GetAuthorizationUrl(response.Headers));
            Assert.Equal(new Uri("https://host/done"), General.GetAuthorizationReturnUrl(response.Headers));
            Size size = General.GetDimensions(response.Headers);
            Assert.True(size.IsValid);
            Assert.Equal(800, size.Width);
            Assert.Equal(600, size.Height);

            // With no headers, each reader falls back: the text readers give empty strings, and
            // the URI and size readers give null.
            var empty = new HttpResponseMessage().Headers;
            Assert.Equal(string.Empty, General.GetMsDavExtError(empty));
            Assert.Equal(string.Empty, General.GetWwwAuthenticate(empty));
            Assert.Null(General.GetAuthorizationUrl(empty));
            Assert.Null(General.GetAuthorizationReturnUrl(empty));
            Assert.Null(General.GetDimensions(empty));
        }

        [Fact]
        public void FillCookieContainerMovesHostCookiesToTheNewSite()
        {
            var srcUri = new Uri("http://src.example.com/sites/a/page");
            var dstUri = new Uri("http://dst.example.com/sites/b/");
            var src = new CookieContainer();
            src.Add(new Cookie("host", "1", "/sites/a", "src.example.com"));
            src.Add(new Cookie("root", "2", "/", "src.example.com"));
            src.Add(new Cookie("shared", "3", "/sites", ".example.com"));
            var dst = new CookieContainer();

            // Cookies bound to the source host get the destination host, and a path under the
            // source site moves to the destination site path. Root-path cookies and parent-domain
            // cookies keep their domain and path.
            Assert.True(General.FillCookieContainer(src, srcUri, dst, dstUri));

            var copied = dst.GetCookies(dstUri).Cast<Cookie>().ToDictionary(c => c.Name);
            Assert.Equal("dst.example.com", copied["host"].Domain);
            Assert.Equal("/sites/b/", copied["host"].Path);
            Assert.Equal("/", copied["root"].Path);
            Assert.Equal(".example.com", copied["shared"].Domain);
            Assert.Equal("/sites", copied["shared"].Path);

            // An empty source container copies nothing, so the call returns false.
            Assert.False(General.FillCookieContainer(new CookieContainer(), srcUri, new CookieContainer(), dstUri));
        }

        [Fact]
        public void BuildCreateUriAddsRootFolderAndFolderType()
        {
            var list = new Uri("http://host/sites/demo/Lists/Docs");

            // A null list URI gives null, and a blank folder gives the list URI unchanged.
            // Otherwise RootFolder gets a leading slash, and creating a folder adds Type=1.
            Assert.Null(SharePoint.BuildCreateUri(null, "/x", false));
            Assert.Equal(list, SharePoint.BuildCreateUri(list, " ", false));
            Assert.Equal("http://host/sites/demo/Lists/Docs?Type=1", SharePoint.BuildCreateUri(list, null, true).ToString());
            Assert.Equal("http://host/sites/demo/Lists/Docs?RootFolder=/Docs/Sub", SharePoint.BuildCreateUri(list, "Docs/Sub", false).ToString());
            Assert.Equal("http://host/sites/demo/Lists/Docs?RootFolder=/Sub&Type=1", SharePoint.BuildCreateUri(list, "/Sub", true).ToString());
            // The ampersand, hash and plus would break the query, so they are percent-encoded in
            // RootFolder while the slashes stay.
            Assert.Equal("http://host/sites/demo/Lists/Docs?RootFolder=/R%26D/%231%2B2", SharePoint.BuildCreateUri(list, "R&D/#1+2", false).AbsoluteUri);
        }

        [Fact]
        public void MemberAndGroupFiltersNeedAnEmail()
        {
            const string entry = "<entry xmlns=\"http://www.w3.org/2005/Atom\" " +
                "xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" " +
                "xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">" +
                "<content><m:properties><d:Title>{0}</d:Title>{1}</m:properties></content></entry>";
            var withEmail = new XmlDocument();
            withEmail.LoadXml(string.Format(entry, "Jane", "<d:Email>jane@example.com</d:Email>"));
            var emptyEmail = new XmlDocument();
            emptyEmail.LoadXml(string.Format(entry, "Team", "<d:Email />"));
            var noEmail = new XmlDocument();
            noEmail.LoadXml(string.Format(entry, "Owners", string.Empty));

            // FindValue evaluates the XPath with the d and m prefixes resolved, and gives an empty
            // string for a null node.
            Assert.Equal("Jane", SharePoint.FindValue(withEmail.DocumentElement, ".//m:properties/d:Title"));
            Assert.Equal(string.Empty, SharePoint.FindValue(null, ".//d:Title"));
            Assert.True(SharePoint.PassMemberFilter(withEmail.DocumentElement));
            // The member filter refuses an entry whose Email is empty, and the group filter
            // refuses one with no Email element.
            Assert.False(SharePoint.PassMemberFilter(emptyEmail.DocumentElement));
            Assert.True(SharePoint.PassGroupFilter(withEmail.DocumentElement));
            Assert.False(SharePoint.PassGroupFilter(noEmail.DocumentElement));
        }
    }
}

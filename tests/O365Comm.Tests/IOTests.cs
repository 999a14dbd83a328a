/*
 * Tests how IO turns SharePoint error replies into exceptions. Offline tests build m:error
 * documents in the data-services metadata namespace, check that ThrowIfError raises SPException
 * with code, type, message and request URI, and check which text GetErrorInfo picks. Server tests
 * read a missing item, send a query with a bad number, and fetch a reply that is not XML through
 * the site fixture.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Elnerex.IO.Utilities;
using O365Comm.Connectors;
using O365Comm.REST;
using Xunit;

namespace O365Comm.Tests
{
    public class IOTests
    {
        private const string cMetadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        /// <summary>
        /// Builds a root m:error element holding a code and an en-US message, the shape the error
        /// readers look for.
        /// </summary>
        private static XmlDocument errorDocument(string code, string message)
        {
            var document = new XmlDocument();
            document.LoadXml("<m:error xmlns:m=\"" + cMetadata + "\"><m:code>" + code + "</m:code>"
                + "<m:message xml:lang=\"en-US\">" + message + "</m:message></m:error>");
            return document;
        }

        [Fact]
        public void ThrowIfErrorRaisesTheErrorDocumentsSPException()
        {
            var api = new Uri("http://server/sites/demo/_api/web/lists/getbytitle('Docs')/RootFolder/Files/Add(overwrite=false,url='a.txt')");
            XmlDocument document = errorDocument("-2130575257, Microsoft.SharePoint.SPException", "A file with the name a.txt already exists.");

            // The code text before the comma becomes SPCode and the type name after it becomes
            // SPType. The message and the request URI are carried over as well.
            var e = Assert.Throws<SPException>(() => IO.ThrowIfError(document, api));
            Assert.Equal((int)SPException.ErrorCodes.NameAlreadyExists, e.SPCode);
            Assert.Equal("Microsoft.SharePoint.SPException", e.SPType);
            Assert.Equal("A file with the name a.txt already exists.", e.Message);
            Assert.Equal(api, e.SPUri);

            // the m:error element itself is an error document too
            Assert.Throws<SPException>(() => IO.ThrowIfError(document.DocumentElement, api));

            var entry = new XmlDocument();
            entry.LoadXml("<entry xmlns=\"http://www.w3.org/2005/Atom\"><m:error xmlns:m=\"" + cMetadata + "\" /></entry>");
            // An m:error nested inside an entry is not at the root, so it raises nothing, and
            // neither does a null document.
            IO.ThrowIfError(entry, api);
            IO.ThrowIfError(null, api);
        }

        [Fact]
        public void GetErrorInfoGivesTheMessageElseTheCode()
        {
            // GetErrorInfo gives the message, falls back to the code text when the message is
            // empty, and falls back to a fixed text when both are empty. A document with no error,
            // or null, gives null.
            Assert.Equal("Item does not exist.", IO.GetErrorInfo(errorDocument("-2147024809, System.ArgumentException", "Item does not exist.")));
            Assert.Equal("-1, System.ArgumentException", IO.GetErrorInfo(errorDocument("-1, System.ArgumentException", "")));
            Assert.Equal("Unknown SharePoint error.", IO.GetErrorInfo(errorDocument("", "")));

            var entry = new XmlDocument();
            entry.LoadXml("<entry xmlns=\"http://www.w3.org/2005/Atom\"><title>error</title></entry>");
            Assert.Null(IO.GetErrorInfo(entry));
            Assert.Null(IO.GetErrorInfo(null));
        }
    }

    public class IOServerTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public IOServerTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public async Task ItemReadsRaiseTheServersErrors()
        {
            List list = mFixture.OpenList("Issues");

            var missing = await Assert.ThrowsAsync<SPException>(
                () => list.ReadItemAsync(CancellationToken.None, "999", string.Empty, string.Empty));
            Assert.Equal(-2147024809, missing.SPCode);
            Assert.Contains("Item does not exist", missing.Message);

            // Comparing the Number field Effort with the text lots makes the server refuse the
            // request as an invalid client query.
            var query = new Query(new List<Predicate> { new Predicate("Effort", "Number", Predicate.Comparisons.Equals, "lots", false) });
            var bad = await Assert.ThrowsAsync<SPException>(
                () => list.ReadItemsAsync(CancellationToken.None, new RequestParams { Query = query }));
            Assert.True(bad.IsInvalidClientQueryException);
            Assert.Contains("'lots' is not a number", bad.Message);
        }

        [Fact]
        public void AReplyThatIsNotXmlRaisesARequestError()
        {
            // a text file stands for a sign-in page answered with 200
            Uri text = new Uri(mFixture.SiteUri, "/sites/demo/Shared%20Documents/readme.txt");
            // IO.Get must refuse a body that is not XML even when the status is 200, raising
            // HttpRequestResultException that carries that status.
            var e = Assert.Throws<HttpRequestResultException>(() => IO.Get(AuthorizationsManager.GetAuthorization(mFixture.SiteUri), text));
            Assert.Equal(HttpStatusCode.OK, e.StatusCode);
            Assert.Contains("is not XML", e.Message);
        }
    }
}

/*
 * Runs File operations against the document library of the shared SiteFixture: creating files at
 * the root or inside a folder item, name clashes, upload and download, checkout, check-in and
 * cancel, calls made with a per-site token provider, and deletion. Each test makes files with
 * fresh names, so state left by one test does not collide with another. Content is written to
 * temporary local files before upload, then read back through DownloadStreamAsync as UTF-8 text.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Connectors;
using O365Comm.REST;
using Xunit;
using File = O365Comm.Connectors.File;

namespace O365Comm.Tests
{
    public class FileTests : IClassFixture<SiteFixture>
    {
        private const string cLibrary = "Shared Documents";
        private const string cRoot = "/sites/demo/Shared Documents";

        private readonly SiteFixture mFixture;

        public FileTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>
        /// Writes the text to a new temporary file and returns its path, for File.CreateAsync or
        /// UploadAsync to read.
        /// </summary>
        private static string LocalFile(string text)
        {
            string path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Downloads the file and reads the whole stream as UTF-8. The stream is asserted non-null
        /// because DownloadStreamAsync gives null for a deleted file.
        /// </summary>
        private static async Task<string> ReadAllAsync(File file)
        {
            using (Stream stream = await file.DownloadStreamAsync(CancellationToken.None))
            {
                Assert.NotNull(stream);
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reads a library item by id. Items of this library come back as File, so the cast holds.
        /// </summary>
        private static async Task<File> ReadFileAsync(List list, string id)
        {
            return (File)await list.ReadItemAsync(CancellationToken.None, id, string.Empty, string.Empty);
        }

        private async Task<File> CreateAsync(List list, string name, string text)
        {
            File file = await File.CreateAsync(LocalFile(text), name, list, null, CancellationToken.None);
            Assert.NotNull(file);
            return file;
        }

        [Fact]
        public async Task CreatesFilesInTheRootAndInAFolder()
        {
            List list = mFixture.OpenList(cLibrary);
            // Item 1 is the Reports folder, as the expected paths below show. Passing it as parent
            // puts the new file under it, while null puts the file at the library root.
            Item reports = await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);

            File inRoot = await File.CreateAsync(LocalFile("root text"), "created-root.txt", list, null, CancellationToken.None);
            File inFolder = await File.CreateAsync(LocalFile("folder text"), "created-sub.txt", list, reports, CancellationToken.None);

            Assert.Equal(cRoot + "/created-root.txt", inRoot.FileReference);
            Assert.Equal(cRoot + "/Reports/created-sub.txt", inFolder.FileReference);
            Assert.Equal("folder text", await ReadAllAsync(inFolder));
        }

        [Fact]
        public async Task CreateWithAnExistingNameThrowsNameAlreadyExists()
        {
            List list = mFixture.OpenList(cLibrary);
            Item reports = await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);

            var inRoot = await Assert.ThrowsAsync<SPException>(() =>
                File.CreateAsync(LocalFile("x"), "readme.txt", list, null, CancellationToken.None));
            var inFolder = await Assert.ThrowsAsync<SPException>(() =>
                File.CreateAsync(LocalFile("x"), "q1-summary.txt", list, reports, CancellationToken.None));

            // The root case and the folder case report the same NameAlreadyExists code, and the
            // existing item 6 keeps its text.
            Assert.Equal((int)SPException.ErrorCodes.NameAlreadyExists, inRoot.SPCode);
            Assert.Equal((int)SPException.ErrorCodes.NameAlreadyExists, inFolder.SPCode);
            Assert.Equal("Welcome to the demo site documents.", await ReadAllAsync(await ReadFileAsync(list, "6")));
        }

        [Fact]
        public async Task UploadReplacesTheContentThatDownloadGivesBack()
        {
            List list = mFixture.OpenList(cLibrary);
            File file = await CreateAsync(list, "upload.txt", "first");

            Assert.True(await file.UploadAsync(LocalFile("second, longer content")));
            Assert.Equal("second, longer content", await ReadAllAsync(file));

            // A local path that does not exist makes UploadAsync return false and leaves the
            // stored content unchanged.
            Assert.False(await file.UploadAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
            Assert.Equal("second, longer content", await ReadAllAsync(file));
        }

        [Fact]
        public async Task CheckoutCheckinAndCancelCheckout()
        {
            List list = mFixture.OpenList(cLibrary);
            File file = await CreateAsync(list, "checkout.txt", "text");

            Assert.True(await file.CheckoutAsync());
            // After checkout, CheckOutInfo.Id is the id the default connection works as. After
            // check-in or cancel it is empty.
            Assert.Equal("7", (await ReadFileAsync(list, file.ID)).CheckOutInfo.Id);

            // The comment holds an apostrophe and an ampersand, so the check-in must carry
            // characters that are special in URLs and quoted values.
            Assert.True(await file.CheckinAsync("it's done & checked", "1"));
            Assert.True(string.IsNullOrEmpty((await ReadFileAsync(list, file.ID)).CheckOutInfo.Id));

            Assert.True(await file.CheckoutAsync());
            Assert.True(await file.CancelCheckoutAsync());
            Assert.True(string.IsNullOrEmpty((await ReadFileAsync(list, file.ID)).CheckOutInfo.Id));
        }

        [Fact]
        public async Task CheckoutOfAFileCheckedOutByAnotherUserThrows()
        {
            List list = mFixture.OpenList(cLibrary);
            File budget = await ReadFileAsync(list, "7");

            var error = await Assert.ThrowsAsync<SPException>(() => budget.CheckoutAsync());

            // Item 7 is held by user id 8. So this connection's checkout fails with the checkout
            // exception type, and its check-in fails as well.
            Assert.Equal("Microsoft.SharePoint.SPFileCheckOutException", error.SPType);
            Assert.Equal("8", budget.CheckOutInfo.Id);
            await Assert.ThrowsAsync<SPException>(() => budget.CheckinAsync("mine", "1"));
        }

        [Fact]
        public async Task WithATokenTheFileCallsRunAsItsUser()
        {
            List list = mFixture.OpenList(cLibrary);
            File file = await CreateAsync(list, "for-bob.txt", "Bob's text");
            // The far-off expires_on keeps the token from counting as expired during the test.
            var provider = new MSALTokenProvider(mFixture.SiteUri, mFixture.Server.TenantId,
                "{\"access_token\":\"bob-valid-access-token\",\"expires_on\":\"2099-12-31T23:59:59Z\"}");
            AuthorizationsManager.AddTokenProvider(mFixture.SiteUri, provider, false);
            try
            {
                // With a token the download goes through the REST file/$value endpoint.
                Assert.Equal("Bob's text", await ReadAllAsync(file));
                Assert.True(await file.CheckoutAsync());
            }
            finally
            {
                // The authorization is removed in finally, so that other tests sharing the fixture
                // do not run as the token's user.
                AuthorizationsManager.RemoveAuthorization(mFixture.SiteUri, false);
            }
            // Read without the token, the item shows the checkout was made by id 8, the token's
            // user, and not by the default connection.
            Assert.Equal("8", (await ReadFileAsync(list, file.ID)).CheckOutInfo.Id);
        }

        [Fact]
        public async Task DeleteRemovesTheFileAndLaterCallsFail()
        {
            List list = mFixture.OpenList(cLibrary);
            File file = await CreateAsync(list, "delete-me.txt", "gone soon");

            Assert.True(await file.DeleteAsync());

            await Assert.ThrowsAsync<SPException>(() => list.ReadItemAsync(CancellationToken.None, file.ID, string.Empty, string.Empty));
            var all = await list.ReadItemsAsync(CancellationToken.None, new RequestParams { Query = new Query() });
            Assert.Null(List.FindItemByFileReference(all, cRoot + "/delete-me.txt"));
            // Once the file is deleted, a second delete returns false and a download returns null
            // rather than throwing.
            Assert.False(await file.DeleteAsync());
            Assert.Null(await file.DownloadStreamAsync());
        }
    }
}

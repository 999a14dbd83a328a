/*
 * Runs Folder.CreateAsync and DeleteAsync against the document library of the shared SiteFixture.
 * A folder is made at the root with a null parent, or under an existing folder item. A clash with
 * an existing folder, an existing file or a nested folder raises SPException with
 * NameAlreadyExists. Deleting a folder removes its subfolders and files with it and leaves its
 * siblings in place.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Connectors;
using O365Comm.REST;
using Xunit;
using File = O365Comm.Connectors.File;

namespace O365Comm.Tests
{
    public class FolderTests : IClassFixture<SiteFixture>
    {
        private const string cLibrary = "Shared Documents";
        private const string cRoot = "/sites/demo/Shared Documents";

        private readonly SiteFixture mFixture;

        public FolderTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        [Fact]
        public async Task CreatesFoldersInTheRootAndUnderAParent()
        {
            List list = mFixture.OpenList(cLibrary);
            Item reports = await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);

            Folder top = await Folder.CreateAsync("Plans", list, null, CancellationToken.None);
            // Item 1 is the Reports folder, and its path becomes the prefix of the new folder's
            // FileReference.
            Folder nested = await Folder.CreateAsync("2026", list, reports, CancellationToken.None);

            Assert.Equal(cRoot + "/Plans", top.FileReference);
            Assert.Equal(cRoot + "/Reports/2026", nested.FileReference);
            Assert.True(nested.CanContainSubItems);
        }

        [Fact]
        public async Task CreateWithAnExistingNameThrowsNameAlreadyExists()
        {
            List list = mFixture.OpenList(cLibrary);
            Item reports = await list.ReadItemAsync(CancellationToken.None, "1", string.Empty, string.Empty);

            var folderClash = await Assert.ThrowsAsync<SPException>(() => Folder.CreateAsync("Reports", list, null, CancellationToken.None));
            // A folder may not take the name of an existing file either.
            var fileClash = await Assert.ThrowsAsync<SPException>(() => Folder.CreateAsync("readme.txt", list, null, CancellationToken.None));
            var nestedClash = await Assert.ThrowsAsync<SPException>(() => Folder.CreateAsync("Archive", list, reports, CancellationToken.None));

            Assert.Equal((int)SPException.ErrorCodes.NameAlreadyExists, folderClash.SPCode);
            Assert.Equal((int)SPException.ErrorCodes.NameAlreadyExists, fileClash.SPCode);
            Assert.Equal((int)SPException.ErrorCodes.NameAlreadyExists, nestedClash.SPCode);
        }

        [Fact]
        public async Task DeleteRemovesTheFolderAndWhatIsUnderIt()
        {
            List list = mFixture.OpenList(cLibrary);
            Folder folder = await Folder.CreateAsync("Temporary", list, null, CancellationToken.None);
            Folder inner = await Folder.CreateAsync("Inner", list, folder, CancellationToken.None);
            string local = Path.GetTempFileName();
            System.IO.File.WriteAllText(local, "inside");
            File file = await File.CreateAsync(local, "inside.txt", list, inner, CancellationToken.None);

            // Temporary holds Inner, which holds inside.txt, so one delete on the top folder must
            // remove all three.
            Assert.True(await folder.DeleteAsync());

            var all = await list.ReadItemsAsync(CancellationToken.None, new RequestParams { Query = new Query() });
            Assert.Null(List.FindItemByFileReference(all, cRoot + "/Temporary"));
            // Reading the nested file by id now throws, while q1-summary.txt under Reports is
            // still listed.
            await Assert.ThrowsAsync<SPException>(() => list.ReadItemAsync(CancellationToken.None, file.ID, string.Empty, string.Empty));
            Assert.NotNull(List.FindItemByFileReference(all, cRoot + "/Reports/q1-summary.txt"));
            // A second delete of the same folder returns false.
            Assert.False(await folder.DeleteAsync());
        }
    }
}

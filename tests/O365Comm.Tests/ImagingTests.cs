/*
 * Tests Imaging.DownloadImagesAsync against the Pictures library of the shared SiteFixture. Items
 * are read with a recursive query so that folder items carry their SubItems. The download writes
 * files into a target directory and turns each folder into a subdirectory. The tests cover the
 * normal tree, names that try to leave the target with '..', and empty or null item lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class ImagingTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture mFixture;

        public ImagingTests(SiteFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>
        /// Makes a new, uniquely named temporary directory, so each test writes to its own place.
        /// </summary>
        private static string NewDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "imaging-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private async Task<List<Item>> ReadPicturesAsync(List list)
        {
            return await list.ReadItemsAsync(CancellationToken.None, new RequestParams { Query = new Query { IsRecursive = true } });
        }

        [Fact]
        public async Task DownloadsEveryPictureWithSubFoldersAsDirectories()
        {
            List list = mFixture.OpenList("Pictures");
            List<Item> items = await ReadPicturesAsync(list);
            Item events = items.Single(i => i.FileName == "Events");
            Assert.Equal(2, events.SubItems.Count);
            string target = Path.Combine(NewDirectory(), "out");

            // The target out does not exist beforehand, so the download must create it.
            Assert.True(await Imaging.DownloadImagesAsync(list.Uri, target, items, CancellationToken.None));

            Assert.Equal(new[] { "banner.png", "logo.png" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "party.png", "picnic.png" },
                Directory.GetFiles(Path.Combine(target, "Events")).Select(Path.GetFileName).OrderBy(n => n));
            byte[] logo = System.IO.File.ReadAllBytes(Path.Combine(target, "logo.png"));
            // The first four bytes match the PNG signature, so the image was written as bytes and
            // not as text.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, logo.Take(4));
        }

        [Fact]
        public async Task NamesThatEscapeTheFolderAreRefused()
        {
            List list = mFixture.OpenList("Pictures");
            List<Item> items = await ReadPicturesAsync(list);
            items.Single(i => i.FileName == "logo.png").FileName = "../escaped-file.png";
            items.Single(i => i.FileName == "Events").FileName = "../escaped-folder";
            string parent = NewDirectory();
            string target = Path.Combine(parent, "out");

            // The file and the folder renamed to ../ paths are both refused and the call returns
            // false, yet the valid banner.png is still written.
            Assert.False(await Imaging.DownloadImagesAsync(mFixture.SiteUri, target, items, CancellationToken.None));

            // Only out exists in the parent, so nothing landed outside the target.
            Assert.Equal(new[] { "out" }, Directory.GetFileSystemEntries(parent).Select(Path.GetFileName));
            Assert.Equal(new[] { "banner.png" }, Directory.GetFiles(target).Select(Path.GetFileName));
            Assert.Empty(Directory.GetDirectories(target));
        }

        [Fact]
        public async Task NothingToDownloadGivesFalseAndNoDirectory()
        {
            string target = Path.Combine(NewDirectory(), "out");

            // An empty list and a null list both return false without creating the target
            // directory.
            Assert.False(await Imaging.DownloadImagesAsync(mFixture.SiteUri, target, new List<Item>(), CancellationToken.None));
            Assert.False(await Imaging.DownloadImagesAsync(mFixture.SiteUri, target, null, CancellationToken.None));
            Assert.False(Directory.Exists(target));
        }
    }
}

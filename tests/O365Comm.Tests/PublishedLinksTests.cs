/*
 * Tests that every read of PublishedLinks.SharePointLinks returns a fresh empty list, so adding to
 * one result leaves the next read empty.
 */
using O365Comm.Connectors;
using Xunit;

namespace O365Comm.Tests
{
    public class PublishedLinksTests
    {
        [Fact]
        public void SharePointLinksIsANewEmptyListOnEveryRead()
        {
            var links = PublishedLinks.SharePointLinks;

            Assert.Empty(links);
            links.Add("http://host/sites/demo/");
            Assert.Empty(PublishedLinks.SharePointLinks);
        }
    }
}

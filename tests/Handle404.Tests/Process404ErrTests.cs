using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Handle404.Tests
{
    /// <summary>
    /// Each job of Process404Err, as a user of the example site gets it: db404Handler.aspx is reached through
    ///  customErrors, and its redirects are followed. The stand-in pages echo the path and query they receive.
    /// </summary>
    public class Process404ErrTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture Site;

        public Process404ErrTests(SiteFixture Site)
        {
            this.Site = Site;
        }

        private async Task<string> Get(string Path)
        {
            return (await Site.Client.GetStringAsync(Path)).Trim();
        }

        [Fact]
        public async Task KBVersionRedirectsToNuggetView()
        {
            Assert.Equal("/BC/iKB/InfoNugget/NuggetView.aspx?iid=123", await Get("/BC/KB/123/current"));
            Assert.Equal("/BC/iKB/InfoNugget/NuggetView.aspx?iid=123&vn=v2", await Get("/BC/KB/123/v2"));
        }

        [Fact]
        public async Task KBFileRedirectsToFileAccess()
        {
            Assert.Equal("/BC/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=123&FN=a.pdf&vn=2&att=4", await Get("/BC/KB/123/2/a.pdf/4"));
            Assert.Equal("/BC/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=123&FN=a.pdf&att=4", await Get("/BC/KB/123/current/a.pdf/4"));
        }

        [Fact]
        public async Task NuggetFileIsTransferredToFileAccess()
        {
            Assert.Equal("/BC/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=5&FN=a.pdf", await Get("/BC/KB/Nugget/5/a.pdf"));
        }

        [Fact]
        public async Task InventoryImageIsTransferredToDownloadImage()
        {
            Assert.Equal("/BC/iInvMgmt/Inventory/DownloadImage.aspx?sku=SKU1&fn=pic.jpg", await Get("/BC/vURL/INV/SKU1/res/pic.jpg"));
        }

        [Fact]
        public async Task ResourceIsTransferredToRedirect()
        {
            Assert.Equal("/BC/BCMain/Redirect.aspx?RGUID=abc-123", await Get("/BC/vURL/R/abc-123.png"));
        }

        [Fact]
        public async Task PrintJobIsTransferredToFetchJob()
        {
            Assert.Equal("/BC/Print/FetchJob.aspx?Job=77", await Get("/BC/Print/FetchJob/77.hpj"));
        }

        [Fact]
        public async Task NoneGetsAnEmptyBody()
        {
            Assert.Equal("", await Site.Client.GetStringAsync("/BC/x/none"));
        }

        [Fact]
        public async Task UnknownUrlGetsA404PageAndIsLogged()
        {
            string url = "/BC/no/such-" + Guid.NewGuid().ToString("N");
            string body = await Get(url);
            Assert.StartsWith("404 Error - Resource not found.", body);
            Assert.Contains("ReqURL: " + url, body);
            string log = File.ReadAllText(Path.Combine(SiteFixture.ExampleDir, "log\\Handle404_" + DateTime.Today.ToString("d MMM yyyy") + ".txt"));
            Assert.Contains("!!! 404 Err - " + url, log);
        }

        [Fact]
        public async Task IdsThatAreNotNumbersAreNotForwarded()
        {
            Assert.Equal("", await Get("/BC/KB/abc/current"));
            Assert.Equal("", await Get("/BC/Print/FetchJob/x.hpj"));
        }
    }
}

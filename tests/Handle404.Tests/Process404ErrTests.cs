/*
 * These xUnit tests drive the running example site through the shared HttpClient of SiteFixture.
 * They check either the body that a URL's redirect chain ends on, or the 404 page and its log
 * line. A single SiteFixture serves every test in the class, so the site starts only once.
 */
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

        /// <summary>
        /// Each row pairs a request path with the exact trimmed body expected. A row with an empty
        /// expected body covers a path the handler does not map, such as FetchJob/x.hpj, whose name
        /// has no leading number.
        /// </summary>
        [Theory]
        [InlineData("/BC/KB/123/current", "/BC/iKB/InfoNugget/NuggetView.aspx?iid=123")]
        [InlineData("/BC/KB/123/v2", "/BC/iKB/InfoNugget/NuggetView.aspx?iid=123&vn=v2")]
        [InlineData("/BC/KB/123/2/a.pdf/4", "/BC/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=123&FN=a.pdf&vn=2&att=4")]
        [InlineData("/BC/KB/123/current/a.pdf/4", "/BC/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=123&FN=a.pdf&att=4")]
        [InlineData("/BC/KB/Nugget/5/a.pdf", "/BC/iKB/InfoNugget/ExtFunc/FileAccess.aspx?IID=5&FN=a.pdf")]
        [InlineData("/BC/vURL/INV/SKU1/res/pic.jpg", "/BC/iInvMgmt/Inventory/DownloadImage.aspx?sku=SKU1&fn=pic.jpg")]
        [InlineData("/BC/vURL/R/abc-123.png", "/BC/BCMain/Redirect.aspx?RGUID=abc-123")]
        [InlineData("/BC/Print/FetchJob/77.hpj", "/BC/Print/FetchJob.aspx?Job=77")]
        [InlineData("/BC/x/none", "")]
        [InlineData("/BC/KB/abc/current", "")]
        [InlineData("/BC/Print/FetchJob/x.hpj", "")]
        public async Task UrlIsServedByItsPage(string Url, string Expected)
        {
            // GetStringAsync throws on a non-success status, so every row also requires a
            // successful final response.
            Assert.Equal(Expected, (await Site.Client.GetStringAsync(Url)).Trim());
        }

        [Fact]
        public async Task UnknownUrlGetsA404PageAndIsLogged()
        {
            // The Guid makes the path unique on each run, so a log line left by an earlier run on
            // the same day cannot satisfy the log check.
            string url = "/BC/no/such-" + Guid.NewGuid().ToString("N");
            // This test passes only if the 404 page itself comes back with a success status,
            // because GetStringAsync throws otherwise.
            string body = await Site.Client.GetStringAsync(url);
            Assert.StartsWith("404 Error - Resource not found.", body);
            Assert.Contains("ReqURL: " + url, body);
            string log = File.ReadAllText(Path.Combine(SiteFixture.ExampleDir, "log\\Handle404_" + DateTime.Today.ToString("d MMM yyyy") + ".txt"));
            Assert.Contains("!!! 404 Err - " + url, log);
        }
    }
}

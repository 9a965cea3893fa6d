/*
 * Starts the example site for a test class and shares one HttpClient bound to a fixed local port.
 * The constructor polls every second for up to three minutes until the site answers. Dispose kills
 * the start script's process by its id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Handle404.Tests
{
    /// <summary>
    /// Runs example/start (Handle404 in Mono's ASP.NET behind nginx) for the tests, and stops it by its process id
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public const string Port = "8090";
        public static readonly string ExampleDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example"));
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Port) };
        private readonly Process Site;

        public SiteFixture()
        {
            ProcessStartInfo info = new ProcessStartInfo("bash", "start") { WorkingDirectory = ExampleDir, UseShellExecute = false };
            info.EnvironmentVariables["PORT"] = Port;
            Site = Process.Start(info);
            DateTime giveUp = DateTime.Now.AddMinutes(3);
            while (!IsUp())
            {
                if (Site.HasExited || DateTime.Now > giveUp)
                {
                    // A constructor that throws leaves no fixture for anyone to dispose, so it
                    // cleans up here first.
                    Dispose();
                    throw new InvalidOperationException("example/start did not serve the site");
                }
                Thread.Sleep(1000);
            }
        }

        private bool IsUp()
        {
            try
            {
                // Only a 2xx answer counts as up. When the connection fails, .Result raises an
                // AggregateException, which means the site is not up yet.
                return Client.GetAsync("/BC/Print/FetchJob.aspx").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (!Site.HasExited)
            {
                Process.Start("kill", Site.Id.ToString()).WaitForExit();
                Site.WaitForExit(30000);
            }
            Client.Dispose();
        }
    }
}

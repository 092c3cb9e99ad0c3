using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    /// <summary>
    /// Starts the service stand-in at RAYA_BASE_URL (set by core.runsettings) and keeps the core's
    /// files (and Mono's DPAPI key) in a fresh temporary folder, never the user's own.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("RAYA_BASE_URL");
        private readonly PanelService.PanelService _service;
        private readonly HttpListener _statusListener = new HttpListener();

        public ServiceFixture()
        {
            var dir = Path.Combine(Path.GetTempPath(), "raya-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            _service = PanelService.PanelService.Start(BaseUrl + "/", "1.0.5");

            // /status/<nnn> answers that status with no body, for the core's "HTTP nnn" fallback.
            _statusListener.Prefixes.Add(BaseUrl + "/status/");
            _statusListener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await _statusListener.GetContextAsync();
                    ctx.Response.StatusCode = int.Parse(ctx.Request.Url.Segments[2]);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>A token the stand-in accepts, signed in through its init and poll steps.</summary>
        public static async Task<string> NewTokenAsync()
        {
            using (var http = new HttpClient())
            {
                var init = JObject.Parse(await (await http.PostAsync(BaseUrl + "/api/plugin/auth/init",
                    new StringContent("{}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
                var poll = JObject.Parse(await http.GetStringAsync(BaseUrl + "/api/plugin/auth/poll?id=" +
                    init["requestId"] + "&code=" + init["codeVerifier"]));
                return (string)poll["token"];
            }
        }

        public void Dispose()
        {
            _statusListener.Close();
            _service.Dispose();
        }
    }

    // Every test shares the core's files and static state, so none runs in parallel with another.
    [CollectionDefinition("core")]
    public class CoreCollection : ICollectionFixture<ServiceFixture> { }
}

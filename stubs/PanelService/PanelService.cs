// Stand-in for the Raya web service, which can't be had here. It answers what the core sends, on
// a loopback address, keeping its state (sign-in requests, accepted tokens) in memory. It stands in
// for the sign-in page (a request is approved at once) and for the image and video models (it
// generates nothing: replies are built from what each request carried).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PanelService
{
    public sealed class PanelService : IDisposable
    {
        private static readonly string[] ApiPrefixes =
            { "/api/generate", "/api/generate-3d", "/api/edit", "/api/video", "/api/upscale", "/api/credits" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly Version _latest;
        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>(); // requestId -> codeVerifier
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public static void Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: PanelService <prefix, e.g. http://127.0.0.1:5281/> <latest version>"); return; }
            using (Start(args[0], args[1]))
            {
                Console.WriteLine("Raya service stand-in on " + args[0] + ", offering " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static PanelService Start(string prefix, string latestVersion)
        {
            var service = new PanelService(prefix, latestVersion);
            service._listener.Prefixes.Add(prefix);
            service._listener.Start();
            Task.Run(service.AcceptLoop);
            return service;
        }

        private PanelService(string prefix, string latestVersion)
        {
            _prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _latest = Version.Parse(latestVersion);
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status;
            JObject reply;
            try { (status, reply) = await Route(req); }
            catch (Exception e) { (status, reply) = (500, Error(e.Message)); }
            Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + status);
            try
            {
                ctx.Response.StatusCode = status;
                if (reply != null && req.HttpMethod != "HEAD")
                {
                    var bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
                ctx.Response.Close();
            }
            catch { /* the client went away */ }
        }

        private async Task<(int, JObject)> Route(HttpListenerRequest req)
        {
            var path = req.Url.AbsolutePath;
            var method = req.HttpMethod;

            if (path == "/api/plugin/ui" && (method == "GET" || method == "HEAD")) return (200, null);

            if (path == "/api/plugin/auth/init" && method == "POST")
            {
                var requestId = RandomId();
                var codeVerifier = RandomId();
                lock (_pending) _pending[requestId] = codeVerifier;
                return (200, new JObject
                {
                    ["requestId"] = requestId,
                    ["codeVerifier"] = codeVerifier,
                    ["authUrl"] = _prefix + "auth?request=" + requestId,
                });
            }

            if (path == "/api/plugin/auth/poll" && method == "GET")
            {
                var id = req.QueryString["id"] ?? "";
                var code = req.QueryString["code"] ?? "";
                lock (_pending)
                {
                    if (!_pending.TryGetValue(id, out var expected) || expected != code)
                        return (200, new JObject { ["status"] = "expired" });
                    _pending.Remove(id);
                }
                return (200, new JObject { ["status"] = "approved", ["token"] = Issue() });
            }

            if (path == "/api/plugin/auth/refresh" && method == "POST")
            {
                var old = Bearer(req);
                lock (_tokens) { if (old == null || !_tokens.Remove(old)) return (401, Error("Invalid token")); }
                return (200, new JObject { ["token"] = Issue(), ["expiresAt"] = DateTime.UtcNow.AddDays(90).ToString("o") });
            }

            if (path == "/api/plugin/auth/revoke" && method == "POST")
            {
                var tok = Bearer(req);
                if (tok != null) lock (_tokens) _tokens.Remove(tok);
                return (200, new JObject { ["revoked"] = true });
            }

            if (path == "/api/plugin/version" && method == "GET")
            {
                var host = req.QueryString["host"] ?? "";
                var current = req.QueryString["current"] ?? "";
                var newer = !Version.TryParse(current, out var cur) || _latest > cur;
                return (200, new JObject
                {
                    ["update_available"] = newer,
                    ["version"] = _latest.ToString(),
                    ["download_url"] = _prefix + "download/raya-" + host + "-" + _latest + ".zip",
                    ["release_notes"] = "Raya for " + host + " " + _latest,
                    ["os"] = "windows",
                    ["min_host"] = "2025",
                    ["file_size_bytes"] = 1048576,
                });
            }

            var prefix = ApiPrefixes.FirstOrDefault(p => path == p || path.StartsWith(p + "/", StringComparison.Ordinal));
            if (prefix != null)
            {
                var tok = Bearer(req);
                lock (_tokens) { if (tok == null || !_tokens.Contains(tok)) return (401, Error("Unauthorized")); }
                return await Echo(req, prefix);
            }

            return (404, Error("Not found"));
        }

        // The reply to a panel API request: what arrived, plus the received image for the image
        // endpoints and a video address for the video endpoint.
        private static async Task<(int, JObject)> Echo(HttpListenerRequest req, string prefix)
        {
            var fields = new JObject();
            var files = new JArray();
            JObject image = null;
            var contentType = req.ContentType ?? "";

            if (req.HttpMethod != "GET")
            {
                if (contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                        fields = JObject.Parse(await reader.ReadToEndAsync());
                }
                else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    var content = new StreamContent(req.InputStream);
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                    var multipart = await content.ReadAsMultipartAsync();
                    foreach (var part in multipart.Contents)
                    {
                        var disposition = part.Headers.ContentDisposition;
                        var name = Unquote(disposition?.Name);
                        var fileName = Unquote(disposition?.FileName ?? disposition?.FileNameStar);
                        if (fileName == null)
                        {
                            fields[name ?? ""] = await part.ReadAsStringAsync();
                            continue;
                        }
                        var bytes = await part.ReadAsByteArrayAsync();
                        var mime = part.Headers.ContentType?.MediaType;
                        files.Add(new JObject { ["name"] = name, ["fileName"] = fileName, ["contentType"] = mime, ["length"] = bytes.Length });
                        if (image == null || name == "image")
                            image = new JObject { ["data"] = Convert.ToBase64String(bytes), ["mimeType"] = mime };
                    }
                }
                else return (400, Error("Expected a JSON or multipart body"));
            }

            var reply = new JObject { ["method"] = req.HttpMethod, ["path"] = req.Url.AbsolutePath, ["fields"] = fields, ["files"] = files };
            if ((prefix == "/api/generate" || prefix == "/api/edit" || prefix == "/api/upscale") && image != null)
                reply["image"] = image;
            if (prefix == "/api/video")
            {
                var generationId = Guid.NewGuid().ToString();
                reply["videoUrl"] = "https://" + RandomId().Substring(0, 16) + ".r2.dev/" + generationId + ".mp4";
                reply["generationId"] = generationId;
            }
            return (200, reply);
        }

        private string Issue()
        {
            var token = RandomId();
            lock (_tokens) _tokens.Add(token);
            return token;
        }

        private static string Bearer(HttpListenerRequest req)
        {
            var auth = req.Headers["Authorization"];
            return auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
        }

        private static string RandomId()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static string Unquote(string s) => s?.Trim('"');

        private static JObject Error(string message) => new JObject { ["error"] = message };
    }
}

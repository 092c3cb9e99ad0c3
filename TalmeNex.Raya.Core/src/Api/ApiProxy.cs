using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core.Api
{
    // Handles the panel's "apiRequest" messages.
    //
    // The HTML panel POSTs a plain object whose values are already plain. A non-GET
    // request is sent as multipart form data when the object carries one of these keys:
    //   • `_sendAsFormData`       -> fields
    //   • `_capturedImageBase64`  -> + fields + image
    //   • `_fileField_<name>`     -> + files (only together with one of the keys above)
    //
    // Every non-magic key becomes a text field. `_imageData` is sent (base64-decoded)
    // as the `image` part.
    //
    // Otherwise the body is sent as JSON, keeping every value TYPE
    // (numbers/bools/arrays/objects).
    public static class ApiProxy
    {
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("RAYA_API_URL") ?? "https://www.panel-service.example";
        private static readonly Uri BaseUri = new Uri(BaseUrl);

        /// <summary>
        /// Sends one panel request to the service and returns the raw response text on success.
        /// Failures surface as ApiException carrying the HTTP status, or 400 for a rejected
        /// endpoint or field name.
        /// </summary>
        public static async Task<string> ExecuteAsync(
            string endpoint, string bodyJson, string method, string token, CancellationToken ct)
        {
            // A null or empty method defaults to POST, and any verb other than GET is sent as
            // POST.
            var verb = string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant();
            // A missing, malformed or non-object body yields an empty dictionary, so the request
            // still goes out with no fields.
            var body = ParseObject(bodyJson);

            // Only a JSON true turns these on; the string "true" or the number 1 leaves them off.
            var capturedImage = GetBool(body, "_capturedImageBase64");
            var sendAsForm = GetBool(body, "_sendAsFormData");

            // The endpoint is appended as raw text, so a value like "@other.host/x" would change
            // the authority; the check below rejects any such result.
            var requestUri = new Uri(BaseUrl + endpoint);
            if (!IsServiceUri(requestUri)) throw new ApiException(400, "Invalid endpoint: " + endpoint);

            var req = new HttpRequestMessage { RequestUri = requestUri };
            try
            {
                // A GET carries no body, so every key in the panel object is dropped.
                if (verb == "GET")
                {
                    req.Method = HttpMethod.Get;
                    req.Headers.Accept.ParseAdd("application/json");
                }
                else if (capturedImage || sendAsForm)
                {
                    req.Method = HttpMethod.Post;
                    // Builds a multipart body from the non-magic keys.
                    var form = new MultipartFormDataContent();
                    foreach (var kv in body)
                    {
                        // Magic keys steer how the form is built and are never sent as text fields
                        // themselves.
                        if (IsMagic(kv.Key)) continue;
                        if (!IsSafeFieldName(kv.Key)) throw new ApiException(400, "Invalid field name: " + kv.Key);
                        form.Add(new StringContent(ScalarToString(kv.Value)), kv.Key);
                    }

                    // Captured canvas photo (capture.jpg).
                    if (capturedImage && body.TryGetValue("_imageData", out var imgV) && imgV.ValueKind == JsonValueKind.String)
                    {
                        var mime = GetString(body, "_imageMimeType") ?? "image/jpeg";
                        AddFile(form, "image", imgV.GetString()!, mime, "capture.jpg");
                    }

                    // Generic file slots: any `_fileField_<NAME>` key carries the base64 of a
                    // real multipart file part named <NAME>, in the OBJECT's own insertion order
                    // (no hardcoded list). Its mime comes from `_fileType_<NAME>`.
                    foreach (var kv in body.Where(kv => kv.Key.StartsWith("_fileField_", StringComparison.Ordinal)))
                    {
                        // For "_fileField_photo" the part name is "photo", and its mime is read
                        // from "_fileType_photo".
                        var fileField = kv.Key.Substring("_fileField_".Length);
                        if (!IsSafeFieldName(fileField)) throw new ApiException(400, "Invalid field name: " + fileField);
                        var mime = GetString(body, "_fileType_" + fileField) ?? "image/jpeg";
                        // A non-string file value is skipped without error, while a string that is
                        // not valid base64 throws FormatException from AddFile.
                        if (kv.Value.ValueKind == JsonValueKind.String)
                            AddFile(form, fileField, kv.Value.GetString()!, mime, fileField);
                    }

                    req.Content = form;
                }
                else
                {
                    req.Method = HttpMethod.Post;
                    // Unlike the form path, values keep their JSON types here; for example
                    // {"n":3,"b":true} is sent as-is rather than as the text "3" and "true".
                    var clean = body.Where(kv => !IsMagic(kv.Key))
                                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                    req.Content = new StringContent(JsonSerializer.Serialize(clean), Encoding.UTF8, "application/json");
                    req.Headers.Accept.ParseAdd("application/json");
                }

                // The header is set after the body is chosen so it applies to every verb; a null
                // token is passed through unchanged.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using (var resp = await RayaHttp.Shared.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is read before the status check so an error message can be pulled
                    // from it.
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // 401 gets its own fixed message so the panel can prompt for a new sign-in
                    // instead of showing server text.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        throw new ApiException(401, "Token expired. Please log in again.");
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Uses the server's "error" string when present, otherwise falls back to
                        // text like "HTTP 503".
                        var err = TryGetError(text) ?? ("HTTP " + (int)resp.StatusCode);
                        throw new ApiException((int)resp.StatusCode, err);
                    }
                    return text;
                }
            }
            finally
            {
                // Disposing the request also disposes its content, including the multipart form
                // and its file parts.
                req.Dispose();
            }
        }

        // The endpoint may only add path and query: scheme, user info, host and port
        // must stay those of the service.
        private static bool IsServiceUri(Uri uri) =>
            Uri.Compare(uri, BaseUri, UriComponents.SchemeAndServer | UriComponents.UserInfo,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;

        /// <summary>
        /// Decodes the whole base64 payload into memory before sending.
        /// </summary>
        private static void AddFile(MultipartFormDataContent form, string field, string base64, string mime, string filename)
        {
            var content = new ByteArrayContent(Convert.FromBase64String(base64));
            content.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(content, field, filename);
        }

        // Keep the set of multipart field names narrow: the ordinary [A-Za-z0-9_]
        // identifier shape, with a hard length cap.
        private static bool IsSafeFieldName(string s)
        {
            // An empty name or one longer than 64 characters is refused outright.
            if (string.IsNullOrEmpty(s) || s.Length > 64) return false;
            foreach (var c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                    return false;
            return true;
        }

        private static bool IsMagic(string key) =>
            key == "_capturedImageBase64" || key == "_imageData" || key == "_imageMimeType"
            || key == "_sendAsFormData"
            || key.StartsWith("_fileField_", StringComparison.Ordinal)
            || key.StartsWith("_fileType_", StringComparison.Ordinal);

        /// <summary>
        /// Each value is cloned so it stays usable after the JsonDocument is disposed.
        /// </summary>
        private static Dictionary<string, JsonElement> ParseObject(string json)
        {
            var dict = new Dictionary<string, JsonElement>();
            if (string.IsNullOrWhiteSpace(json)) return dict;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        foreach (var p in doc.RootElement.EnumerateObject())
                            dict[p.Name] = p.Value.Clone();
                }
            }
            catch { /* malformed body — ignore, fall through with empty object */ }
            return dict;
        }

        private static bool GetBool(Dictionary<string, JsonElement> body, string key) =>
            body.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.True;

        private static string? GetString(Dictionary<string, JsonElement> body, string key) =>
            body.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Strings pass through verbatim; booleans and null get fixed text; numbers and
        // nested objects/arrays use their raw JSON text.
        private static string ScalarToString(JsonElement v)
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString() ?? "";
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                case JsonValueKind.Null: return "";
                // A nested object becomes its JSON text inside a single form field; for example
                // {"a":1} is sent as the string {"a":1}.
                default: return v.GetRawText(); // Number, Object, Array
            }
        }

        /// <summary>
        /// Returns null when the body is not JSON or has no string "error" property, so the caller
        /// falls back to the status code.
        /// </summary>
        private static string? TryGetError(string body)
        {
            try
            {
                using (var doc = JsonDocument.Parse(body))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                        return e.GetString();
                }
            }
            catch { }
            return null;
        }
    }
}

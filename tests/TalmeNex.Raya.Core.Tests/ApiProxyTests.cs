/*
 * Exercises ApiProxy.ExecuteAsync against the test service, which echoes back the method, path,
 * fields and file parts it received. The assertions pin down how a JSON body is translated.
 * Underscore control keys are stripped, and the capture and _fileField_ slots become multipart
 * file parts. GET sends no body. Failures surface as ApiException with a status and a message. The
 * "core" collection keeps these tests from running in parallel with the other core tests.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeNex.Raya.Core.Api;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    [Collection("core")]
    public class ApiProxyTests
    {
        /// <summary>
        /// Unless a token is passed, each call gets a fresh one from the fixture, so a test does
        /// not depend on whatever sign-in is stored.
        /// </summary>
        private static async Task<JObject> Send(string endpoint, string body, string method = "POST", string token = null) =>
            JObject.Parse(await ApiProxy.ExecuteAsync(endpoint, body, method, token ?? await ServiceFixture.NewTokenAsync(), CancellationToken.None));

        /// <summary>
        /// The default token is one the service never issued, so anything actually sent comes back
        /// 401.
        /// </summary>
        private static Task<ApiException> Fails(string endpoint, string body, string token = "not-a-token") =>
            Assert.ThrowsAsync<ApiException>(() => ApiProxy.ExecuteAsync(endpoint, body, "POST", token, CancellationToken.None));

        [Fact]
        public async Task JsonRequestKeepsValueTypesWithoutMagicKeys()
        {
            // The stand-in answers only a Bearer token it accepts, so a reply shows the token was sent.
            var reply = await Send("/api/generate", "{\"prompt\":\"house\",\"n\":3,\"b\":true,\"arr\":[1,2],\"_imageMimeType\":\"image/png\"}");

            var fields = (JObject)reply["fields"];
            Assert.Equal("POST", (string)reply["method"]);
            Assert.Equal(JTokenType.Integer, fields["n"].Type);
            Assert.Equal(JTokenType.Boolean, fields["b"].Type);
            Assert.Equal(JTokenType.Array, fields["arr"].Type);
            // Key order is kept and _imageMimeType is dropped; the type checks above show numbers,
            // booleans and arrays are not turned into strings.
            Assert.Equal(new[] { "prompt", "n", "b", "arr" }, fields.Properties().Select(p => p.Name));
        }

        [Fact]
        public async Task MultipartRequestCarriesFieldsCaptureAndFileSlots()
        {
            var jpeg = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5 });
            var reply = await Send("/api/edit",
                "{\"_capturedImageBase64\":true,\"_imageData\":\"" + jpeg + "\",\"_imageMimeType\":\"image/png\"," +
                "\"prompt\":\"p\",\"n\":2,\"_fileField_ref\":\"" + jpeg + "\",\"_fileType_ref\":\"image/webp\"}");

            // Plain fields travel as text parts, so n comes back as the string "2"; none of the
            // underscore control or slot keys appear as fields.
            Assert.Equal("{\"prompt\":\"p\",\"n\":\"2\"}", reply["fields"].ToString(Formatting.None));
            // The capture becomes part "image" named capture.jpg with the _imageMimeType type, and
            // _fileField_ref with _fileType_ref becomes part "ref". Each length of 5 is the five
            // bytes decoded from the base64.
            Assert.Equal("[{\"name\":\"image\",\"fileName\":\"capture.jpg\",\"contentType\":\"image/png\",\"length\":5}," +
                         "{\"name\":\"ref\",\"fileName\":\"ref\",\"contentType\":\"image/webp\",\"length\":5}]", reply["files"].ToString(Formatting.None));
            // The service echoes the part named image, so this shows the bytes arrived unchanged.
            Assert.Equal(jpeg, (string)reply["image"]["data"]);
        }

        [Fact]
        public async Task GetSendsNoBody()
        {
            // A lower-case "get" goes out as GET; the service reads no body on GET, so the ignored
            // field cannot appear.
            var reply = await Send("/api/credits", "{\"ignored\":1}", "get");
            Assert.Equal("GET", (string)reply["method"]);
            Assert.Empty((JObject)reply["fields"]);
        }

        [Fact]
        public async Task ErrorsCarryStatusAndMessage()
        {
            // A 401 carries the proxy's own sign-in-again message rather than the service's
            // "Unauthorized".
            var unauthorized = await Fails("/api/generate", "{}");
            Assert.Equal(401, unauthorized.StatusCode);
            Assert.Equal("Token expired. Please log in again.", unauthorized.Message);

            // Other error statuses carry the service's error text.
            var serverText = await Fails("/api/nothing", "{}", await ServiceFixture.NewTokenAsync());
            Assert.Equal(404, serverText.StatusCode);
            Assert.Equal("Not found", serverText.Message);

            // When the reply holds no error text, the message falls back to "HTTP " plus the code.
            var bare = await Fails("/status/503", "{}");
            Assert.Equal(503, bare.StatusCode);
            Assert.Equal("HTTP 503", bare.Message);
        }

        [Fact]
        public async Task RejectedEndpointOrFieldNameGives400BeforeSending()
        {
            // Sending with the default token would give 401, so a 400 shows the check ran locally.
            // Appended to a base URL, "@other.host/x" would change the host.
            var host = await Fails("@other.host/x", "{}");
            Assert.Equal(400, host.StatusCode);
            Assert.StartsWith("Invalid endpoint", host.Message);

            // Under _sendAsFormData, plain field names are checked, and bad-name is refused.
            var field = await Fails("/api/edit", "{\"_sendAsFormData\":true,\"bad-name\":\"x\"}");
            Assert.Equal("Invalid field name: bad-name", field.Message);

            // Slot names are checked after the _fileField_ prefix is removed, so the message names
            // only a.b.
            var slot = await Fails("/api/edit", "{\"_sendAsFormData\":true,\"_fileField_a.b\":\"AA==\"}");
            Assert.Equal(400, slot.StatusCode);
            Assert.Equal("Invalid field name: a.b", slot.Message);
        }
    }
}

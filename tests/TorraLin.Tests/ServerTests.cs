/*
 * Checks the rules of a stub HTTP server that the app's jobs depend on: login, per-user content
 * types, node validation and file upload. xUnit builds a new instance of this class for each test
 * and calls InitializeAsync before it and DisposeAsync after it. So every test starts against a
 * freshly started server with nothing uploaded or submitted. All requests go through Call, which
 * adds Basic credentials and a JSON body and returns the status with the parsed JSON reply.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using DrupalStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TorraLin.Tests
{
    /// <summary>The rules of the server replacement that the app's jobs rest on.</summary>
    public class ServerTests : IAsyncLifetime
    {
        /// <summary>
        /// Assigned in InitializeAsync, so it is null until xUnit has run that method.
        /// </summary>
        RunningDrupalServer server;
        readonly HttpClient http = new HttpClient();

        public async Task InitializeAsync()
        {
            server = await DrupalServer.StartAsync();
            // Discards the server's log output so test runs stay quiet.
            server.Site.Log = System.IO.TextWriter.Null;
        }

        public async Task DisposeAsync() => await server.DisposeAsync();

        /// <summary>
        /// The user parameter defaults to the inspector's credentials, and null sends no
        /// Authorization header at all. The body goes through JToken.FromObject, so anonymous
        /// objects and JObjects both work. Every reply is parsed as JSON, so a reply body that is
        /// not JSON makes the test fail inside this helper.
        /// </summary>
        async Task<(HttpStatusCode status, JToken body)> Call(HttpMethod method, string path, string user = "inspector:secret1", object body = null)
        {
            var request = new HttpRequestMessage(method, server.BaseUrl + path);
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            if (body != null)
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = await http.SendAsync(request);
            return (response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task ACallWithoutOrWithWrongCredentialsIsRefused()
        {
            // A request with no credentials is answered with Forbidden.
            Assert.Equal(HttpStatusCode.Forbidden, (await Call(HttpMethod.Get, "jdrupal/connect?_format=json", user: null)).status);
            var wrong = await Call(HttpMethod.Get, "jdrupal/connect?_format=json", "inspector:nope");
            Assert.Equal(HttpStatusCode.Forbidden, wrong.status);
            // A refused login must not return a user name in its body.
            Assert.Null(wrong.body["name"]);
            Assert.Equal("inspector", (string)(await Call(HttpMethod.Get, "jdrupal/connect?_format=json")).body["name"]);
        }

        [Fact]
        public async Task ContentTypesAreGroupedPerUserAndOnlyForTheirOwnUid()
        {
            // Content types come back grouped by a heading, each mapping a bundle's machine name
            // to its label, for example Inspections → site_inspection → "Site inspection".
            var inspector = (await Call(HttpMethod.Get, "api/content_types/2?_format=json")).body;
            Assert.Equal("Site inspection", (string)inspector["Inspections"]["site_inspection"]);
            Assert.DoesNotContain("customer", inspector.ToString());
            var auditor = (await Call(HttpMethod.Get, "api/content_types/3?_format=json", "auditor:secret2")).body;
            Assert.NotNull(auditor["Audits"]["audit_visit"]);
            Assert.Null(auditor["Inspections"]);
            // The uid in the path must belong to the caller: the inspector reads 2 but is refused
            // 3.
            Assert.Equal(HttpStatusCode.Forbidden, (await Call(HttpMethod.Get, "api/content_types/3?_format=json")).status);
        }

        [Fact]
        public async Task ANodeForAnUnknownBundleOrWithAnUnknownFieldOrFidIsRefused()
        {
            // Builds a minimal node body: the bundle as an array holding target_id, a title, and
            // one extra field with the given value.
            object Node(string bundle, string field, object value) => new JObject
            {
                ["type"] = new JArray(new JObject { ["target_id"] = bundle }),
                ["title"] = new JObject { ["value"] = "t" },
                [field] = JToken.FromObject(value)
            };
            var unknownBundle = await Call(HttpMethod.Post, "entity/node?_format=json", body: Node("no_such_form", "field_site_name", new[] { new { value = "x" } }));
            Assert.Equal((HttpStatusCode)422, unknownBundle.status);
            var unknownField = await Call(HttpMethod.Post, "entity/node?_format=json", body: Node("site_inspection", "field_no_such", new[] { new { value = "x" } }));
            Assert.Equal((HttpStatusCode)422, unknownField.status);
            var unknownFid = await Call(HttpMethod.Post, "entity/node?_format=json", body: Node("site_inspection", "field_photos", new[] { new { alt = "a", target_id = "999" } }));
            Assert.Equal((HttpStatusCode)422, unknownFid.status);
            // None of the three refused posts left a node behind, so validation runs before
            // anything is stored.
            Assert.Empty(server.Site.SubmittedNodes());
        }

        [Fact]
        public async Task AnUploadedImageIsStoredAndItsFidIsAcceptedByTheNextNode()
        {
            // A short byte array whose base64 travels in the data field, so the stored file can be
            // compared byte for byte.
            var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 0xFF, 0xD9 };
            var file = await Call(HttpMethod.Post, "entity/file?_format=hal_json", body: new JObject
            {
                ["_links"] = new JObject { ["type"] = new JObject { ["href"] = server.BaseUrl + "rest/type/file/image" } },
                ["filename"] = new JArray(new JObject { ["value"] = "pic.jpg" }),
                ["filemime"] = new JArray(new JObject { ["value"] = "image/jpeg" }),
                ["uri"] = new JArray(new JObject { ["value"] = "public://2026-12/pic.jpg" }),
                ["data"] = new JArray(new JObject { ["value"] = Convert.ToBase64String(jpeg) })
            });
            Assert.Equal(HttpStatusCode.Created, file.status);
            // Single also asserts that exactly one file was stored.
            var stored = server.Site.StoredFiles().Single();
            Assert.Equal(jpeg, System.IO.File.ReadAllBytes(stored.Path));
            var node = await Call(HttpMethod.Post, "entity/node?_format=json", body: new JObject
            {
                ["type"] = new JArray(new JObject { ["target_id"] = "site_inspection" }),
                ["title"] = new JObject { ["value"] = "with photo" },
                ["field_photos"] = new JArray(new JObject { ["alt"] = "a", ["target_id"] = (string)file.body["fid"][0]["value"] })
            });
            Assert.Equal(HttpStatusCode.Created, node.status);
            Assert.Single(server.Site.SubmittedNodes());
        }
    }
}

// Jobs that reach other services: JWT (010), mail (011) to aiosmtpd, OAuth (012) and reCAPTCHA (013)
// to the stand-ins in stubs/, S3 (014) to moto_server, and the API module (020) to the site itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    /// <summary>A server process on a free loopback port, stopped when disposed.</summary>
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// The port is one the OS reported free on loopback. Callers put it into the child's
        /// command line and into the site's config.
        /// </summary>
        public readonly int Port;
        readonly Process process;

        public Service(string file, Func<int, string> arguments)
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // the child process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo(file, arguments(Port)) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Both redirected streams are drained asynchronously so the child never stalls writing
            // to a full pipe. The lines read are not kept.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Polls up to 120 times, 250 ms apart (about 30 seconds), until a TCP connect
            // succeeds. If it never does, the constructor still returns, and the test fails later
            // at its first request.
            for (int i = 0; i < 120; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(250); }
            }
        }

        public void Dispose()
        {
            // Only a process that is still running is killed. Disposal doesn't wait for the
            // process to exit.
            if (!process.HasExited) process.Kill();
        }
    }

    [Collection("site")]
    public class ServiceTests
    {
        readonly Site site;
        public ServiceTests(Site site) { this.site = site; }

        /// <summary>
        /// Joins the given JSON step fragments into one array and writes them as an action under
        /// services/. It returns that action's URL.
        /// </summary>
        string Action(string name, params string[] steps) => site.Action("services/" + name, "[" + string.Join(",", steps) + "]");

        [Fact]
        public void JwtSignDecodeAndVerify()
        {
            // The signing key comes from the query (k1 below). decode and the failing verify are
            // given the sign step's name, while the first verify gets the token through an
            // expression.
            string sign = Site.Step("token", "jwt", "sign", new { key = "{{ $_GET.k }}" });
            var reply = site.GetJson(Action("jwt", sign, Site.Step("decoded", "jwt", "decode", new { token = "token" }),
                Site.Step("verified", "jwt", "verify", new { token = "{{ token }}", key = "k1" })) + "?k=k1");
            // A compact JWT has three dot-separated parts: header, payload and signature.
            Assert.Equal(3, ((string)reply["token"]).Split('.').Length);
            Assert.Equal("token", (string)reply["decoded"]["name"]);
            // verify returns the payload, and its exp claim must still lie in the future.
            Assert.True((long)reply["verified"]["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            // The token is signed with k1 but verified with "other". That gives a 500 whose
            // message mentions the signature.
            var wrong = site.Get(Action("jwt-wrong", sign, Site.Step("verified", "jwt", "verify", new { token = "token", key = "other" })) + "?k=k1");
            Assert.Equal(HttpStatusCode.InternalServerError, wrong.StatusCode);
            Assert.Contains("signature", ((string)Site.Json(wrong)["message"]).ToLower());
        }

        /// <summary>The message with the text of each base64 part added after it.</summary>
        static string Decoded(string message) => message + string.Concat(System.Text.RegularExpressions.Regex.Matches(message, @"(?:^[A-Za-z0-9+/=]{4,}\r?\n)+", System.Text.RegularExpressions.RegexOptions.Multiline)
            .Cast<System.Text.RegularExpressions.Match>().Select(m => { try { return Encoding.UTF8.GetString(Convert.FromBase64String(m.Value)); } catch (FormatException) { return ""; } }));

        [Fact]
        public void MailOverSmtpAndToPickupDirectory()
        {
            // maildir receives aiosmtpd's Mailbox output. pickup is where a pickup-directory setup
            // drops its message files.
            string maildir = site.PhysicalPath("maildir"), pickup = site.PhysicalPath("pickup");
            Directory.CreateDirectory(pickup);
            Directory.CreateDirectory(site.PhysicalPath("mail"));
            File.WriteAllText(site.PhysicalPath("mail/note.txt"), "attached text");
            // These bytes make up the image file that body.html refers to, so embedImages has
            // something to inline.
            File.WriteAllBytes(site.PhysicalPath("mail/logo.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
            // The template refers to logo.png by a relative path and holds an expression. The send
            // has to resolve the image next to the template and evaluate the name.
            File.WriteAllText(site.PhysicalPath("mail/body.html"), "<p>Dear {{ $_GET.name }}</p><img src=\"logo.png\">");
            // The Mailbox handler stores each received message as a file under maildir/new, which
            // is polled below.
            using (var smtp = new Service("/usr/bin/python3", port => $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {maildir}"))
            {
                // The shared SMTP setup lives under modules/Mailer and is referred to by its name
                // "smtp" as the send step's instance. Its port is the aiosmtpd one.
                site.WriteFile("App_Data/ServerConnect/modules/Mailer/smtp.json",
                    new JObject { ["name"] = "smtp", ["module"] = "mail", ["action"] = "setup", ["options"] = new JObject { ["host"] = "127.0.0.1", ["port"] = smtp.Port } }.ToString());
                // The plain message below uses only some of these fields, so fromName, toName and
                // cc appear only in the HTML message's headers.
                var common = new { instance = "smtp", fromEmail = "site@example.test", fromName = "Site", toEmail = "{{ $_GET.to }}", toName = "Ann", cc = "cc@example.test" };
                site.GetJson(Action("mail-text", Site.Step("m", "mail", "send", new { common.instance, common.fromEmail, common.toEmail, subject = "Plain {{ $_GET.name }}", body = "Hello {{ $_GET.name }}" }))
                    + "?to=ann@example.test&name=Ann");
                // The body comes from a file as HTML, with images embedded and one attachment, so
                // a multipart message is expected.
                site.GetJson(Action("mail-html", Site.Step("m", "mail", "send", new { common.instance, common.fromEmail, common.fromName, common.toEmail, common.toName, common.cc,
                    subject = "Html", contentType = "html", source = "file", bodyFile = "/mail/body.html", embedImages = true, attachments = new[] { "/mail/note.txt" } }))
                    + "?to=ann@example.test&name=Ann");
                // Polls maildir/new up to 40 times, 100 ms apart, until both messages exist; First
                // throws if they never arrive. OrderBy on the bool puts false first, so the plain
                // message ends up at index 0.
                string[] messages = Enumerable.Range(0, 40).Select(i => { Thread.Sleep(i == 0 ? 0 : 100); return Directory.Exists(Path.Combine(maildir, "new")) ? Directory.GetFiles(Path.Combine(maildir, "new")) : new string[0]; })
                    .First(files => files.Length == 2).Select(File.ReadAllText).Select(Decoded).OrderBy(m => m.Contains("Subject: Html")).ToArray();
                Assert.Contains("Subject: Plain Ann", messages[0]);
                Assert.Contains("Hello Ann", messages[0]);
                Assert.Contains("To: ann@example.test", messages[0]);
                string html = messages[1];
                Assert.Contains("From: \"Site\" <site@example.test>", html);
                Assert.Contains("To: \"Ann\" <ann@example.test>", html);
                Assert.Contains("Cc: cc@example.test", html);
                Assert.Contains("text/html", html);
                Assert.Contains("note.txt", html);
                Assert.Contains("Dear Ann", html);
                // "cid:" shows the img src was rewritten to point at the inline image part.
                Assert.Contains("cid:", html);
                // The attachment text can be found only because Decoded appended the decoded
                // base64 parts to the raw message.
                Assert.Contains("attached text", html);
            }

            // The setup is declared inside the action itself. send then writes a file into pickup
            // instead of using the network, and Single requires exactly one file there.
            site.GetJson(Action("mail-pickup", Site.Step("box", "mail", "setup", new { server = "pickup", pickupDirectory = pickup }, false),
                Site.Step("m", "mail", "send", new { instance = "box", fromEmail = "a@example.test", toEmail = "b@example.test", subject = "Picked up" })));
            Assert.Contains("Subject: Picked up", File.ReadAllText(Directory.GetFiles(pickup).Single()));

            // bodyFile names a file that was never written, so the send fails and the action
            // answers 500.
            var missing = site.Get(Action("mail-missing", Site.Step("box", "mail", "setup", new { server = "pickup", pickupDirectory = pickup }, false),
                Site.Step("m", "mail", "send", new { instance = "box", fromEmail = "a@example.test", toEmail = "b@example.test", subject = "x", source = "file", bodyFile = "/mail/none.html" })));
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Contains("Mail template doesn't exist.", (string)Site.Json(missing)["message"]);
        }

        [Fact]
        public void OauthGrantsAndBearerToken()
        {
            // The stub is started with client id "app" and secret "s3cret"; the provider options
            // below must match them.
            using (var oauth = new Service("python3", port => $"\"{Site.RepoRoot}/stubs/oauth2_server.py\" {port} app s3cret"))
            {
                string endpoints = $"\"token_endpoint\": \"http://127.0.0.1:{oauth.Port}/token\", \"auth_endpoint\": \"http://127.0.0.1:{oauth.Port}/authorize\"";
                // This shared provider is used by name ("login") by the authorize and refreshToken
                // steps below.
                site.WriteFile("App_Data/ServerConnect/modules/oauth/login.json", $"{{\"name\": \"login\", \"module\": \"oauth\", \"action\": \"provider\", \"options\": {{\"client_id\": \"app\", \"client_secret\": \"s3cret\", {endpoints}}}}}");
                // In the interpolated string, {{{{ yields {{, so the secret is the expression {{
                // $_GET.secret }}. With client_credentials set, the provider fetches a token
                // itself, and output puts the token reply into the result.
                string provider = $@"{{""name"": ""svc"", ""module"": ""oauth"", ""action"": ""provider"", ""output"": true, ""options"": {{""client_id"": ""app"", ""client_secret"": ""{{{{ $_GET.secret }}}}"", ""client_credentials"": true, {endpoints}}}}}";
                // The echo action returns the Authorization header it received, so the caller can
                // see what api send attached.
                site.Action("services/echo", "[" + Site.Step("auth", "core", "setvalue", new { value = "{{ $_HEADER.Authorization }}" }) + "]");

                // oauth = "svc" makes api send add the provider's access token as a Bearer header.
                // echo reflects that header back under data.auth.
                var reply = site.GetJson(Action("oauth-cc", provider, Site.Step("api", "api", "send", new { url = site.Url("/dmxConnect/api.ashx/services/echo"), oauth = "svc" })) + "?secret=s3cret");
                string token = (string)reply["svc"]["access_token"];
                Assert.StartsWith("at-", token);
                Assert.Equal("Bearer " + token, (string)reply["api"]["data"]["auth"]);
                // A wrong secret makes the token request fail, and the whole action answers 500.
                Assert.Equal(HttpStatusCode.InternalServerError, site.Get(Action("oauth-cc", provider) + "?secret=wrong").StatusCode);

                var client = Site.Client();
                string authorize = Action("oauth-authorize", Site.Step("tokens", "oauth", "authorize", new { provider = "login", scopes = new[] { "read", "write" } }));
                // Site.Client's reply keeps the 302 status here, so the redirect is inspected
                // instead of followed.
                var redirect = site.Get(authorize, client);
                Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
                var location = redirect.Headers.Location;
                Assert.Equal($"http://127.0.0.1:{oauth.Port}/authorize", location.GetLeftPart(UriPartial.Path));
                var query = System.Web.HttpUtility.ParseQueryString(location.Query);
                Assert.Equal("read write", query["scope"]);
                // redirect_uri is the authorize action's own URL, so the provider sends the
                // browser back to the same step with a code.
                Assert.Equal(site.Url(authorize), query["redirect_uri"]);
                // Another client calls the stub's authorize endpoint. Its Location points back to
                // the action with a code. Requesting that with the first client lets the authorize
                // step exchange the code for tokens.
                var back = Site.Client().GetAsync(location).Result.Headers.Location;
                var tokens = site.GetJson(back.PathAndQuery, client)["tokens"];
                Assert.StartsWith("at-", (string)tokens["access_token"]);

                // Using the refresh token from the exchange must give a new access token that
                // differs from the first one.
                var refreshed = site.GetJson(Action("oauth-refresh", Site.Step("t", "oauth", "refreshToken", new { provider = "login", refresh_token = (string)tokens["refresh_token"] })))["t"];
                Assert.StartsWith("at-", (string)refreshed["access_token"]);
                Assert.NotEqual((string)tokens["access_token"], (string)refreshed["access_token"]);
            }
        }

        [Fact]
        public void RecaptchaValidatesThroughTheConfiguredVerifier()
        {
            // The verifier stub is started with "right", the only secret it accepts.
            using (var verifier = new Service("python3", port => $"\"{Site.RepoRoot}/stubs/recaptcha_server.py\" {port} right"))
            {
                // RECAPTCHA_VERIFY_URL sends validate's check to the stub, and DEBUG stays true.
                // The finally block restores the plain config.
                site.WriteFile("App_Data/ServerConnect/config.json", $"{{\"DEBUG\": true, \"RECAPTCHA_VERIFY_URL\": \"http://127.0.0.1:{verifier.Port}/siteverify\"}}");
                try
                {
                    // g-recaptcha-response is the posted field that validate sends to the
                    // verifier.
                    var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["g-recaptcha-response"] = "answer" });
                    var ok = site.Post(Action("recaptcha-ok", Site.Step("r", "recaptcha", "validate", new { secret = "right" })), form);
                    Assert.Equal(JObject.Parse(@"{""r"": true}"), Site.Json(ok), JToken.EqualityComparer);
                    // A rejected secret gives 400, with msg filed under form and the field's name.
                    var bad = site.Post(Action("recaptcha-bad", Site.Step("r", "recaptcha", "validate", new { secret = "wrong", msg = "Are you human?" })), form);
                    Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
                    Assert.Equal(JObject.Parse(@"{""form"": {""g-recaptcha-response"": ""Are you human?""}}"), Site.Json(bad), JToken.EqualityComparer);
                }
                finally
                {
                    site.WriteFile("App_Data/ServerConnect/config.json", "{\"DEBUG\": true}");
                }
            }
        }

        [Fact]
        public void S3Actions()
        {
            // moto_server answers S3 API calls locally, and the provider's endpoint points at it.
            using (var moto = new Service("moto_server", port => $"-H 127.0.0.1 -p {port}"))
            {
                site.WriteFile("App_Data/ServerConnect/modules/s3/store.json", new JObject { ["name"] = "store", ["module"] = "s3", ["action"] = "provider",
                    ["options"] = new JObject { ["endpoint"] = $"http://127.0.0.1:{moto.Port}", ["accessKeyId"] = "key", ["secretAccessKey"] = "secret" } }.ToString());
                Directory.CreateDirectory(site.PhysicalPath("s3"));
                File.WriteAllText(site.PhysicalPath("s3/a.txt"), "s3 content");
                // Opt builds options for provider store and bucket files, then merges in any
                // step-specific extras.
                object Opt(object extra = null)
                {
                    var o = new JObject { ["provider"] = "store", ["bucket"] = "files" };
                    if (extra != null) o.Merge(JObject.FromObject(extra));
                    return o;
                }
                // All steps run in order in one request, so the bucket exists before the puts, and
                // the puts happen before the lists and the get.
                var r = site.GetJson(Action("s3",
                    Site.Step("made", "s3", "createBucket", Opt()),
                    Site.Step("buckets", "s3", "listBuckets", new { provider = "store" }),
                    Site.Step("put", "s3", "putFile", Opt(new { path = "/s3/a.txt", key = "docs/a.txt", contentType = "text/plain" })),
                    Site.Step("put2", "s3", "putFile", Opt(new { path = "/s3/a.txt", key = "other/b.txt" })),
                    Site.Step("list", "s3", "listFiles", Opt(new { prefix = "docs/" })),
                    Site.Step("limited", "s3", "listFiles", Opt(new { maxKeys = 1 })),
                    Site.Step("got", "s3", "getFile", Opt(new { key = "docs/a.txt", path = "/s3/back.txt" })),
                    Site.Step("download", "s3", "signDownloadUrl", Opt(new { key = "docs/a.txt" })),
                    Site.Step("upload", "s3", "signUploadUrl", Opt(new { key = "up/c.txt", contentType = "text/plain" }))));
                Assert.Contains("files", r["buckets"]["Buckets"].Select(b => (string)b["Name"]));
                Assert.Equal(new[] { "docs/a.txt" }, r["list"]["Contents"].Select(c => (string)c["Key"]));
                // "s3 content" is 10 bytes, so Size matches the uploaded file.
                Assert.Equal(10, (int)r["list"]["Contents"][0]["Size"]);
                // With two objects in the bucket and maxKeys 1, the listing returns one key and is
                // marked truncated.
                Assert.Equal(1, (int)r["limited"]["KeyCount"]);
                Assert.True((bool)r["limited"]["IsTruncated"]);
                Assert.Equal("s3 content", File.ReadAllText(site.PhysicalPath("s3/back.txt")));

                var http = new HttpClient();
                // The signed URLs work from a plain HttpClient with no credentials.
                Assert.Equal("s3 content", http.GetStringAsync((string)r["download"]).Result);
                var put = new StringContent("uploaded");
                // The type matches the contentType the upload URL was signed with.
                put.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
                Assert.Equal(HttpStatusCode.OK, http.PutAsync((string)r["upload"], put).Result.StatusCode);

                // downloadFile returns the object's bytes as an attachment named after the last
                // segment of the key (c.txt).
                var download = site.Get(Action("s3-download", Site.Step("d", "s3", "downloadFile", Opt(new { key = "up/c.txt" }))));
                Assert.Equal("uploaded", download.Content.ReadAsStringAsync().Result);
                Assert.Equal("attachment; filename=\"c.txt\"", download.Content.Headers.GetValues("Content-Disposition").Single());

                // All three objects are deleted before deleteBucket, so the final listBuckets
                // shows no buckets.
                r = site.GetJson(Action("s3-delete", Site.Step("a", "s3", "deleteFile", Opt(new { key = "docs/a.txt" })), Site.Step("b", "s3", "deleteFile", Opt(new { key = "other/b.txt" })),
                    Site.Step("c", "s3", "deleteFile", Opt(new { key = "up/c.txt" })), Site.Step("gone", "s3", "deleteBucket", Opt()), Site.Step("buckets", "s3", "listBuckets", new { provider = "store" })));
                Assert.Empty(r["buckets"]["Buckets"]);
            }
        }

        [Fact]
        public void ApiSendsToAnotherActionOfTheSite()
        {
            // peer answers with everything it received: query, form, chosen headers, content type
            // and length, and method.
            site.Action("services/peer", "[" + Site.Step("v", "core", "setvalue", new { value = new {
                get = "{{ $_GET }}", post = "{{ $_POST }}", header = "{{ $_HEADER['X-Test'] }}", auth = "{{ $_HEADER.Authorization }}",
                type = "{{ $_SERVER.CONTENT_TYPE }}", length = "{{ $_SERVER.CONTENT_LENGTH }}", method = "{{ $_SERVER.REQUEST_METHOD }}" } }) + "]");
            string peer = site.Url("/dmxConnect/api.ashx/services/peer");
            var r = site.GetJson(Action("api",
                Site.Step("get", "api", "send", new { url = peer, @params = new { q = "a b", n = "{{ 1 + 1 }}" }, headers = new JObject { ["X-Test"] = "h" } }),
                Site.Step("form", "api", "send", new { url = peer, method = "POST", data = new { name = "ann", city = "x y" } }),
                Site.Step("json", "api", "send", new { url = peer, method = "POST", dataType = "json", data = new { a = 1 } }),
                Site.Step("basic", "api", "send", new { url = peer, method = "POST", data = new { a = 1 }, username = "u", password = "p" }),
                Site.Step("missing", "api", "send", new { url = site.Url("/nothing/here.txt"), passErrors = false })));
            Assert.Equal(200, (int)r["get"]["status"]);
            Assert.Equal(JObject.Parse(@"{""q"": ""a b"", ""n"": ""2""}"), r["get"]["data"]["v"]["get"], JToken.EqualityComparer);
            Assert.Equal("h", (string)r["get"]["data"]["v"]["header"]);
            Assert.Equal(JObject.Parse(@"{""name"": ""ann"", ""city"": ""x y""}"), r["form"]["data"]["v"]["post"], JToken.EqualityComparer);
            Assert.Equal("application/json", (string)r["json"]["data"]["v"]["type"]);
            Assert.Equal(new JObject { ["a"] = 1 }.ToString().Length, (int)r["json"]["data"]["v"]["length"]);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("u:p")), (string)r["basic"]["data"]["v"]["auth"]);
            Assert.Equal(404, (int)r["missing"]["status"]);

            // By default an error status passes through, so the action itself answers 404.
            var passed = site.Get(Action("api-pass", Site.Step("missing", "api", "send", new { url = site.Url("/nothing/here.txt") })));
            Assert.Equal(HttpStatusCode.NotFound, passed.StatusCode);
        }
    }
}

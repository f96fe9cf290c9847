// Starts the real site (run.sh: nginx + Mono's FastCGI server) over a temporary copy of the web
// root, and gives the tests helpers to write action files and call the site over HTTP.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    public class Site : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public readonly string Root;
        public readonly int Port;
        readonly Process process;

        public Site()
        {
            Root = Path.Combine(Path.GetTempPath(), "sc-site-" + Guid.NewGuid().ToString("N"));
            CopyDir(Path.Combine(RepoRoot, "site"), Root);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The site runs in a time zone other than UTC, so local times differ from UTC ones.
            process = Process.Start(new ProcessStartInfo("bash", $"\"{RepoRoot}/run.sh\" {Port} \"{Root}\"") { UseShellExecute = false, Environment = { ["TZ"] = "Europe/Oslo" } });
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", Port)) break;
                }
                catch (SocketException) { Thread.Sleep(250); }
            }
            WriteFile("App_Data/ServerConnect/config.json", "{\"DEBUG\": true}");
            // The first request compiles the handler and loads the modules.
            Get("/dmxConnect/api.ashx/none");
        }

        public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

        public string PhysicalPath(string relative) => Path.Combine(Root, relative);

        public void WriteFile(string relative, string content)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>Writes App_Data/ServerConnect/Api/name.json with the steps and returns its URL path.</summary>
        public string Action(string name, string steps)
        {
            WriteFile("App_Data/ServerConnect/Api/" + name + ".json", "{\"exec\": {\"steps\": " + steps + "}}");
            return "/dmxConnect/api.ashx/" + name;
        }

        /// <summary>One step of an action file as JSON, shown in the reply when output is true.</summary>
        public static string Step(string name, string module, string action, object options, bool output = true) =>
            new JObject { ["name"] = name, ["module"] = module, ["action"] = action, ["options"] = JObject.FromObject(options), ["output"] = output }.ToString();

        /// <summary>A url-encoded form from name, value, name, value, ...</summary>
        public static FormUrlEncodedContent Form(params string[] pairs) =>
            new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])));

        public static HttpClient Client(CookieContainer cookies = null) =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies ?? new CookieContainer() });

        public HttpResponseMessage Get(string path, HttpClient client = null) =>
            (client ?? Client()).GetAsync(Url(path)).Result;

        public HttpResponseMessage Post(string path, HttpContent content, HttpClient client = null) =>
            (client ?? Client()).PostAsync(Url(path), content).Result;

        public static JObject Json(HttpResponseMessage response) => JObject.Parse(response.Content.ReadAsStringAsync().Result);

        /// <summary>GETs the path and returns its JSON reply, which must come with status 200.</summary>
        public JObject GetJson(string path, HttpClient client = null)
        {
            var response = Get(path, client);
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JObject.Parse(body);
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(10000);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "run.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<Site> { }
}

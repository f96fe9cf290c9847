// The runtime (part 002) through the API entry: action files, request data, errors.
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    /// <summary>
    /// Tests in the "site" collection share one Site fixture through the constructor and are not
    /// run in parallel with each other. Any test that rewrites config.json or a module file must
    /// put it back before it ends.
    /// </summary>
    [Collection("site")]
    public class RuntimeTests
    {
        readonly Site site;
        public RuntimeTests(Site site) { this.site = site; }

        [Fact]
        public void ActionFileReturnsItsOutputSteps()
        {
            // Only the step marked output reaches the reply. The expression doubles the query
            // value, so a=21 gives 42, and it arrives as the number 42, not the string "42".
            string url = site.Action("runtime/output", @"[
                {""name"": ""shown"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ $_GET.a * 2 }}""}, ""output"": true},
                {""name"": ""hidden"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": 1}}]");
            var reply = site.Get(url + "?a=21");
            Assert.Equal("application/json", reply.Content.Headers.ContentType.MediaType);
            // This is an exact string match, so the reply must hold the one output step and no
            // whitespace.
            Assert.Equal(@"{""shown"":42}", reply.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void MissingActionFileAnswers500()
        {
            // No action file is written for this path, so the runtime answers 500 with a message
            // naming the missing file.
            var reply = site.Get("/dmxConnect/api.ashx/runtime/nothing");
            Assert.Equal(HttpStatusCode.InternalServerError, reply.StatusCode);
            Assert.Contains("doesn't exist", (string)Site.Json(reply)["message"]);
        }

        [Fact]
        public void ErrorsHideTheirDetailWithoutDebug()
        {
            // Calling nosuch on a number fails while the expression is evaluated. That gives a
            // second kind of server error beside the missing file.
            string failing = site.Action("runtime/failing", @"[{""name"": ""v"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ 1.nosuch() }}""}}]");
            // An empty config turns DEBUG off. The finally block writes DEBUG true back, which
            // MissingActionFileAnswers500 and RequestDataReachesExpressions rely on for the
            // detailed message and for $_CONFIG.DEBUG.
            site.WriteFile("App_Data/ServerConnect/config.json", "{}");
            try
            {
                foreach (string url in new[] { "/dmxConnect/api.ashx/runtime/nothing", failing })
                {
                    var reply = site.Get(url);
                    Assert.Equal(HttpStatusCode.InternalServerError, reply.StatusCode);
                    // Both failures must give exactly this body when compared as JSON, so no extra
                    // field such as the real error can appear.
                    Assert.Equal(JObject.Parse(@"{""message"": ""A server error occured, to see the error enable the DEBUG flag.""}"), Site.Json(reply), JToken.EqualityComparer);
                }
            }
            finally
            {
                site.WriteFile("App_Data/ServerConnect/config.json", "{\"DEBUG\": true}");
            }
        }

        [Fact]
        public void BracketNamesOfGetAndPostBecomeObjectsAndArrays()
        {
            string url = site.Action("runtime/form", @"[
                {""name"": ""get"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ $_GET }}""}, ""output"": true},
                {""name"": ""post"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ $_POST }}""}, ""output"": true}]");
            // The form covers a nested object (user[name]), repeated empty brackets that append to
            // an array, and an indexed array of objects.
            var form = new FormUrlEncodedContent(new[] {
                new KeyValuePair<string, string>("user[name]", "ann"),
                new KeyValuePair<string, string>("user[tags][]", "a"),
                new KeyValuePair<string, string>("user[tags][]", "b"),
                new KeyValuePair<string, string>("items[0][id]", "7") });
            // Repeated plain keys (n) become an array. Indexes given out of order (i[1] before
            // i[0]) still give ["a","b"]. A name mixing a word key with a number (o, l) stays an
            // object whichever key comes first. Every value stays a string.
            var reply = Site.Json(site.Post(url + "?q[x]=1&n=2&n=3&i[1]=b&i[0]=a&o[k]=1&o[0]=2&l[0]=1&l[k]=2", form));
            Assert.Equal(JObject.Parse(@"{""q"": {""x"": ""1""}, ""n"": [""2"", ""3""], ""i"": [""a"", ""b""], ""o"": {""k"": ""1"", ""0"": ""2""}, ""l"": {""0"": ""1"", ""k"": ""2""}}"),
                reply["get"], JToken.EqualityComparer);
            Assert.Equal(JObject.Parse(@"{""user"": {""name"": ""ann"", ""tags"": [""a"", ""b""]}, ""items"": [{""id"": ""7""}]}"), reply["post"], JToken.EqualityComparer);
        }

        [Fact]
        public void RequestDataReachesExpressions()
        {
            // Each value reads one source. A header is read by name and a cookie through its
            // Value. The environment check is compared with null so the result doesn't depend on
            // PATH. DEBUG comes from config.json, which the collection keeps true.
            string url = site.Action("runtime/request", @"[
                {""name"": ""v"", ""module"": ""core"", ""action"": ""setvalue"", ""output"": true, ""options"": {""value"": {
                    ""header"": ""{{ $_HEADER['X-Test'] }}"", ""cookie"": ""{{ $_COOKIE.c.Value }}"", ""method"": ""{{ $_SERVER.REQUEST_METHOD }}"",
                    ""env"": ""{{ $_ENV.PATH != null }}"", ""config"": ""{{ $_CONFIG.DEBUG }}""}}}]");
            var client = Site.Client();
            client.DefaultRequestHeaders.Add("X-Test", "h1");
            // The cookie is sent as a raw header, so it reaches $_COOKIE exactly as a browser
            // would send it.
            client.DefaultRequestHeaders.Add("Cookie", "c=v1");
            var reply = site.GetJson(url, client);
            Assert.Equal(JObject.Parse(@"{""header"": ""h1"", ""cookie"": ""v1"", ""method"": ""GET"", ""env"": true, ""config"": true}"), reply["v"], JToken.EqualityComparer);
        }

        [Fact]
        public void ActionVarsAndGlobalActionRunFirst()
        {
            // global.json in modules runs before the action's steps. Its output step site shows in
            // the reply, and its value can be used by the action's expressions.
            site.WriteFile("App_Data/ServerConnect/modules/global.json",
                @"[{""name"": ""site"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""global""}, ""output"": true}]");
            try
            {
                // This is the object form of an action file: vars hold values available to
                // expressions, and exec.steps replaces the bare array. So v becomes "hi global".
                site.WriteFile("App_Data/ServerConnect/Api/runtime/vars.json", @"{""vars"": {""greeting"": ""hi""}, ""exec"": {""steps"": [
                    {""name"": ""v"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ greeting }} {{ site }}""}, ""output"": true}]}}");
                Assert.Equal(JObject.Parse(@"{""site"": ""global"", ""v"": ""hi global""}"), site.GetJson("/dmxConnect/api.ashx/runtime/vars"), JToken.EqualityComparer);
            }
            finally
            {
                // Deleting the global file keeps a site key out of every later reply in the
                // collection.
                System.IO.File.Delete(site.PhysicalPath("App_Data/ServerConnect/modules/global.json"));
            }
        }

        [Fact]
        public void CatchRunsWithTheError()
        {
            // The failing step has no name. When it throws, the catch steps run with $_ERROR
            // holding the exception, and the catch step's output makes up the reply.
            site.WriteFile("App_Data/ServerConnect/Api/runtime/catch.json", @"{""exec"": {
                ""steps"": [{""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ 1.nosuch() }}""}}],
                ""catch"": [{""name"": ""caught"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ $_ERROR.Message }}""}, ""output"": true}]}}");
            Assert.Contains("nosuch", (string)site.GetJson("/dmxConnect/api.ashx/runtime/catch")["caught"]);
        }
    }
}

// Validation (part 016): meta validation of request data, the validator module and its rules.
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    /// <summary>
    /// The collection attribute lets xunit share one Site fixture, and so one running server and
    /// web root, among every class in the "site" collection. Each test rewrites the action files it
    /// uses before calling them.
    /// </summary>
    [Collection("site")]
    public class ValidationTests
    {
        readonly Site site;
        public ValidationTests(Site site) { this.site = site; }

        /// <summary>
        /// The meta rules check $_POST. Judging by the expected replies, a failed field that has a
        /// fieldName is reported under "form", keyed by its bracketed path such as tags[1][id]. A
        /// nested field without one, like user's nick, is reported under "data".
        /// </summary>
        const string Meta = @"{""$_POST"": [
            {""name"": ""email"", ""fieldName"": ""email"", ""options"": {""rules"": {""required"": {}, ""email"": {}}}},
            {""name"": ""age"", ""fieldName"": ""age"", ""options"": {""rules"": {""number"": {}, ""min"": {""param"": 18}, ""max"": {""param"": 99}}}},
            {""name"": ""code"", ""fieldName"": ""code"", ""options"": {""rules"": {""minlength"": {""param"": 2}, ""maxlength"": {""param"": 4}, ""pattern"": {""param"": ""/^[a-z]+$/i""}}}},
            {""name"": ""site"", ""fieldName"": ""site"", ""options"": {""rules"": {""url"": {""message"": ""Bad site {0}""}}}},
            {""name"": ""name"", ""fieldName"": ""name"", ""options"": {""rules"": {""unicode:unicodelettersonly"": {""param"": {}}}}},
            {""name"": ""user"", ""type"": ""object"", ""sub"": [{""name"": ""nick"", ""options"": {""rules"": {""required"": {}}}}]},
            {""name"": ""tags"", ""type"": ""array"", ""sub"": [{""sub"": [{""name"": ""id"", ""fieldName"": ""id"", ""options"": {""rules"": {""number"": {}}}}]}]}]}";

        /// <summary>
        /// The file is rewritten on every call, so each test runs against these rules. Its one step
        /// echoes the posted email as "ok" only when validation passes.
        /// </summary>
        string Url()
        {
            site.WriteFile("App_Data/ServerConnect/Api/validation/meta.json", @"{""meta"": " + Meta + @", ""exec"": {""steps"": [
                {""name"": ""ok"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ $_POST.email }}""}, ""output"": true}]}}");
            return "/dmxConnect/api.ashx/validation/meta";
        }

        [Fact]
        public void MetaRulesAnswer400WithFormAndDataErrors()
        {
            // Each field breaks one rule. Age 12 is below min 18. Code "a1" has a valid length of
            // 2 but fails the letters-only pattern. Name fails on the digit. Only the second tags
            // entry fails. The url rule's "{0}" has no param, so it renders as "Bad site ".
            var reply = site.Post(Url(), Site.Form("email", "not-mail", "age", "12", "code", "a1", "site", "ftp:/x", "name", "Zoë1",
                "user[nick]", "", "tags[0][id]", "1", "tags[1][id]", "x"));
            Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
            Assert.Equal(JObject.Parse(@"{""form"": {""email"": ""Please enter a valid email address."", ""age"": ""Please enter a value greater than or equal to 18."",
                ""code"": ""Invalid format."", ""site"": ""Bad site "", ""name"": ""Letters only please."", ""tags[1][id]"": ""Please enter a valid number.""},
                ""data"": {""user[nick]"": ""This field is required.""}}"), Site.Json(reply), JToken.EqualityComparer);

            // Each field reports only its first failing rule. Age "x" fails number before min is
            // reached, and code "abcde" fails maxlength 4. Missing email trips required. Site and
            // name have no required rule, so leaving them out raises nothing.
            reply = site.Post(Url(), Site.Form("age", "x", "code", "abcde"));
            Assert.Equal(JObject.Parse(@"{""form"": {""email"": ""This field is required."", ""age"": ""Please enter a valid number."", ""code"": ""Please enter no more than 4 characters.""}}"), Site.Json(reply), JToken.EqualityComparer);
        }

        [Fact]
        public void ActionRunsWhenAllRulesPass()
        {
            // With every rule met, the step runs and its output echoes the email.
            var reply = site.Post(Url(), Site.Form("email", "a@b.io", "age", "30", "code", "Ab", "site", "https://x.io/p", "name", "Zoë", "user[nick]", "z", "tags[0][id]", "4"));
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            Assert.Equal("a@b.io", (string)Site.Json(reply)["ok"]);
        }

        [Fact]
        public void ValidatorModuleValidateAndError()
        {
            // The validate action takes its fields inline. "ab" is below minlength 3 and, having
            // no fieldName, is reported under "data". "abc" passes, and the step's output is true.
            string validate = site.Action("validation/validate", @"[{""name"": ""v"", ""module"": ""validator"", ""action"": ""validate"", ""output"": true, ""options"": {""data"": [
                {""name"": ""q"", ""value"": ""{{ $_GET.q }}"", ""rules"": {""required"": {}, ""minlength"": {""param"": 3}}}]}}]");
            Assert.Equal(JObject.Parse(@"{""data"": {""q"": ""Please enter at least 3 characters.""}}"), Site.Json(site.Get(validate + "?q=ab")), JToken.EqualityComparer);
            Assert.Equal(true, (bool)site.GetJson(validate + "?q=abc")["v"]);

            // The error action always fails. It fills the message template from the query and
            // files it under "form" by its fieldName, with status 400.
            var reply = site.Get(site.Action("validation/error", @"[{""name"": ""taken"", ""module"": ""validator"", ""action"": ""error"", ""options"": {""message"": ""{{ $_GET.u }} is taken"", ""fieldName"": ""user""}}]") + "?u=ann");
            Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
            Assert.Equal(JObject.Parse(@"{""form"": {""user"": ""ann is taken""}}"), Site.Json(reply), JToken.EqualityComparer);
        }

        [Fact]
        public void UploadRulesCheckPostedFiles()
        {
            site.WriteFile("App_Data/ServerConnect/Api/validation/upload.json", @"{""meta"": {""$_POST"": [
                {""name"": ""doc"", ""fieldName"": ""doc"", ""options"": {""rules"": {""upload:accept"": {""param"": "".txt,image/*""}, ""upload:maxsize"": {""param"": 10}}}}]},
                ""exec"": {""steps"": [{""name"": ""name"", ""module"": ""core"", ""action"": ""setvalue"", ""options"": {""value"": ""{{ $_POST.doc.name }}""}, ""output"": true}]}}");
            // Posts a zero-filled file of the given size and content type as the multipart field
            // "doc".
            HttpResponseMessage Upload(string name, string type, int size)
            {
                var file = new ByteArrayContent(new byte[size]);
                file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
                return site.Post("/dmxConnect/api.ashx/validation/upload", new MultipartFormDataContent { { file, "doc", name } });
            }
            // The upper-case ".TXT" still passes accept, so the extension match ignores case.
            Assert.Equal("a.TXT", (string)Site.Json(Upload("a.TXT", "text/plain", 5))["name"]);
            Assert.Equal(HttpStatusCode.OK, Upload("a.png", "image/png", 5).StatusCode);
            Assert.Equal(JObject.Parse(@"{""form"": {""doc"": ""Please select a file of type .txt,image/*.""}}"), Site.Json(Upload("a.pdf", "application/pdf", 5)), JToken.EqualityComparer);
            // An 11-byte file passes accept but exceeds the 10-byte maxsize.
            Assert.Equal(JObject.Parse(@"{""form"": {""doc"": ""No file may be larger than 10 bytes.""}}"), Site.Json(Upload("a.txt", "text/plain", 11)), JToken.EqualityComparer);
        }
    }
}

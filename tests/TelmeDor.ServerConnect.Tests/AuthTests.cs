// Auth module (part 015) with the Static, Single and Database security providers.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    [Collection("site")]
    public class AuthTests
    {
        readonly Site site;

        public AuthTests(Site site)
        {
            this.site = site;
            site.WriteFile("App_Data/ServerConnect/modules/SecurityProviders/static.json",
                @"{""options"": {""provider"": ""Static"", ""secret"": ""s3cret"", ""users"": {""ann"": ""pw1"", ""bob"": ""pw2""}, ""perms"": {""admin"": [""ann""]}}}");
            site.WriteFile("App_Data/ServerConnect/modules/SecurityProviders/single.json", @"{""options"": {""provider"": ""Single"", ""username"": ""root"", ""password"": ""pw""}}");
            site.WriteFile("App_Data/ServerConnect/modules/SecurityProviders/database.json", @"{""options"": {""provider"": ""Database"", ""connection"": ""authdb"",
                ""users"": {""table"": ""users"", ""identity"": ""id"", ""username"": ""login"", ""password"": ""pass""},
                ""permissions"": {""admin"": {""table"": ""user_perms"", ""identity"": ""user_id"", ""conditions"": [{""column"": ""perm"", ""operator"": ""="", ""value"": ""admin""}]},
                    ""member"": {""table"": ""user_perms"", ""identity"": ""user_id""}}}}");
            site.WriteFile("App_Data/ServerConnect/modules/Connections/authdb.json",
                new JObject { ["options"] = new JObject { ["server"] = "mysql", ["connectionString"] = "odbc:" + DatabaseTests.Odbc } }.ToString());
            site.WriteFile("App_Data/ServerConnect/config.json", "{\"DEBUG\": true, \"SECRET_KEY\": \"from-config\"}");
        }

        string Action(string name, string provider, string action, string options = "") => site.Action("auth/" + name,
            $@"[{{""name"": ""r"", ""module"": ""auth"", ""action"": ""{action}"", ""options"": {{""provider"": ""{provider}""{options}}}, ""output"": true}}]");

        [Fact]
        public void StaticLoginIdentifyRestrictAndLogout()
        {
            var client = Site.Client();
            string login = Action("login", "static", "login"), identify = Action("identify", "static", "identify");
            string restrict = Action("restrict", "static", "restrict", @", ""permissions"": ""admin""");

            Assert.Equal(HttpStatusCode.Unauthorized, site.Get(restrict, client).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, site.Post(login, Site.Form("username", "ann", "password", "bad"), client).StatusCode);
            Assert.Equal("ann", (string)Site.Json(site.Post(login, Site.Form("username", "ann", "password", "pw1"), client))["r"]);
            Assert.Equal("ann", (string)site.GetJson(identify, client)["r"]);
            Assert.Equal(HttpStatusCode.OK, site.Get(restrict, client).StatusCode);

            Assert.Equal(true, (bool)site.GetJson(Action("logout", "static", "logout"), client)["r"]);
            Assert.Equal(JValue.CreateNull(), site.GetJson(identify, client)["r"], JToken.EqualityComparer);

            var bob = Site.Client();
            site.Post(login, Site.Form("username", "bob", "password", "pw2"), bob);
            Assert.Equal(HttpStatusCode.Forbidden, site.Get(restrict, bob).StatusCode);
        }

        [Fact]
        public void RememberCookieLogsInALaterSession()
        {
            var cookies = new CookieContainer();
            var reply = site.Post(Action("remember", "static", "login"), Site.Form("username", "ann", "password", "pw1", "remember", "1"), Site.Client(cookies));
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            var remembered = cookies.GetCookies(new System.Uri(site.Url("/")))["static"];
            Assert.NotNull(remembered);
            Assert.DoesNotContain("pw1", remembered.Value);

            var later = new CookieContainer();
            later.Add(new System.Uri(site.Url("/")), new Cookie("static", remembered.Value));
            Assert.Equal("ann", (string)site.GetJson(Action("identify-later", "static", "identify"), Site.Client(later))["r"]);
        }

        [Fact]
        public void ValidateLogsInFromTheForm()
        {
            var client = Site.Client();
            string validate = Action("validate", "single", "validate");
            Assert.Equal(HttpStatusCode.Unauthorized, site.Post(validate, Site.Form("action", "login", "username", "root", "password", "no"), client).StatusCode);
            Assert.Equal("root", (string)Site.Json(site.Post(validate, Site.Form("action", "login", "username", "root", "password", "pw"), client))["r"]);
            Assert.Equal(HttpStatusCode.OK, site.Get(validate, client).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, site.Post(validate, Site.Form("action", "logout"), client).StatusCode);
        }

        [Fact]
        public void ProviderStepUsesSecretFromOptionsOrConfig()
        {
            string step = @"[{""name"": ""inline"", ""module"": ""auth"", ""action"": ""provider"", ""options"": {""provider"": ""Single"", ""username"": ""u"", ""password"": ""p""}},
                {""name"": ""r"", ""module"": ""auth"", ""action"": ""login"", ""options"": {""provider"": ""inline""}, ""output"": true}]";
            Assert.Equal("u", (string)Site.Json(site.Post(site.Action("auth/inline", step), Site.Form("username", "u", "password", "p")))["r"]);
            site.WriteFile("App_Data/ServerConnect/config.json", "{\"DEBUG\": true}");
            var reply = site.Post(site.Action("auth/inline", step), Site.Form("username", "u", "password", "p"));
            Assert.Equal(HttpStatusCode.InternalServerError, reply.StatusCode);
            Assert.Contains("no secret", (string)Site.Json(reply)["message"]);
        }

        [Fact]
        public void DatabaseProviderChecksUsersAndPermissionTables()
        {
            DatabaseTests.Sql("DROP TABLE IF EXISTS users", "DROP TABLE IF EXISTS user_perms",
                "CREATE TABLE users (id INT PRIMARY KEY, login VARCHAR(20), pass VARCHAR(20))",
                "CREATE TABLE user_perms (user_id INT, perm VARCHAR(20))",
                "INSERT INTO users VALUES (1, 'ann', 'pw1'), (2, 'bob', 'pw2')", "INSERT INTO user_perms VALUES (1, 'admin'), (2, 'editor')");
            string login = Action("dblogin", "database", "login"), restrict = Action("dbrestrict", "database", "restrict", @", ""permissions"": [""admin""]");
            var ann = Site.Client();
            Assert.Equal(HttpStatusCode.Unauthorized, site.Post(login, Site.Form("username", "ann", "password", "pw2"), ann).StatusCode);
            Assert.Equal(1, (int)Site.Json(site.Post(login, Site.Form("username", "ann", "password", "pw1"), ann))["r"]);
            Assert.Equal(HttpStatusCode.OK, site.Get(restrict, ann).StatusCode);
            var bob = Site.Client();
            site.Post(login, Site.Form("username", "bob", "password", "pw2"), bob);
            Assert.Equal(HttpStatusCode.Forbidden, site.Get(restrict, bob).StatusCode);
            Assert.Equal(HttpStatusCode.OK, site.Get(Action("dbmember", "database", "restrict", @", ""permissions"": [""member""]"), bob).StatusCode);
        }
    }
}

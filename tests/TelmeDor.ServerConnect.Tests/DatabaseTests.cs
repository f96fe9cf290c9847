// Database jobs (parts 003, 004) against the local MariaDB through ODBC, and the SQL that the
// mysql, mssql and access dialects build in test mode.
using System.Data.Odbc;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect.Database;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    [Collection("site")]
    public class DatabaseTests
    {
        public const string Odbc = "Driver={MariaDB Unicode};Server=127.0.0.1;Database=sctest;Uid=sc;Pwd=scpass";
        readonly Site site;

        public DatabaseTests(Site site)
        {
            this.site = site;
            Sql("DROP TABLE IF EXISTS people",
                "CREATE TABLE people (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), age INT, city VARCHAR(20))",
                "INSERT INTO people (name, age, city) VALUES ('ann', 30, 'x'), ('bob', 20, 'y'), ('cid', 40, 'x')");
            Connection("db", "mysql");
        }

        internal static void Sql(params string[] statements)
        {
            using (var connection = new OdbcConnection(Odbc))
            {
                connection.Open();
                foreach (string statement in statements)
                    new OdbcCommand(statement, connection).ExecuteNonQuery();
            }
        }

        internal void Connection(string name, string server) =>
            site.WriteFile($"App_Data/ServerConnect/modules/Connections/{name}.json",
                new JObject { ["options"] = new JObject { ["server"] = server, ["connectionString"] = "odbc:" + Odbc } }.ToString());

        JToken Run(string step, string query = "") => site.GetJson(site.Action("db/" + System.Guid.NewGuid().ToString("N"), "[" + step + "]") + query);

        static readonly object Columns = new[] { new { column = "name" }, new { column = "age" } };

        [Fact]
        public void ConnectStepThenSelectSortedFromQuery()
        {
            var connect = new JObject { ["name"] = "inline", ["module"] = "dbconnector", ["action"] = "connect",
                ["options"] = new JObject { ["server"] = "mysql", ["connectionString"] = "odbc:" + Odbc } }.ToString();
            string url = site.Action("db/connect", "[" + connect + "," + Site.Step("rows", "dbconnector", "select", new { connection = "inline", sql = new { table = "people", columns = Columns } }) + "]");
            Assert.Equal(JArray.Parse(@"[{""name"": ""cid"", ""age"": 40}, {""name"": ""ann"", ""age"": 30}, {""name"": ""bob"", ""age"": 20}]"),
                site.GetJson(url + "?sort=age&dir=desc")["rows"], JToken.EqualityComparer);
        }

        [Fact]
        public void SelectWithConnectionFileAndConditionalWheres()
        {
            var sql = new { table = "people", columns = Columns, wheres = new object[] {
                new { column = "city", @operator = "=", value = "{{ $_GET.city }}", condition = "{{ $_GET.city }}" },
                new { column = "age", @operator = ">=", value = "{{ $_GET.min }}", condition = "{{ $_GET.min }}" } },
                orders = new[] { new { column = "name", direction = "ASC" } }, limit = "{{ $_GET.limit }}" };
            string step = Site.Step("rows", "dbconnector", "select", new { connection = "db", sql });
            Assert.Equal(new[] { "ann", "cid" }, ((JArray)Run(step, "?city=x")["rows"]).Select(r => (string)r["name"]));
            Assert.Equal(new[] { "ann", "bob", "cid" }, ((JArray)Run(step)["rows"]).Select(r => (string)r["name"]));
            Assert.Equal(new[] { "cid" }, ((JArray)Run(step, "?city=x&min=35")["rows"]).Select(r => (string)r["name"]));
        }

        [Fact]
        public void SingleGivesTheRowOrNull()
        {
            string step = Site.Step("row", "dbconnector", "single", new { connection = "db", sql = new { table = "people", columns = Columns,
                wheres = new[] { new { column = "city", @operator = "=", value = "{{ $_GET.city }}" } } } });
            Assert.Equal(JObject.Parse(@"{""name"": ""bob"", ""age"": 20}"), Run(step, "?city=y")["row"], JToken.EqualityComparer);
            Assert.Equal(JValue.CreateNull(), Run(step, "?city=x")["row"], JToken.EqualityComparer);
        }

        [Fact]
        public void CountAndPaged()
        {
            Assert.Equal(3, (int)Run(Site.Step("n", "dbconnector", "count", new { connection = "db", sql = new { table = "people" } }))["n"]);
            var page = Run(Site.Step("p", "dbconnector", "paged", new { connection = "db", sql = new { table = "people", columns = Columns,
                orders = new[] { new { column = "age", direction = "ASC" } } } }), "?offset=1&limit=1")["p"];
            Assert.Equal(JObject.Parse(@"{""offset"": 1, ""limit"": 1, ""total"": 3, ""page"": {""offset"": {""first"": 0, ""prev"": 0, ""next"": 2, ""last"": 2},
                ""current"": 2, ""total"": 3}, ""data"": [{""name"": ""ann"", ""age"": 30}]}"), page, JToken.EqualityComparer);
        }

        [Fact]
        public void InsertUpdateDelete()
        {
            var inserted = Run(Site.Step("r", "dbupdater", "insert", new { connection = "db", sql = new { table = "people", values = new object[] {
                new { column = "name", value = "{{ $_GET.name }}" }, new { column = "age", value = 55 },
                new { column = "city", value = "z", condition = "{{ false }}" } } } }), "?name=dan")["r"];
            Assert.Equal(1, (int)inserted["affected"]);
            Assert.Equal(4, (int)inserted["identity"]);

            var updated = Run(Site.Step("r", "dbupdater", "update", new { connection = "db", sql = new { table = "people",
                values = new[] { new { column = "city", value = "w" } }, wheres = new[] { new { column = "name", @operator = "=", value = "cid" } } } }))["r"];
            Assert.Equal(1, (int)updated["affected"]);

            var deleted = Run(Site.Step("r", "dbupdater", "delete", new { connection = "db", sql = new { table = "people",
                wheres = new[] { new { column = "city", @operator = "=", value = "w" } } } }))["r"];
            Assert.Equal(1, (int)deleted["affected"]);
            Assert.Equal(JArray.Parse(@"[{""name"": ""ann"", ""city"": ""x""}, {""name"": ""bob"", ""city"": ""y""}, {""name"": ""dan"", ""city"": null}]"),
                Run(Site.Step("rows", "dbconnector", "select", new { connection = "db", sql = new { table = "people", columns = new[] { new { column = "name" }, new { column = "city" } } } }))["rows"], JToken.EqualityComparer);
        }

        [Fact]
        public void CustomWithNamedAndPositionalParameters()
        {
            var rows = Run(Site.Step("rows", "dbupdater", "custom", new { connection = "db", sql = new {
                query = "SELECT name FROM people WHERE city = :city AND age > ? ORDER BY name",
                @params = new object[] { new { name = ":city", value = "{{ $_GET.city }}" }, new { name = "min", value = 25 } } } }), "?city=x")["rows"];
            Assert.Equal(JArray.Parse(@"[{""name"": ""ann""}, {""name"": ""cid""}]"), rows, JToken.EqualityComparer);
        }

        [Fact]
        public void ExecuteRunsAQueryWithParameters()
        {
            var rows = Run(Site.Step("rows", "dbupdater", "execute", new { connection = "db", query = "SELECT COUNT(*) AS n FROM people WHERE age < ?", @params = new[] { "{{ $_GET.max }}" } }), "?max=35")["rows"];
            Assert.Equal(2, (int)rows[0]["n"]);
        }

        [Fact]
        public void TestModeGivesQueryAndParamsPerDialect()
        {
            Connection("mssql", "mssql");
            Connection("access", "access");
            var sql = new { table = "people", columns = Columns, wheres = new object[] {
                new { column = "name", @operator = "contains", value = "{{ $_GET.q }}" }, new { column = "age", @operator = "between", value = new[] { 1, 50 } } },
                orders = new[] { new { column = "age", direction = "desc" } }, limit = 10 };
            JToken Test(string connection) => Run(Site.Step("t", "dbconnector", "select", new { connection, sql, test = true }), "?q=a_")["t"];

            var mysql = Test("db");
            Assert.Equal("SELECT `name`, `age` FROM `people` WHERE `name` LIKE CONCAT('%', ?, '%') ESCAPE '!' AND `age` BETWEEN ? AND ? ORDER BY `age` DESC LIMIT 10", (string)mysql["query"]);
            Assert.Equal(JArray.Parse(@"[""a!_"", 1, 50]"), mysql["params"], JToken.EqualityComparer);
            Assert.Equal("SELECT TOP 10 [name], [age] FROM [people] WHERE [name] LIKE ('%' + ? + '%') AND [age] BETWEEN ? AND ? ORDER BY [age] DESC", (string)Test("access")["query"]);
            Assert.Contains("[people]", (string)Test("mssql")["query"]);
            var rules = new { table = "people", wheres = new { condition = "AND", rules = new[] { new { data = new { column = "name" }, @operator = "contains", operation = "LIKE", value = "{{ $_GET.q }}" } } } };
            var access = Run(Site.Step("t", "dbconnector", "select", new { connection = "access", sql = rules, test = true }), "?q=a_")["t"];
            Assert.Equal("SELECT * FROM [people] WHERE [name] LIKE ('%' + ? + '%') a[_]", access["query"] + " " + access["params"][0]);

            var insert = Run(Site.Step("t", "dbupdater", "insert", new { connection = "mssql", test = true, sql = new { table = "people", values = new[] { new { column = "name", value = "x" } } } }))["t"];
            Assert.Equal(JObject.Parse(@"{""query"": ""INSERT INTO [people] ([name]) VALUES (?)"", ""params"": [""x""]}"), insert, JToken.EqualityComparer);
        }

        [Fact]
        public void RuleGroupsWithAFalseConditionalAreDropped()
        {
            var sql = new { table = "people", wheres = new { condition = "AND", rules = new object[] {
                new { data = new { column = "age" }, @operator = "greater", operation = ">", value = 1 },
                new { condition = "OR", conditional = "{{ $_GET.q }}", rules = new object[] {
                    new { data = new { column = "name" }, @operator = "equal", operation = "=", value = "{{ $_GET.q }}" },
                    new { data = new { column = "city" }, @operator = "equal", operation = "=", value = "{{ $_GET.q }}" } } } } } };
            string step = Site.Step("t", "dbconnector", "select", new { connection = "db", sql, test = true });
            Assert.Equal("SELECT * FROM `people` WHERE `age` >? AND (`name` =? OR `city` =?)", (string)Run(step, "?q=x&sort=name")["t"]["query"]);
            Assert.Equal("SELECT * FROM `people` WHERE `age` >?", (string)Run(step)["t"]["query"]);
        }

        [Fact]
        public void SchemaEntryAsksForConnectionStringAndSchema()
        {
            var reply = site.Get("/dmxConnect/schema.ashx");
            Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
            Assert.Equal("Connection String is required!", reply.Content.ReadAsStringAsync().Result);
            reply = site.Get("/dmxConnect/schema.ashx?connectionString=odbc:x");
            Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
            Assert.Equal("Schema is required!", reply.Content.ReadAsStringAsync().Result);
        }
    }

    public class SqlBuilderTests
    {
        static SqlBuilder Build(string sql) => new SqlBuilder(new MySql("odbc"), JObject.Parse(sql));

        [Fact]
        public void NestedRulesJoinsInAndNullOperators()
        {
            var builder = Build(@"{""type"": ""select"", ""table"": {""name"": ""people"", ""alias"": ""p""}, ""distinct"": true,
                ""columns"": [{""table"": ""p"", ""column"": ""name""}, {""column"": ""id"", ""aggregate"": ""COUNT"", ""alias"": ""n""}],
                ""joins"": [{""type"": ""left"", ""table"": ""pets"", ""clauses"": {""condition"": ""AND"", ""rules"": [
                    {""data"": {""column"": ""pets.owner""}, ""operator"": ""equal"", ""operation"": ""="", ""value"": {""column"": ""p.id""}}]}}],
                ""wheres"": {""condition"": ""OR"", ""rules"": [
                    {""data"": {""table"": ""p"", ""column"": ""city""}, ""operator"": ""in"", ""operation"": ""IN"", ""value"": [""x"", ""y""]},
                    {""condition"": ""AND"", ""rules"": [
                        {""data"": {""table"": ""p"", ""column"": ""age""}, ""operator"": ""not_between"", ""operation"": ""NOT BETWEEN"", ""value"": [1, 9]},
                        {""data"": {""table"": ""p"", ""column"": ""name""}, ""operator"": ""begins_with"", ""operation"": ""LIKE"", ""value"": ""a%""},
                        {""data"": {""table"": ""p"", ""column"": ""city""}, ""operator"": ""is_null"", ""operation"": ""IS NULL""}]}]},
                ""groupBy"": [""p.name""]}");
            Assert.Equal("SELECT DISTINCT `p`.`name`, COUNT(`id`) AS `n` FROM `people` AS `p` LEFT JOIN `pets` ON `pets`.`owner` =`p`.`id`"
                + " WHERE `p`.`city` IN (?, ?) OR (`p`.`age` NOT BETWEEN ? AND ? AND `p`.`name` LIKE CONCAT(?, '%') ESCAPE '!' AND `p`.`city` IS NULL)"
                + " GROUP BY `p`.`name`", builder.Query);
            Assert.Equal(JArray.Parse(@"[""x"", ""y"", 1, 9, ""a!%""]"), builder.Params, JToken.EqualityComparer);
        }

        [Fact]
        public void WhereOperatorsAndConditions()
        {
            var builder = Build(@"{""type"": ""select"", ""table"": ""people"", ""offset"": 5, ""limit"": 2, ""wheres"": [
                {""column"": ""a"", ""operator"": ""<>"", ""value"": 1},
                {""column"": ""b"", ""operator"": ""not in"", ""value"": [2, 3], ""bool"": ""or""},
                {""column"": ""c"", ""operator"": ""is not null""},
                {""column"": ""d"", ""operator"": ""not ends with"", ""value"": ""z""},
                {""column"": ""f"", ""operator"": ""!="", ""value"": 5}, {""column"": ""g"", ""operator"": ""like"", ""value"": ""x%""},
                {""column"": ""h"", ""operator"": ""not between"", ""value"": [1, 2]},
                {""column"": ""e"", ""operator"": ""="", ""value"": 4, ""condition"": false}],
                ""orders"": [{""column"": ""a"", ""direction"": ""sideways""}, {""column"": ""b"", ""condition"": true}]}");
            Assert.Equal("SELECT * FROM `people` WHERE `a` <> ? OR `b` NOT IN (?, ?) AND `c` IS NOT NULL AND `d` NOT LIKE CONCAT('%', ?) ESCAPE '!'"
                + " AND `f` != ? AND `g` LIKE ? AND `h` NOT BETWEEN ? AND ? ORDER BY `a`, `b` LIMIT 2 OFFSET 5", builder.Query);
            Assert.Equal(JArray.Parse(@"[1, 2, 3, ""z"", 5, ""x%"", 1, 2]"), builder.Params, JToken.EqualityComparer);
            Assert.Contains("`x` = ? ORDER BY", builder.Where("x", "=", 9).Query);
            Assert.EndsWith(" LIMIT 18446744073709551615 OFFSET 5", Build(@"{""table"": ""t"", ""offset"": 5}").Query);
            Assert.Equal("SELECT * FROM `t` INNER JOIN `u` ON `u`.`id` = `t`.`uid`", new SqlBuilder(new MySql("odbc")).From("t").Join("u", "u.id", "=", "t.uid").Query);
            Assert.Throws<System.Exception>(() => Build(@"{""table"": ""t"", ""wheres"": [{""column"": ""a"", ""operator"": ""="", ""value"": 1, ""bool"": ""XOR""}]}").Query);
        }
    }
}

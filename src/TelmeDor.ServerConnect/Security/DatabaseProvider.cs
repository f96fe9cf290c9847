/*
 * Checks credentials and permissions against database tables that the provider options name. The
 * constructor requires connection, users.table, users.identity, users.username and users.password,
 * and throws if any is missing. It keeps the users mapping and the optional permissions mapping.
 * Validate queries for matching rows and returns the identity column of the first exact match.
 * Permissions requires every named rule to match at least one row.
 */
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect.Database;

namespace TelmeDor.ServerConnect.Security
{
    public class DatabaseProvider : ISecurityProvider
    {
        private Connector connector;
        private JObject users;
        private JObject permissions;

        public DatabaseProvider(JObject options)
        {
            if (options["connection"] == null)
                throw new System.Exception("connection option is missing for database security provider");
            if (options["users"] == null)
                throw new System.Exception("users option is missing for database security provider");
            if (options["users"]["table"] == null)
                throw new System.Exception("users.table options is missing for database security provider");
            if (options["users"]["identity"] == null)
                throw new System.Exception("users.identity options is missing for database security provider");
            if (options["users"]["username"] == null)
                throw new System.Exception("users.username options is missing for database security provider");
            if (options["users"]["password"] == null)
                throw new System.Exception("users.password options is missing for database security provider");

            connector = Connector.Get((string)options["connection"]);

            users = (JObject)options["users"];
            permissions = (JObject)options["permissions"];
        }

        public JToken Validate(string username, string password)
        {
            SqlBuilder sql = new SqlBuilder(connector.Helper);
            sql.Select(users["identity"], users["username"], users["password"]);
            sql.From(users["table"]);
            sql.Where(users["username"], "=", username);
            sql.Where(users["password"], "=", password);
            // Rows from the query are compared again with ordinal string equality, so a row counts
            // only when its username and password columns equal the inputs exactly. The first such
            // row wins.
            foreach (JToken user in (JArray)connector.Execute(sql))
                if ((string)user[(string)users["username"]] == username && (string)user[(string)users["password"]] == password)
                    return user[(string)users["identity"]];
            return null;
        }

        public bool Permissions(JToken identity, JArray rules)
        {
            foreach (JToken rule in rules)
            {
                JToken perm = permissions[(string)rule];
                // A rule with no definition, or a definition that is not an object, denies access
                // outright.
                if (perm == null || perm.Type != JTokenType.Object)
                    return false;
                SqlBuilder sql = new SqlBuilder(connector.Helper);
                sql.Count();
                // A rule may name its own table and identity column. If it names neither, the
                // users table and identity column are used, and any listed conditions become extra
                // Where clauses.
                sql.From(perm["table"] ?? users["table"]);
                sql.Where(perm["identity"] ?? users["identity"], "=", identity);
                foreach (JObject condition in perm["conditions"] ?? new JArray())
                    sql.Where(condition);
                // Zero matching rows for any rule fails the whole check. An empty rules array
                // returns true.
                if ((int)connector.Execute(sql) == 0)
                    return false;
            }
            return true;
        }
    }
}

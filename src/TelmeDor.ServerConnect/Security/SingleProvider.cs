/*
 * Validates against one username and password pair from the options. On an exact match it returns
 * the username as the identity. Every permission check passes.
 */
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Security
{
    public class SingleProvider : ISecurityProvider
    {
        private string username;
        private string password;

        public SingleProvider(JObject options)
        {
            this.username = (string)options["username"];
            this.password = (string)options["password"];
        }

        public JToken Validate(string username, string password)
        {
            if (username == this.username && password == this.password)
                return new JValue(username);
            return null;
        }

        public bool Permissions(JToken identity, JArray permissions)
        {
            // Any rule list, including an empty one, is accepted.
            return true;
        }
    }
}

/*
 * Validates against the "users" map in the options, where each key is a username and each value
 * its password, and returns the username as the identity. Permissions requires the identity to
 * appear in the array that "perms" lists under each requested rule. Without "perms", every check
 * passes.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Security
{
    public class StaticProvider : ISecurityProvider
    {
        private JToken users;
        private JToken perms;

        public StaticProvider(JObject options)
        {
            users = options["users"];
            perms = options["perms"];
        }

        public JToken Validate(string username, string password)
        {
            if ((string)users[username] == password)
                return new JValue(username);
            return null;
        }

        public bool Permissions(JToken identity, JArray permissions)
        {
            if(perms != null)
                for (int i = 0; i < permissions.Count; i++)
                    if (!((JArray)perms[(string)permissions[i]]).Any(user => JToken.DeepEquals(user, identity)))
                        return false;
            return true;
        }
    }
}

/*
 * Contract for back ends: Validate returns an identity or null, and Permissions checks rules.
 */
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Security
{
    public interface ISecurityProvider
    {
        JToken Validate(string username, string password);
        bool Permissions(JToken identity, JArray permissions);
    }
}

/*
 * Exposes server actions that each work on a named security provider. Provider builds one from its
 * options and stores it for the request. The other actions fetch a provider by the name in the
 * "provider" option, and then identify, validate, log in, log out or restrict the current user. A
 * provider is found only if Provider ran earlier in the request or if a matching provider
 * definition can be loaded. Validate, Login and Restrict can end the response with an error status
 * instead of returning normally.
 */
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect.Security;

namespace TelmeDor.ServerConnect.Module
{
    public static class AuthModule
    {
        [Option("provider", required = true)]
        public static JToken Provider(JObject options, string name)
        {
            var provider = SecurityProvider.Create(name, options);
            return new JObject { { "identity", provider.Identity } };
        }

        [Option("provider", required = true)]
        public static JToken Identify(JObject options)
        {
            var provider = SecurityProvider.Get((string)options["provider"]);
            return provider.Identity;
        }

        [Option("provider", required = true)]
        public static JToken Validate(JObject options)
        {
            var provider = SecurityProvider.Get((string)options["provider"]);
            // A form action of "login" or "logout" changes the login state before the check. Any
            // other or missing action only checks the identity the provider restored from the
            // session, the Basic header or the cookie.
            if (App.Request.Form["action"] == "login")
                provider.Login(App.Request.Form["username"], App.Request.Form["password"], !string.IsNullOrEmpty(App.Request.Form["remember"]));
            else if (App.Request.Form["action"] == "logout")
                provider.Logout();
            if (!provider.IsLoggedIn)
            {
                App.Response.StatusCode = 401;
                App.Response.End();
            }
            // Puts the identity into App.Current.Data under "identity", so later steps of the same
            // request can read it.
            App.Current.Data["identity"] = provider.Identity;
            return provider.Identity;
        }

        [Option("provider", required = true)]
        [Option("username", defaultValue="{{$_POST.username}}", required = true)]
        [Option("password", defaultValue="{{$_POST.password}}", required = true)]
        [Option("remember", defaultValue="{{$_POST.remember}}", required = false)]
        public static JToken Login(JObject options)
        {
            options = Parser.Parse(options);

            var provider = SecurityProvider.Get((string)options["provider"]);
            var identity = provider.Login((string)options["username"], (string)options["password"], Extensions.ToBool(options["remember"]));
            if (!provider.IsLoggedIn)
            {
                App.Response.StatusCode = 401;
                App.Response.End();
            }
            return identity;
        }

        [Option("provider", required = true)]
        public static JToken Logout(JObject options)
        {
            options = Parser.Parse(options);

            var provider = SecurityProvider.Get((string)options["provider"]);
            provider.Logout();
            // Returns true when the logout left no identity behind.
            return new JValue(!provider.IsLoggedIn);
        }

        [Option("provider", required = true)]
        public static JToken Restrict(JObject options)
        {
            options = Parser.Parse(options);

            var provider = SecurityProvider.Get((string)options["provider"]);
            provider.Restrict(options);
            // Restrict acts only through the response, by redirect or error status, so this
            // returns null.
            return null;
        }
    }
}

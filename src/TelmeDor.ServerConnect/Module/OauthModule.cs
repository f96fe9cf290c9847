/*
 * Provides three option-driven OAuth 2 actions. Provider fills in the authorization and token
 * endpoints for a recognized service key, creates a named provider for the current request and
 * returns its tokens. Authorize and RefreshToken look that provider up by name, then run the
 * redirect and code-exchange flow or a refresh grant. Provider writes its defaults back into the
 * options object it receives, and the provider keeps that object for later requests.
 */
using TelmeDor.ServerConnect.Oauth;
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Module
{
    public static class OauthModule
    {
        /// <summary>
        /// Creating the provider may already call the token endpoint, either for an expired session
        /// token that has a refresh token or when client_credentials is set and no token exists.
        /// The returned tokens therefore reflect any such grant, and either token can be absent
        /// before the user has authorized.
        /// </summary>
        [Option("client_id", required = true, parse = true)]
        [Option("client_secret", required = true, parse = true)]
        [Option("service", parse = true)]
        [Option("token_endpoint", parse = true)]
        [Option("auth_endpoint", parse = true)]
        [Option("scope_separator", parse = true, defaultValue = " ")]
        [Option("client_credentials", parse = true, defaultValue = false)]
        [Option("refresh_token", parse = true)]
        [Option("access_token", parse = true)]
        [Option("params", parse = true)]
        public static JToken Provider(JObject options, string name)
        {
            var service = (string)options["service"];
            // Made an object so the cases below can add keys to it and the provider can merge it
            // into authorization and token requests.
            if (options["params"] == null) options["params"] = new JObject();


            // A recognized service overwrites any auth_endpoint and token_endpoint passed in. An
            // unrecognized or missing service leaves them as supplied, so custom providers rely on
            // the passed endpoints.
            switch (service)
            {
                case "google":
                    options["auth_endpoint"] = "https://accounts.google.com/o/oauth2/v2/auth";
                    options["token_endpoint"] = "https://www.googleapis.com/oauth2/v4/token";
                    // Extra parameter that is merged into both the redirect query and every token
                    // request for this connection.
                    options["params"]["access_type"] = "offline";
                    break;
                case "facebook":
                    options["auth_endpoint"] = "https://www.facebook.com/v3.2/dialog/oauth";
                    options["token_endpoint"] = "https://graph.facebook.com/v3.2/oauth/access_token";
                    break;
                case "linkedin":
                    options["auth_endpoint"] = "https://www.linkedin.com/oauth/v2/authorization";
                    options["token_endpoint"] = "https://www.linkedin.com/oauth/v2/accessToken";
                    break;
                case "github":
                    options["auth_endpoint"] = "https://github.com/login/oauth/authorize";
                    options["token_endpoint"] = "https://github.com/login/oauth/access_token";
                    break;
                case "instagram":
                    options["auth_endpoint"] = "https://api.instagram.com/oauth/authorize/";
                    options["token_endpoint"] = "https://api.instagram.com/oauth/access_token";
                    break;
                case "amazon":
                    options["auth_endpoint"] = "https://www.amazon.com/ap/oa";
                    options["token_endpoint"] = "https://api.amazon.com/auth/o2/token";
                    break;
                case "dropbox":
                    options["auth_endpoint"] = "https://www.dropbox.com/oauth2/authorize";
                    options["token_endpoint"] = "https://api.dropbox.com/oauth2/token";
                    // This service joins scopes with commas instead of the default space, and
                    // three more cases below do the same; scopes ["a","b"] become "a,b" rather
                    // than "a b".
                    options["scope_separator"] = ",";
                    break;
                case "foursquare":
                    options["auth_endpoint"] = "https://foursquare.com/oauth2/authenticate";
                    options["token_endpoint"] = "https://foursquare.com/oauth2/access_token";
                    break;
                case "imgur":
                    options["auth_endpoint"] = "https://api.imgur.com/oauth2/authorize";
                    options["token_endpoint"] = "https://api.imgur.com/oauth2/token";
                    break;
                case "wordpress":
                    options["auth_endpoint"] = "https://public-api.wordpress.com/oauth2/authorize";
                    options["token_endpoint"] = "https://public-api.wordpress.com/oauth2/token";
                    break;
                case "spotify":
                    options["auth_endpoint"] = "https://accounts.spotify.com/authorize";
                    options["token_endpoint"] = "https://accounts.spotify.com/api/token";
                    break;
                case "slack":
                    options["auth_endpoint"] = "https://slack.com/oauth/authorize";
                    options["token_endpoint"] = "https://slack.com/api/oauth.access";
                    break;
                case "reddit":
                    options["auth_endpoint"] = "https://ssl.reddit.com/api/v1/authorize";
                    options["token_endpoint"] = "https://ssl.reddit.com/api/v1/access_token";
                    options["scope_separator"] = ",";
                    break;
                case "twitch":
                    options["auth_endpoint"] = "https://api.twitch.tv/kraken/oauth2/authorize";
                    options["token_endpoint"] = "https://api.twitch.tv/kraken/oauth2/token";
                    break;
                case "paypal":
                    options["auth_endpoint"] = "https://identity.x.com/xidentity/resources/authorize";
                    options["token_endpoint"] = "https://identity.x.com/xidentity/oauthtokenservice";
                    break;
                case "pinterest":
                    options["auth_endpoint"] = "https://api.pinterest.com/oauth/";
                    options["token_endpoint"] = "https://api.pinterest.com/v1/oauth/token";
                    options["scope_separator"] = ",";
                    break;
                case "stripe":
                    options["auth_endpoint"] = "https://connect.stripe.com/oauth/authorize";
                    options["token_endpoint"] = "https://connect.stripe.com/oauth/token";
                    options["scope_separator"] = ",";
                    break;
                case "coinbase":
                    options["auth_endpoint"] = "https://www.coinbase.com/oauth/authorize";
                    options["token_endpoint"] = "https://www.coinbase.com/oauth/token";
                    break;
            }

            // Registers the provider under this name for the current request, which is how
            // Authorize and RefreshToken find it later.
            var provider = Oauth2Provider.Create(name, options);

            var result = new JObject();
            result.Add("access_token", provider.AccessToken);
            result.Add("refresh_token", provider.RefreshToken);
            return result;

        }

        /// <summary>
        /// Runs both halves of the authorization-code flow on one page. Without a matching state it
        /// redirects the browser and returns null; on the callback it returns the token response.
        /// scopes and params are optional and pass through as null when absent.
        /// </summary>
        [Option("provider", required = true, parse = true)]
        [Option("scopes", parse = true)]
        [Option("params", parse = true)]
        public static JToken Authorize(JObject options)
        {
            var provider = Oauth2Provider.Get((string)options["provider"]);
            return provider.Authorize((JArray)options["scopes"], (JObject)options["params"]);
        }


        /// <summary>
        /// The new access token, and a new refresh token if one is returned, replace both the
        /// provider's copy and the session's copy.
        /// </summary>
        [Option("provider", required = true, parse = true)]
        [Option("refresh_token", required = true, parse = true)]
        public static JToken RefreshToken(JObject options)
        {
            var provider = Oauth2Provider.Get((string)options["provider"]);
            return provider.Refresh((string)options["refresh_token"]);
        }
    }
}

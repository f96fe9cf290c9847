/*
 * Wraps an ISecurityProvider back end with per-request login state. The identity lives in the
 * session under the provider name plus "Id". When the constructor runs, it can also restore the
 * identity from a Basic Authorization header or an encrypted remember-me cookie. Create builds an
 * instance and caches it in HttpContext.Current.Items under "__auth__" plus the name. Get returns
 * that cached instance, or builds one from a SecurityProviders action file. Login hands the
 * credential check to the back end, then updates the session and cookie through SetIdentity and
 * WriteCookie. Restrict redirects or ends the response when the user is not logged in or lacks
 * permissions.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;

namespace TelmeDor.ServerConnect.Security
{
    public class SecurityProvider
    {
        private string name;
        /// <summary>
        /// SHA-256 of the configured secret: the 32-byte key that encrypts and decrypts the
        /// remember-me cookie.
        /// </summary>
        private byte[] key;
        private JToken identity;
        private JObject options;

        private ISecurityProvider provider;

        public JToken Identity
        {
            get { return identity; }
        }

        public bool IsLoggedIn
        {
            get { return identity != null; }
        }

        private SecurityProvider(string name, JObject options)
        {
            // An empty name and one specific name both map to "dmxSecurity", which then keys the
            // session entry and the cookie.
            if (String.IsNullOrEmpty(name) || name == "dmxSiteSecurity")
            {
                name = "dmxSecurity";
            }

            // The back-end class is found by reflection from the "provider" option plus
            // "Provider", ignoring case, so "static" resolves to StaticProvider. A missing type
            // throws because throwOnError is true. The class must have a constructor that takes
            // the options JObject.
            Type type = System.Reflection.Assembly.GetExecutingAssembly().GetType("TelmeDor.ServerConnect.Security." + (string)options["provider"] + "Provider", true, true);
            provider = (ISecurityProvider)Activator.CreateInstance(type, new object[] { options });

            // The secret in the options overrides the application's SECRET_KEY. If neither is set,
            // construction fails.
            string keystring = (string)options["secret"] ?? (string)App.Config["SECRET_KEY"];
            if (keystring == null)
            {
                throw new Exception("There is no secret set in the application or in the options");
            }
            this.name = name;
            key = Crypto.Sha256(keystring);
            // Restores any identity that SetIdentity saved in an earlier request.
            identity = (JToken)App.Session[name + "Id"];
            this.options = options;

            if ((bool)(options["basicAuth"] ?? false) && App.Request.Headers["Authorization"] != null)
            {
                // Skips the six characters of the "Basic " prefix, decodes the base64 as
                // ISO-8859-1 and splits at the first colon. For example, "user:pa:ss" gives
                // username "user" and password "pa:ss".
                string authorization = App.Request.Headers["Authorization"].Substring(6);
                authorization = System.Text.Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(authorization));
                int separator = authorization.IndexOf(':');
                string username = authorization.Substring(0, separator);
                string password = authorization.Substring(separator + 1);
                // A header login is validated like a form login but never writes a cookie. A
                // failed one clears the session identity and expires the cookie.
                Login(username, password, false);
            }

            // The cookie is tried only when neither the session nor the header produced an
            // identity. Its stored username and password go through the back end again.
            if (!IsLoggedIn && App.Request.Cookies[name] != null)
            {
                JObject credentials = ReadCookie();
                if (credentials != null)
                {
                    Login((string)credentials["username"], (string)credentials["password"], true);
                }
            }
        }

        public static SecurityProvider Create(string name, JObject options)
        {
            SecurityProvider provider = new SecurityProvider(name, options);
            // Keeps one instance per request and name; a second Create with the same name replaces
            // it.
            HttpContext.Current.Items["__auth__" + name] = provider;
            return provider;
        }

        public static SecurityProvider Get(string name)
        {
            SecurityProvider provider = (SecurityProvider)HttpContext.Current.Items["__auth__" + name];
            if (provider == null)
            {
                string file = "SecurityProviders/" + name;
                if(App.Current.ExistsAction(file))
                {
                    JToken actionData = App.Current.LoadAction(file);
                    // The "options" object of the action file supplies the settings that Create
                    // would otherwise receive.
                    provider = Create(name, (JObject)actionData["options"]);
                }
                else
                {
                    throw new Exception("Connection " + name + " is not found in the current context");
                }
            }
            return provider;
        }

        private void SetIdentity(JToken identity)
        {
            this.identity = identity;
            if (IsLoggedIn)
            {
                App.Session[name + "Id"] = identity;
            }
            else
            {
                App.Session.Remove(name + "Id");
                // Logging out expires the cookie by reissuing it with a past expiry. Domain, path
                // and the secure flag mirror WriteCookie so the browser matches the stored cookie
                // and drops it.
                HttpCookie cookie = new HttpCookie(name);
                if (options["domain"] != null)
                {
                    cookie.Domain = (string)options["domain"];
                }
                if (options["path"] != null)
                {
                    cookie.Path = (string)options["path"];
                }
                cookie.Expires = DateTime.Now.AddDays(-1);
                cookie.Secure = options["secure"] != null && (bool)options["secure"];
                cookie.HttpOnly = true;
                App.Response.SetCookie(cookie);
            }
        }

        private JObject ReadCookie()
        {
            string str = App.Request.Cookies[name].Value;
            if (str != null)
            {
                try
                {
                    // A base64, decryption or JSON error is logged as a warning and treated as no
                    // cookie.
                    return JObject.Parse(Crypto.Decrypt(Convert.FromBase64String(str), key));
                }
                catch (Exception e)
                {
                    App.Warn("Error decrypting and parsing authentication cookie. " + e.Message);
                }
            }
            return null;
        }

        private void WriteCookie(string username, string password)
        {
            HttpCookie cookie = new HttpCookie(name);
            JObject credentials = new JObject { { "username", username }, { "password", password } };
            // The value is the base64 of the IV followed by the CBC ciphertext from
            // Crypto.Encrypt, which ReadCookie reverses.
            cookie.Value = Convert.ToBase64String(Crypto.Encrypt(credentials.ToString(Formatting.None), key));
            if (options["domain"] != null)
            {
                cookie.Domain = (string)options["domain"];
            }
            if (options["path"] != null)
            {
                cookie.Path = (string)options["path"];
            }
            // The expires option gives the lifetime in days; the default is 30.
            cookie.Expires = DateTime.Now.AddDays(options["expires"] != null ? (int)options["expires"] : 30);
            cookie.Secure = options["secure"] != null && (bool)options["secure"];
            cookie.HttpOnly = true;
            App.Response.SetCookie(cookie);
        }

        public JToken Login(string username, string password, bool remember)
        {
            // A null username or password becomes an empty string before it reaches the back end.
            JToken identity = provider.Validate(username ?? "", password ?? "");
            SetIdentity(identity);
            if (remember && IsLoggedIn)
            {
                WriteCookie(username, password);
            }
            return identity;
        }

        public void Logout()
        {
            SetIdentity(null);
        }

        public void Restrict(JObject options)
        {
            if (!IsLoggedIn)
            {
                if (options["loginUrl"] != null)
                {
                    App.Response.Redirect((string)options["loginUrl"]);
                }
                else
                {
                    string realm = (string)this.options["basicRealm"];
                    // A Basic challenge header is sent only when basicRealm is set and not empty.
                    if (realm != null && realm != "")
                    {
                        App.Response.AddHeader("WWW-Authenticate", "Basic realm=\"" + realm + "\"");
                    }
                    App.Response.StatusCode = 401;
                    App.Response.End();
                }
            }
            if (options["permissions"] != null)
            {
                // A single permission name is wrapped in a one-element array, so "admin" becomes
                // ["admin"].
                if (options["permissions"].Type != JTokenType.Array)
                {
                    options["permissions"] = new JArray(options["permissions"]);
                }
                if (!provider.Permissions(identity, (JArray)options["permissions"]))
                {
                    if (options["forbiddenUrl"] != null)
                    {
                        App.Response.Redirect((string)options["forbiddenUrl"]);
                    }
                    else
                    {
                        App.Response.StatusCode = 403;
                        App.Response.End();
                    }
                }
            }
        }
    }
}

/*
 * Keeps one OAuth 2 client connection per name for the current request. Its tokens live in fields
 * and in the session, under keys built from the connection name plus _access_token,
 * _refresh_token, _expires and _state. Create registers a provider in the request's item store,
 * and Get retrieves it, executing an oauth/<name> action once if it is not yet registered.
 * Authorize drives the browser redirect and the code callback, while Refresh and the constructor
 * call Grant. Grant is the only method that posts to the token endpoint and writes tokens back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Web.SessionState;
using Newtonsoft.Json;
using System.Net;
using System.Web;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace TelmeDor.ServerConnect.Oauth
{
    public class Oauth2Provider
    {

        private string name;
        /// <summary>
        /// Options as filled in by the module; Authorize and Grant read params, endpoints and
        /// scope_separator from here.
        /// </summary>
        private JObject options;
        private string client_id;
        private string client_secret;

        /// <summary>
        /// At construction the options win over the session; after that, Grant overwrites these
        /// after each successful token response.
        /// </summary>
        private string access_token;
        private string refresh_token;
        public string AccessToken { get { return this.access_token; } }
        public string RefreshToken { get { return this.refresh_token; } }

        public static Oauth2Provider Create(string name, JObject options)
        {
            var provider = new Oauth2Provider(name, options);
            // Request-scoped registry: a second Create with the same name replaces the first, and
            // only the session entries outlive the request.
            HttpContext.Current.Items["__oauth__" + name] = provider;
            return provider;
        }
        
        public static Oauth2Provider Get(string name)
        {
            var provider = (Oauth2Provider)HttpContext.Current.Items["__oauth__" + name];
            if (provider == null)
            {
                // check existence
                var path = "oauth/" + name;
                // Runs the action expected to call Create for this name, then looks the provider
                // up again.
                if(App.Current.ExistsAction(path) ) {
                    App.Execute(App.Current.LoadAction(path));
                    provider = (Oauth2Provider)HttpContext.Current.Items["__oauth__" + name];

                } else {
                    throw new Exception("Connection " + name + " is not found in the current context");
                }
            }
            return provider;
        }

        private Oauth2Provider(string name, JObject options)
        {
            if (String.IsNullOrEmpty(name))
            {
                name = "dmxOauth";
            }
            this.name = name;
            this.options = options;

            this.client_id = (string)options["client_id"];
            this.client_secret = (string)options["client_secret"];
            // Explicit options take precedence; otherwise tokens from an earlier grant in this
            // session are reused.
            this.access_token = (string)options["access_token"] ?? (string)App.Session[name + "_access_token"];
            this.refresh_token = (string)options["refresh_token"] ?? (string)App.Session[name + "_refresh_token"];


            if (this.access_token != null)
            {
                var expires = (string)App.Session[name + "_expires"];
                if (expires != null)
                {
                    // A stored expiry more than ten seconds in the past discards the access token
                    // and its session entries. If a refresh token is known, a refresh grant runs
                    // at once and sets a new token.
                    if (DateTime.Parse(expires) < DateTime.Now.AddSeconds(-10))
                    {
                        this.access_token = null;
                        // remove stored session tokens
                        App.Session.Remove(name + "_access_token");
                        App.Session.Remove(name + "_expires");
                        if (this.refresh_token != null)
                        {
                            this.Refresh(this.refresh_token);
                        }
                    }
                }
            }

            // Client-credential connections fetch a token without user interaction whenever none
            // is left after the expiry check.
            if ((bool)options["client_credentials"] && this.access_token == null)
            {
                this.Grant("client_credentials");
            }
        }

        public JToken Authorize(JArray scopes, JObject parms)
        {
            var state = App.Request.QueryString.Get("state");
            var storedState = (string)App.Session[name + "_state"];
            // Only a request carrying the state stored by the earlier redirect counts as the
            // callback, and the stored state is removed so it cannot match twice. A matching
            // callback with neither error nor code falls through and starts a new redirect.
            if (state != null && storedState != null && state == storedState)
            {
                App.Session.Remove(name + "_state");
                if (App.Request.QueryString["error"] != null)
                {
                    throw new Exception(App.Request.QueryString["error_message"] ?? App.Request.QueryString["error"]);
                }

                if (App.Request.QueryString["code"] != null)
                {
                    var payload = new JObject {
						{"redirect_uri", this.GetRedirectUrl() },
						{"code", App.Request.QueryString["code"] }
					};
                    // The redirect_uri is rebuilt from the current request, so it matches the one
                    // sent with the authorization request when the callback lands on the same
                    // page.
                    return this.Grant("authorization_code", payload);
                }

            }


            // set state
            state = this.GenerateState();

            // build url
            parms = parms ?? new JObject();
            // Keys are merged in order: caller params, then configured params, then the fixed
            // fields below. A later key with the same name replaces an earlier one.
            parms.Merge(this.options["params"]);
            parms.Merge(new JObject {
                {"response_type", "code" },
                {"client_id", client_id },
                { "scope", String.Join((string)this.options["scope_separator"], (scopes ?? new JArray()).ToObject<String[]>()) },
                { "redirect_uri", this.GetRedirectUrl() },
                { "state", state }
            });

            // store state
            App.Session[name + "_state"] = state;

            // Direct to grant
            App.Response.Redirect(GetAuthUrl(parms));
            // Null tells the caller that the response is now a redirect rather than a result.
            return null;

        }

        public JToken Refresh(string refresh_token)
        {
            var payload = new JObject() { { "refresh_token", refresh_token } };
            return this.Grant("refresh_token", payload);
        }

        private JToken Grant(string type)
        {
            return this.Grant(type, new JObject());
        }
        private JToken Grant(string type, JObject parms)
        {
            // Same merge order as in Authorize, so grant_type, client_id and client_secret always
            // come from here.
            parms.Merge(this.options["params"]);
            parms.Merge(new JObject {
                {"grant_type", type },
                {"client_id", this.client_id },
                {"client_secret", this.client_secret }
            });

            string url = (string)this.options["token_endpoint"];

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.UserAgent = "ServerConnect/1.0";
            httpWebRequest.Method = "POST";
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";

            string postData = "";
            // For a refresh grant with token "a b" the body starts
            // "refresh_token=a+b&grant_type=refresh_token", since UrlEncode turns spaces into plus
            // signs.
            foreach (var parm in parms)
            {
                postData += (postData == "" ? "" : "&");
                postData += HttpUtility.UrlEncode(parm.Key);
                postData += "=";
                postData += HttpUtility.UrlEncode((string)parm.Value);
            }

            byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
            httpWebRequest.ContentLength = data.Length;

            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }

            JToken result = null;
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                int statusCode = (int)httpWebResponse.StatusCode;
                if (statusCode >= 400)
                {
                    throw new Exception("Got status " + statusCode + " from " + url);
                }
                using (Stream resStream = httpWebResponse.GetResponseStream())
                using (StreamReader streamReader = new StreamReader(resStream))
                {
                    result = JToken.ReadFrom(new JsonTextReader(streamReader));
                }
            }

            // Failure reported in the JSON body is checked in addition to the HTTP status.
            if (result["error"] != null)
            {
                throw new Exception((string)result["error_message"] ?? (string)result["error"]);
            }

            if (result["access_token"] == null)
            {
                throw new Exception("Http response has no access_token");
            }

            App.Session[name + "_access_token"] = (string)result["access_token"];
            this.access_token = (string)result["access_token"];

            if (result["expires_in"] != null)
            {
                // Stored as local time in sortable format for the constructor's expiry check;
                // expires_in 3600 marks the token as ending one hour from now.
                App.Session[name + "_expires"] = DateTime.Now.AddSeconds((double)result["expires_in"]).ToString("s");
            }

            // A response without refresh_token keeps the previous one usable.
            if (result["refresh_token"] != null)
            {
                App.Session[name + "_refresh_token"] = (string)result["refresh_token"];
                this.refresh_token = (string)result["refresh_token"];
            }
            
            return result;
        }
        private string GetAuthUrl(JObject parms)
        {
            var url = (string)this.options["auth_endpoint"];
            foreach (var parm in parms)
            {
                url += url.Contains("?") ? "&" : "?";
                url += HttpUtility.UrlEncode(parm.Key);
                url += "=";
                url += HttpUtility.UrlEncode((string)parm.Value);
            }
            return url;
        }

        private string GetRedirectUrl()
        {
            var url = App.Request.Url;
            // Drops the query string and keeps the port only when it is non-default: under https,
            // 443 is omitted and 8443 is written as :8443.
            return url.Scheme + "://" + url.Host + (url.IsDefaultPort ? "" : ":" + url.Port) + url.AbsolutePath;
        }

        private string GenerateState()
        {
            RNGCryptoServiceProvider rngCsp =
                new RNGCryptoServiceProvider();

            // 32 random bytes give a 44-character Base64 state value.
            byte[] randomNumber = new Byte[32];
            rngCsp.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }

    }
}

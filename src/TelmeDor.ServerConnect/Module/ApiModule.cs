/*
 * Sends one HTTP request described by a JSON options object and returns the reply as a JSON object
 * holding status, headers and data. The options pass through Parser.Parse first; query parameters
 * are then appended to the URL, headers and credentials are set, and for non-GET methods a body is
 * encoded and written. Both a normal reply and an error status reply are read the same way, as
 * parsed JSON when the content type mentions json and as a plain string otherwise. When passErrors
 * is true, any status of 400 or above is also written straight to App.Response, which is then
 * ended.
 */
namespace TelmeDor.ServerConnect.Module {
    using Newtonsoft.Json.Linq;

    using Oauth;

    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Net;
    using System.Web;

    public static class ApiModule {

        [Option("url", required = true, parse = true)]
        [Option("method", parse = true, defaultValue = "GET")]
        [Option("timeout", parse = true)]
        [Option("data", parse = true)]
        [Option("dataType", parse = true, defaultValue = "auto")]
        [Option("params", parse = true)]
        [Option("headers", parse = true)]
        [Option("username", parse = true, defaultValue = "")]
        [Option("password", parse = true, defaultValue = "")]
        [Option("oauth", parse = true)]
        [Option("passErrors", parse = true, defaultValue = true)]
        public static JToken Send(JObject options) {

            options = Parser.Parse(options);

            string url = (string)options["url"];
            string method = (string)options["method"];
            string dataType = (string)options["dataType"];
            string user = (string)options["username"];
            string pass = (string)options["password"];

            if (options["params"] != null && options["params"].Type == JTokenType.Object) {
                foreach(KeyValuePair<string, JToken> param in (JObject)options["params"]) {
                    url += (url.Contains("?") ? "&" : "?") + HttpUtility.UrlEncode(param.Key) + "=" + HttpUtility.UrlEncode(param.Value.ToString());
                }
            }
            // UrlEncode writes spaces as "+", so this turns the example into "a=1%202". A literal
            // "+" in a value was already encoded as "%2B" and is left alone, but any "+" in the
            // URL as given is changed too.
            url = url.Replace("+", "%20");

            // ServicePointManager is static, so this protocol choice applies to the whole process
            // and not only to this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.UserAgent = "ServerConnect/1.0";
            request.Method = method;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Accept = "application/json";

            if (options["timeout"] != null) {
                // The timeout option is in seconds and the request wants milliseconds, so 30
                // becomes 30000.
                request.Timeout = (int)options["timeout"] * 1000;
            }

            if (options["headers"] != null && options["headers"].Type == JTokenType.Object) {
                foreach(KeyValuePair<string, JToken> header in (JObject)options["headers"]) {
                    request.Headers.Add(header.Key, header.Value.ToString());
                }
            }

            // Headers go before the body: the request stream, once opened, takes no more.
            if (!string.IsNullOrEmpty(user)) {
                // Basic credentials are "user:pass" encoded as ISO-8859-1 bytes and then Base64. A
                // blank username skips this step whatever the password is.
                string hash = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(user + ":" + pass));
                request.Headers.Add("Authorization", "Basic " + hash);
            }

            if (options["oauth"] != null) {
                Oauth2Provider provider = Oauth2Provider.Get((string)options["oauth"]);
                // The Bearer header is added only when the named provider exists and holds a
                // token. Otherwise the request is sent without it.
                if (provider != null && provider.AccessToken != null) {
                    request.Headers.Add("Authorization", "Bearer " + provider.AccessToken);
                }
            }

            // GET requests never carry a body, and other methods send none when no data is given.
            if (!method.Equals("GET") && options["data"] != null) {

                string postData = "";

                // POST with dataType "auto" is sent as a form. Any other method left on "auto"
                // gets no Content-Type, and its body is the data's JSON text.
                if (dataType.Equals("auto") && method.Equals("POST")) {
                    dataType = "x-www-form-urlencoded";
                }

                if (!dataType.Equals("auto")) {
                    request.ContentType = "application/" + dataType;
                }

                if (dataType.Equals("x-www-form-urlencoded")) {
                    // Form encoding takes only an object. Any other data shape leaves the body
                    // empty, with a Content-Length of 0.
                    if (options["data"].Type == JTokenType.Object) {
                        foreach(KeyValuePair<string, JToken> pair in (JObject)options["data"]) {
                            postData += (postData == "" ? "" : "&") + HttpUtility.UrlEncode(pair.Key) + "=" + HttpUtility.UrlEncode(pair.Value.ToString());
                        }
                    }
                } else {
                    postData = options["data"].ToString();
                }

                byte[] postDataBytes = Encoding.UTF8.GetBytes(postData);
                // Content-Length counts UTF-8 bytes rather than characters, so "é" counts as 2.
                request.ContentLength = postDataBytes.Length;
                Stream s = request.GetRequestStream();
                s.Write(postDataBytes, 0, postDataBytes.Length);
                s.Close();
            }

            JObject headers = new JObject();
            int code;
            JToken responseData = null;

            try {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    code = (int)response.StatusCode;
                    for (int i = 0; i < response.Headers.Count; i++) {
                        headers.Add(response.Headers.Keys[i], response.Headers[i]);
                    }
                    using (Stream s = response.GetResponseStream()) {
                        using (StreamReader sr = new StreamReader(s)) {
                            if (response.ContentType.Contains("json")) {
                                responseData = JToken.ReadFrom(new Newtonsoft.Json.JsonTextReader(sr));
                            } else {
                                responseData = new JValue(sr.ReadToEnd());
                            }
                        }
                    }
                }

            } catch (WebException ex) {
                // ProtocolError means the server answered with an error status. Its response is
                // read the same way as a success, so 4xx and 5xx bodies still reach the caller.
                if (ex.Status == WebExceptionStatus.ProtocolError) {
                    using (HttpWebResponse response = (HttpWebResponse)ex.Response) {
                        code = (int)response.StatusCode;
                        for (int i = 0; i < response.Headers.Count; i++) {
                            headers.Add(response.Headers.Keys[i], response.Headers[i]);
                        }
                        using (Stream s = response.GetResponseStream()) {
                            using (StreamReader sr = new StreamReader(s)) {
                                if (response.ContentType.Contains("json")) {
                                    responseData = JToken.ReadFrom(new Newtonsoft.Json.JsonTextReader(sr));
                                } else {
                                    responseData = new JValue(sr.ReadToEnd());
                                }
                            }
                        }
                    }
                } else {
                    // With no response at all, such as a failed connection, the status is set to
                    // 500 and the exception itself becomes the data.
                    code = 500;
                    responseData = JToken.FromObject(ex);
                }
            }

            // passErrors defaults to true, so error statuses are sent straight to the current
            // response unless the caller turns this off.
            if ((bool)options["passErrors"] && code >= 400) {
                App.Response.StatusCode = code;
                if (responseData != null) {
                    App.Response.Write(responseData.ToString());
                }
                App.Response.End();
            }

            // The result has the form {status, headers, data}, where data may be null, a parsed
            // JSON token or a string.
            JObject result = new JObject();
            result.Add("status", code);
            result.Add("headers", headers);
            result.Add("data", responseData);

            return result;
        }

    }

}

/*
 * Checks a reCAPTCHA answer before later steps run. It posts the secret, the posted
 * g-recaptcha-response field and the client address to a verify endpoint. When the reply's
 * "success" is false, or the call throws a WebException, it writes a 400 JSON reply carrying the
 * message under form/g-recaptcha-response and ends the response. Otherwise it returns true.
 */
using System;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Collections.Specialized;
using TelmeDor.ServerConnect;

namespace TelmeDor.ServerConnect.Module
{
    public static class RecaptchaModule
    {
        [Option("secret", required = true)]
        [Option("msg")]
        public static JToken Validate(JObject options)
        {
            NameValueCollection data = new NameValueCollection();
            data.Add("secret", (String)options["secret"]);
            data.Add("response", App.Request.Form["g-recaptcha-response"]);
            data.Add("remoteip", App.Request.ServerVariables["REMOTE_ADDR"]);

            try
            {
                using (WebClient client = new WebClient())
                {
                    // RECAPTCHA_VERIFY_URL in config.json points the check at another verifier.
                    var url = (string)App.Config["RECAPTCHA_VERIFY_URL"] ?? "https://www.google.com/recaptcha/api/siteverify";
                    // The fields go as a form-encoded POST, and the reply is read as UTF-8 JSON.
                    var result = client.UploadValues(url, "POST", data);

                    if (!(bool)JObject.Parse(Encoding.UTF8.GetString(result)).SelectToken("success"))
                    {
                        JObject reply = new JObject();
                        reply["form"] = new JObject();
                        reply["form"]["g-recaptcha-response"] = options["msg"] != null ? (String)options["msg"] : "Recaptcha check failed.";
                        App.Response.StatusCode = 400;
                        App.Response.Write(reply);
                        App.Response.End();
                    }
                }
            }
            catch (WebException)
            {
                // A network failure gets the same 400 reply as a rejected answer.
                JObject reply = new JObject();
                reply["form"] = new JObject();
                reply["form"]["g-recaptcha-response"] = options["msg"] != null ? (String)options["msg"] : "Recaptcha check failed.";
                App.Response.StatusCode = 400;
                App.Response.Write(reply);
                App.Response.End();
            }
            return new JValue(true);
        }
    }
}

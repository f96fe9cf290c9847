using System.Collections.Specialized;
using System.Net;
using System.Text;

using TelmeDor.ServerConnect;
using TelmeDor.ServerConnect.MVC;

namespace TelmeDor.ServerConnect.Module
{
    public static class RecaptchaModule
    {
        [Option("secret",required=true)]
        [Option("msg")]
        public static Newtonsoft.Json.Linq.JToken Validate(Newtonsoft.Json.Linq.JObject options)
        {
            NameValueCollection param = new NameValueCollection();
            param.Add("secret", (string) options["secret"]);
            param.Add("response", App.Request.Form["g-recaptcha-response"]);
            param.Add("remoteip", App.Request.ServerVariables["REMOTE_ADDR"]);
            try
            {
                using (WebClient client = new WebClient())
                {
                    byte[] result = client.UploadValues("https://www.google.com/recaptcha/api/siteverify", "POST", param);

                    Newtonsoft.Json.Linq.JObject response = Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(result));
                    if (!(bool)response.SelectToken("success"))
                    {
                        Newtonsoft.Json.Linq.JObject invalidElements = new Newtonsoft.Json.Linq.JObject();
                        invalidElements["form"] = new Newtonsoft.Json.Linq.JObject();
                        invalidElements["form"]["g-recaptcha-response"] = (options["msg"] != null) ? (string) options["msg"] : "Recaptcha check failed.";
                        App.Response.StatusCode = 400;
                        App.Response.Write(invalidElements);
                        App.Response.End();
                    }
                }
            }
            catch (WebException)
            {
                Newtonsoft.Json.Linq.JObject invalidElements = new Newtonsoft.Json.Linq.JObject();
                invalidElements["form"] = new Newtonsoft.Json.Linq.JObject();
                invalidElements["form"]["g-recaptcha-response"] = (options["msg"] != null) ? (string)options["msg"] : "Recaptcha check failed.";
                App.Response.StatusCode = 400;
                App.Response.Write(invalidElements);
                App.Response.End();
            }

            return new Newtonsoft.Json.Linq.JValue(true);
        
        }
    }
}

using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json.Linq;
using JWT;
using JWT.Algorithms;
using TelmeDor.ServerConnect.JWT;

namespace TelmeDor.ServerConnect.Module
{
    public static class JwtModule
    {
        public static JToken Sign(JObject options, string name)
        {
            // Claims : https://jwt.io/introduction/

            IJwtAlgorithm algorithm = new HMACSHA256Algorithm();
            IJsonSerializer serializer = new TelmeDor.ServerConnect.JWT.JsonNetSerializer();
            IBase64UrlEncoder base64EncoderDecoder = new JwtBase64UrlEncoder();
            IJwtEncoder encoder = new JwtEncoder(algorithm, serializer, base64EncoderDecoder);

            var payload = new Dictionary<string, object>
            {
                { "name", name },
                { "exp", 1234567890 }
            };

            var token = encoder.Encode( payload, (string)options["key"] );

            var dict = HttpContext.Current.Items;
            dict["__jwt__" + name] = token;

            return new JValue( token );
        }

        public static JToken Decode( JObject options )
        {
            return null;
        }

        public static JToken Verify( JObject options )
        {
            return null;
        }

        private static string GetToken( string name )
        {
            var dict = HttpContext.Current.Items;

            return (string)dict["__jwt__" + name];
        }
    }
}

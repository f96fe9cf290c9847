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

            options = Parser.Parse(options);

            IJwtAlgorithm algorithm = new HMACSHA256Algorithm();
            IJsonSerializer serializer = new TelmeDor.ServerConnect.JWT.JsonNetSerializer();
            IBase64UrlEncoder base64EncoderDecoder = new JwtBase64UrlEncoder();
            IJwtEncoder encoder = new JwtEncoder(algorithm, serializer, base64EncoderDecoder);

            var payload = new Dictionary<string, object>
            {
                { "name", name },
                { "exp", System.DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }
            };

            var token = encoder.Encode( payload, (string)options["key"] );

            HttpContext.Current.Items["__jwt__" + name] = token;

            return new JValue( token );
        }

        /// <summary>
        /// The payload of the token option (a token, or the name of a token signed earlier in this
        /// request), without checking its signature.
        /// </summary>
        public static JToken Decode( JObject options )
        {
            options = Parser.Parse(options);

            return JToken.Parse(CreateDecoder().Decode(GetToken((string)options["token"]) ?? (string)options["token"]));
        }

        /// <summary>
        /// The payload of the token option once its signature matches the key option and it has not
        /// expired; else the step fails.
        /// </summary>
        public static JToken Verify( JObject options )
        {
            options = Parser.Parse(options);

            return JToken.Parse(CreateDecoder().Decode(GetToken((string)options["token"]) ?? (string)options["token"], (string)options["key"], true));
        }

        private static IJwtDecoder CreateDecoder()
        {
            IJsonSerializer serializer = new TelmeDor.ServerConnect.JWT.JsonNetSerializer();
            IJwtValidator validator = new JwtValidator(serializer, new UtcDateTimeProvider());

            return new JwtDecoder(serializer, validator, new JwtBase64UrlEncoder(), new HMACSHA256Algorithm());
        }

        private static string GetToken( string name )
        {
            return (string)HttpContext.Current.Items["__jwt__" + name];
        }
    }
}

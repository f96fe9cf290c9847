/*
 * Exposes validation to JSON-option callers: Validate runs the item list under "data" through
 * Validator, and Error builds one error object for ErrorResponse.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using TelmeDor.ServerConnect.Validation;

namespace TelmeDor.ServerConnect.Module {
	public static class ValidatorModule {

		public static JToken Validate(JObject options) {
			return new JValue(Validator.Validate(Parser.Parse(options["data"])));
		}

		[Option("message", required = true)]
		public static void Error(JObject options, string name) {
			options = Parser.Parse(options);

			// With a fieldName option the message is keyed by that field under "form"; otherwise
			// it is keyed by name under "data".
			JObject container = null;
			if (options["fieldName"] != null) {
				container = new JObject();
				container["form"] = new JObject();
				container["form"][(string)options["fieldName"]] = options["message"];
			} else {
				container = new JObject();
				container["data"] = new JObject();
				container["data"][name] = options["message"];
			}

			Validator.ErrorResponse(container);
		}
	}
}

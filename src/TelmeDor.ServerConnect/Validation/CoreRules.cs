using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Validation {
	/// <summary>
	/// The rules without a module prefix (or with "core:"). An empty value passes every rule but
	/// required, so optional fields are only checked when they are filled in.
	/// </summary>
	public static class CoreRules {

		public static bool Required(JToken value) {
			if (value == null || value.Type == JTokenType.Null) {
				return false;
			}
			return (value.Type != JTokenType.String && value.Type != JTokenType.Array) || Validator.GetLength(value) > 0;
		}

		public static bool Email(JToken value) {
			return !Validator.IsValidStringValue(value) || Regex.IsMatch((string) value, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
		}

		public static bool Url(JToken value) {
			return !Validator.IsValidStringValue(value) || Regex.IsMatch((string) value, @"^(https?|ftp)://[^\s/?#]+[^\s]*$", RegexOptions.IgnoreCase);
		}

		public static bool Number(JToken value) {
			return !Validator.IsValidStringValue(value) || IsNumber(value);
		}

		public static bool MinLength(JToken value, JToken param) {
			return Validator.GetLength(value) == 0 || Validator.GetLength(value) >= (int) param;
		}

		public static bool MaxLength(JToken value, JToken param) {
			return Validator.GetLength(value) <= (int) param;
		}

		public static bool Min(JToken value, JToken param) {
			return !Validator.IsValidStringValue(value) || (IsNumber(value) && (double) value >= (double) param);
		}

		public static bool Max(JToken value, JToken param) {
			return !Validator.IsValidStringValue(value) || (IsNumber(value) && (double) value <= (double) param);
		}

		/// <summary>
		/// param is a regular expression, plain or written as /pattern/flags.
		/// </summary>
		public static bool Pattern(JToken value, JToken param) {
			if (!Validator.IsValidStringValue(value)) {
				return true;
			}
			string pattern = (string) param;
			RegexOptions options = RegexOptions.None;
			Match literal = Regex.Match(pattern, @"^/(.*)/([a-z]*)$", RegexOptions.Singleline);
			if (literal.Success) {
				pattern = literal.Groups[1].Value;
				if (literal.Groups[2].Value.Contains("i")) {
					options |= RegexOptions.IgnoreCase;
				}
			}
			return Regex.IsMatch((string) value, pattern, options);
		}

		private static bool IsNumber(JToken value) {
			return value.Type == JTokenType.Integer || value.Type == JTokenType.Float || Validator.IsValidNumberValue(value);
		}
	}
}

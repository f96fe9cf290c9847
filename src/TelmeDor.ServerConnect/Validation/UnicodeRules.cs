/*
 * Rules that pass when a string consists only of characters from chosen Unicode categories or
 * scripts; null or empty values pass without a match.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Validation {
	public static class UnicodeRules {

		public static bool UnicodeLettersOnly(JToken value, JToken param) {
			// Category L is always allowed, and each property name of param adds one more, e.g.
			// param {"Nd":true} yields ^(\p{L}|\p{Nd})+$.
			List<string> extendedCategories = new List<string>() { "L" };
			foreach (JProperty category in param) {
				extendedCategories.Add(category.Name);
			}
			return !Validator.IsValidStringValue(value) || Regex.IsMatch((string) value, @"^(\p{" + string.Join(@"}|\p{", extendedCategories.ToArray()) + @"})+$");
		}

		public static bool UnicodeScript(JToken value, JToken param) {
			// Names from the scripts array plus every other property name of param are joined into
			// one alternation of \p{...} classes that must cover the whole string.
			List<string> extendedPattern = new List<string>();
			if ((param["scripts"] != null) && param["scripts"].Type == JTokenType.Array) {
				foreach (JToken script in param["scripts"])  {
					extendedPattern.Add((string) script);
				}
			}
			foreach (JProperty category in param) {
				if (category.Name != "scripts") {
					extendedPattern.Add(category.Name);
				}
			}

			return !Validator.IsValidStringValue(value) || Regex.IsMatch((string)value, @"^(\p{" + string.Join(@"}|\p{", extendedPattern.ToArray()) + @"})+$");
		}

	}
}

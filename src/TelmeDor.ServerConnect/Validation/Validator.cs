/*
 * Runs validation rules over request values and reports failures as a 400 response whose JSON body
 * groups messages under "form" or "data". ParseMeta walks field descriptions for $_-prefixed
 * scopes, and Validate walks an explicit item list. Both go through ValidateRule, which resolves
 * "module:rule" names by reflection to static methods on a module's Rules type. GetErrorMessage
 * fills {…} placeholders from the rule parameter, and message files are cached per module.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Reflection;
using System.IO;

namespace TelmeDor.ServerConnect.Validation {
	public static class Validator {

		/// <summary>
		/// Parsed message files keyed by module name, shared across calls and guarded by a lock in
		/// GetErrorMessage.
		/// </summary>
		private static JObject messages;

		static Validator() {
			messages = new JObject();
		}

		public static void ErrorResponse(JObject errors) {
			App.Response.StatusCode = 400;
			App.Response.Write(errors);
			App.Response.End();
		}

		public static void ParseMeta(JToken meta) {
			JObject errors = null;

			// only execute rules for $_Request
			foreach (JProperty property in meta) {
				// Only $_-prefixed properties holding an array of field descriptions are checked,
				// against the scope entry of the same name; errors from all of them are gathered
				// before one response.
				if (property.Name.StartsWith("$_") && property.Value.Type == JTokenType.Array) {
					errors = ValidateFields((JArray) property.Value, App.Current.Scope[property.Name], errors);
				}
			}

			if (errors != null) {
				ErrorResponse(errors);
				return;
			}
		}

		public static bool Validate(JToken data) {

			JObject errors = null;

			// Each item carries rules, value and either fieldName or name; the first failing rule
			// records its message and skips that item's remaining rules.
			foreach (JObject item in data) {
				foreach (JProperty rule in item["rules"]) {
					string ruleName = rule.Name;
					JToken value = rule.Value;
					if (!ValidateRule(ruleName, item["value"], value)) {
						if (errors == null) {
							errors = new JObject();
						}
						if (item["fieldName"] != null) {
							if (errors["form"] == null) {
								errors["form"] = new JObject();
							}
							errors["form"][(string)item["fieldName"]] = GetErrorMessage(ruleName, value);
						} else {
							if (errors["data"] == null) {
								errors["data"] = new JObject();
							}
							errors["data"][(string)item["name"]] = GetErrorMessage(ruleName, value);
						}

						break;
					}
				}
			}

			if (errors != null) {
				ErrorResponse(errors);
			}
			// True is returned whenever this line is reached; failures are reported only through
			// ErrorResponse.
			return true;
		}

		private static JObject ValidateFields(JArray fields, JToken context, JObject errors) {
			return ValidateFields(fields, context, errors, null);
		}

		private static JObject ValidateFields(JToken fields, JToken context, JObject errors, string fieldName) {

			// A missing context, such as an upload that was not sent, skips the whole field list.
			if (context == null) {
				// upload doesn't exist
				return errors;
			}

			foreach (var field in (JArray) fields) {
				var value = context[(string) field["name"]];
				// Nested names build a path, e.g. parent "address" and field "zip" give
				// address[zip].
				var displayName = (fieldName != null) ? fieldName + "[" + field["name"]?.ToString() + "]" : (string) field["name"];

				// A missing array field is treated as empty, so its rules still run.
				if (value == null && (string) field["type"] == "array") {
					value = new JArray();
				}

				// validate field
				if (field["options"] != null && field["options"]["rules"] != null) {
					errors = ValidateField(field, value, errors, displayName);
				}

				if ((string) field["type"] == "object" && field["sub"] != null) {
					// object
					errors = ValidateFields(field["sub"], value, errors, displayName);
				}

				// An array's item shape sits in sub[0].sub, and each element is validated with its
				// index appended, e.g. items[2][qty]; an empty or non-array value leads to a call
				// with null context, which adds no errors.
				if ((string) field["type"] == "array" && field["sub"] != null && field["sub"][0] != null && field["sub"][0]["sub"] != null) {
					// array

					if (value.Type == JTokenType.Array && ((JArray) value).Count > 0) {
						for (var i=0; i<((JArray) value).Count; i++) {
							errors = ValidateFields(field["sub"][0]["sub"], ((JArray) value)[i], errors, displayName + "[" + i.ToString() +"]");
						}
					} else {
						errors = ValidateFields(field["sub"][0]["sub"], null, errors, displayName + "[0]");
					}
				}

			}
			return errors;
		}

		/// <summary>
		/// Stops at the first failing rule; the key gets [] appended for fields marked multiple,
		/// and it goes under "form" when the field has a fieldName, otherwise under "data".
		/// </summary>
		private static JObject ValidateField(JToken field, JToken value, JObject errors, string fieldName) {
			if (field["options"]["rules"] != null) {
				foreach (JProperty rule in field["options"]["rules"]) {
					string ruleName = rule.Name;
					if (!ValidateRule(ruleName, value, rule.Value)) {
						if (errors == null) {
							errors = new JObject();
						}
						if (field["multiple"] != null && (bool) field["multiple"]) {
							fieldName = fieldName + "[]";
						}

						if (field["fieldName"] != null) {
							if (errors["form"] == null) {
								errors["form"] = new JObject();
							}
							errors["form"][fieldName] = GetErrorMessage(ruleName, rule.Value);
						} else {
							if (errors["data"] == null) {
								errors["data"] = new JObject();
							}
							errors["data"][fieldName] = GetErrorMessage(ruleName, rule.Value);
						}
						return errors;
					}
				}
			}
			return errors;
		}

		private static bool ValidateRule(string rule, JToken value, JToken props) {
			var module = "core";

			// read module
			int pos = rule.IndexOf(":");
			if (pos!= -1) {
				module = rule.Substring(0, pos);
				rule = rule.Substring(pos + 1);
			}

			// try to find module
			Type validationModule = App.GetType("Validation."+module+"Rules");

			if (validationModule == null) {
				throw new Exception(string.Format("Validation module {0} could not me loaded", module));
			}

			// Names match regardless of case, so rule accept can bind to a method named Accept.
			MethodInfo method = validationModule.GetMethod(rule, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);

			if (method == null) {
				throw new Exception(string.Format("Validation module {0} does not have a rule called {1}", module, rule));
			}

			App.Info("Validation Rule {0} with value {1} and props {2}", rule, value, props);

			// Rules declaring one parameter get only the value; rules declaring more also get
			// props["param"].
			var paramCount = method.GetParameters().Length;

			var parameters = new object[] { value };
			if (paramCount>1) {
				parameters = new object[] { value, props["param"] };
			}

			return (bool) method.Invoke(null, parameters);
		}

		private static string GetErrorMessage(string rule, JToken props) {

			// A message property on the rule props overrides the module's message file.
			var customMessage = (string) props["message"];
			if (customMessage == null) {
				// read module
				var module = "core";
				int pos = rule.IndexOf(":");
				if (pos != -1) {
					module = rule.Substring(0, pos);
					rule = rule.Substring(pos + 1);
				}

				// The messages are shared by all requests, so one at a time reads or loads them.
				lock (messages) {
					// A module's file, Messages/en/validator_{module}.json under App.DataFolder,
					// is read only while no entry for it is cached, so a successful parse is
					// reused later.
					if (messages[module] == null) {
						var fileName = Path.Combine(App.DataFolder, @"Messages/en/validator_" + module + ".json");
						if (!File.Exists(fileName)) {
							App.Error("Validation messages are not found at {0}", fileName);
						}
						try {
							messages[module] = JObject.Parse(File.ReadAllText(fileName));
						} catch (Exception) {
							App.Error("The json in file {0} contains errors.", fileName);
						}
					}
					// A rule missing from the file falls back to a generic text.
					customMessage = (string) messages[module][rule] ?? "Value is not allowed.";
				}
			}

			// Placeholders come from param: an array takes the numeric index, e.g. {1} with [2,5]
			// gives 5; an object takes the named property; a scalar fills every placeholder; no
			// param leaves an empty string.
			return Regex.Replace(customMessage, @"{([^}]+)}", match => {
				var paramName = match.Groups[1].Value;
				if (props["param"] != null) {
					int paramPos;
					if (props["param"].Type == JTokenType.Array && int.TryParse(paramName, out paramPos)) {
						return (string) props["param"][paramPos];
					} else if (props["param"].Type == JTokenType.Object) {
						return (string) props["param"][paramName];
					}
					return (string) props["param"];
				}
				return "";
			});
		}

		public static bool IsValidStringValue(JToken value) {
			// Null and empty strings are not string values, which lets rules pass absent input.
			return !string.IsNullOrEmpty((string) value);
		}

		public static bool IsValidNumberValue(JToken value) {
			double tempNumber;
			// Only JSON strings that parse as floating-point numbers in the invariant culture
			// qualify; JSON number tokens do not.
			return value != null && value.Type == JTokenType.String && double.TryParse((string) value, NumberStyles.Float, CultureInfo.InvariantCulture, out tempNumber);
		}

		public static bool IsValidFileValue(JToken value) {
			// An object with isFile, or a non-empty array whose first element is such an object;
			// later elements are not checked.
			return value != null && (value.Type == JTokenType.Object && value["isFile"] != null || value.Type == JTokenType.Array && value.HasValues && value[0] != null && value[0].Type == JTokenType.Object && value[0]["isFile"] != null);
		}

		/// <summary>
		/// Counts array elements or string characters; null and other token types give 0.
		/// </summary>
		public static int GetLength(JToken value) {
			if (value == null) {
				return 0;
			}
			if (value.Type == JTokenType.Array) {
				return ((JArray)value).Count;
			}
			if (value.Type == JTokenType.String) {
				return ((string) value).Length;
			}
			return 0;
		}
	}
}

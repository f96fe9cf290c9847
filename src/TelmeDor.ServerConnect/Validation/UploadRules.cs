/*
 * File-upload rules, each taking a file value (an object with isFile, or an array of such objects)
 * and a rule parameter. Accept checks file names and MIME types, while the size and count rules
 * flatten the value through GetFiles. Values that are not file values pass Accept and the per-file
 * size rules, and they count as zero files with zero total size.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace TelmeDor.ServerConnect.Validation {
	public static class UploadRules {

		public static bool Accept(JToken value, JToken param) {

			if (!Validator.IsValidFileValue(value)) {
				return true;
			}

			if (value.Type == JTokenType.Object) {
				// single file
				bool accepted = false;
				foreach (string type in Regex.Replace((string)param, @"\s", "").Split(',')) {
					if (type[0] == '.') {
						if (type.Equals(Path.GetExtension((string) value["name"]), StringComparison.OrdinalIgnoreCase)) {
							accepted = true;
							break;
						}
					} else if (Regex.IsMatch(type, @"(audio|video|image)\/\*", RegexOptions.IgnoreCase)) {
						if (Regex.IsMatch((string) value["type"], type.Replace("*", ".*"), RegexOptions.IgnoreCase)) {
							accepted = true;
							break;
						}
					} else if (((string) value["type"]).Equals(type, StringComparison.OrdinalIgnoreCase)) {
						accepted = true;
						break;
					}
				}
				if (!accepted) {
					return false;
				}
			} else if (value.Type == JTokenType.Array) {
				// multiple files
				foreach (var file in (JArray) value) {
					// Each element is checked as a single file, and one rejection rejects the
					// whole array.
					if (!Accept((JObject) file, param)) {
						return false;
					}
				}
			}

			// OK
			return true;
		}

		public static bool MinSize(JToken value, JToken param) {
			foreach (var file in GetFiles(value)) {
				// Every file must meet the bound on its own, not just on average.
				if ((long)file["size"] < (long)param) {
					return false;
				}
			}
			return true;
		}

		public static bool MaxSize(JToken value, JToken param) {
			foreach (var file in GetFiles(value)) {
				if ((long)file["size"] > (long)param) {
					return false;
				}
			}
			return true;
		}

		public static bool MinTotalSize(JToken value, JToken param) {

			JArray files = GetFiles(value);
			long totalSize = 0;

			foreach (JObject file in files) {
				totalSize += (long) file["size"];
			}
			return (totalSize >= (long) param);
		}

		public static bool MaxTotalSize(JToken value, JToken param) {

			JArray files = GetFiles(value);
			long totalSize = 0;

			foreach (JObject file in files) {
				totalSize += (long) file["size"];
			}
			return (totalSize <= (long) param);
		}

		public static bool MinFiles(JToken value, JToken param) {

			JArray files = GetFiles(value);

			return files.Count >= (int) param;
		}

		public static bool MaxFiles(JToken value, JToken param) {

			JArray files = GetFiles(value);

			return files.Count <= (int) param;
		}

		/// <summary>
		/// Returns the array itself for several files, wraps a single file in a new array, and
		/// gives an empty array for anything else.
		/// </summary>
		private static JArray GetFiles(JToken value) {
			JArray files = new JArray();

			if (Validator.IsValidFileValue(value)) {
				if (value.Type == JTokenType.Array) {
					// multiple files
					files = (JArray) value;
				} else {
					// single file
					files.Add(value);
				}
			}
			return files;
		}
	}
}

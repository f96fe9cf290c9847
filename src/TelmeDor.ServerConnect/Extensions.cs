/*
 * Helpers that the modules call as extension methods (or statically as Extensions.X): JavaScript
 * truthiness and number conversion of JSON values, running option steps through the current
 * request, small array helpers, and file name helpers for the modules that write files.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.SessionState;

namespace TelmeDor.ServerConnect
{
    public static class Extensions
    {
        /// <summary>
        /// JavaScript truthiness: null, false, 0, NaN and the empty string are false.
        /// </summary>
        public static bool ToBool(this JToken value)
        {
            if (value == null)
            {
                return false;
            }

            switch (value.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return false;
                case JTokenType.Boolean:
                    return (bool)value;
                case JTokenType.Integer:
                case JTokenType.Float:
                    double d = (double)value;
                    return d != 0 && !double.IsNaN(d);
                case JTokenType.String:
                    return ((string)value).Length > 0;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The number a value stands for as JavaScript converts it: null and "" give 0, true 1, a
        /// date its milliseconds since 1970, text that is no number NaN.
        /// </summary>
        public static double ToNumber(this JToken value)
        {
            if (value == null)
            {
                return 0;
            }

            switch (value.Type)
            {
                case JTokenType.Null:
                    return 0;
                case JTokenType.Boolean:
                    return (bool)value ? 1 : 0;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return (double)value;
                case JTokenType.Date:
                    return ((DateTime)value).ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                case JTokenType.String:
                    string s = ((string)value).Trim();
                    double d;
                    if (s.Length == 0)
                    {
                        return 0;
                    }
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// Runs the steps (an action, an array of actions, or an object holding them under exec or
        /// steps) in the current request and scope; a failing step's error is thrown.
        /// </summary>
        public static void Exec(this JToken steps)
        {
            if (steps == null || steps.Type == JTokenType.Null)
            {
                return;
            }

            if (steps.Type == JTokenType.Object && (steps["exec"] != null || steps["steps"] != null))
            {
                Exec(steps["exec"] ?? steps["steps"]);
                return;
            }

            ServerConnect current = App.Current;
            current.ExecuteAction(steps.DeepClone());
            if (current.Error != null)
            {
                Exception error = current.Error;
                current.Error = null;
                throw error;
            }
        }

        public static JArray Map(this JArray array, Func<JToken, JToken> callback)
        {
            return new JArray(array.Select(callback).ToArray());
        }

        public static JArray Filter(this JArray array, Func<JToken, bool> callback)
        {
            return new JArray(array.Where(callback).ToArray());
        }

        public static string Join(this JArray array, string separator)
        {
            return String.Join(separator, array.Select(o => (string)o));
        }

        /// <summary>
        /// Appends the items to the array itself and returns it.
        /// </summary>
        public static JArray Concat(this JArray array, JArray items)
        {
            foreach (JToken item in items)
            {
                array.Add(item);
            }
            return array;
        }

        /// <summary>
        /// One object per row, with the column names as keys; DBNull becomes null.
        /// </summary>
        public static JArray ToJArray(this DataTable table)
        {
            JArray rows = new JArray();
            foreach (DataRow row in table.Rows)
            {
                JObject obj = new JObject();
                foreach (DataColumn column in table.Columns)
                {
                    obj[column.ColumnName] = row.IsNull(column) ? JValue.CreateNull() : JToken.FromObject(row[column]);
                }
                rows.Add(obj);
            }
            return rows;
        }

        public static JObject ToJObject(this HttpSessionState session)
        {
            JObject obj = new JObject();
            if (session != null)
            {
                foreach (string key in session.Keys)
                {
                    obj[key] = session[key] == null ? JValue.CreateNull() : JToken.FromObject(session[key]);
                }
            }
            return obj;
        }

        /// <summary>
        /// The path itself when no file or folder has it, else the first free "name_N.ext".
        /// </summary>
        public static string UniqFileName(this string path)
        {
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string result = path;
            for (int i = 1; File.Exists(result) || Directory.Exists(result); i++)
            {
                result = Path.Combine(folder, name + "_" + i + ext);
            }
            return result;
        }

        /// <summary>
        /// The path in the same folder with the file name from the template, where {name} is the
        /// file name without extension and {ext} the extension with its dot.
        /// </summary>
        public static string TemplatePath(this JToken template, string path)
        {
            if (template == null || String.IsNullOrEmpty((string)template))
            {
                return path;
            }
            string name = ((string)template)
                .Replace("{name}", Path.GetFileNameWithoutExtension(path))
                .Replace("{ext}", Path.GetExtension(path));
            return Path.Combine(Path.GetDirectoryName(path), name);
        }

        /// <summary>
        /// Applies the upload options replaceSpace (spaces to "_"), replaceDiacritics (accented
        /// letters to their plain letter) and asciiOnly (drops every other non-ASCII character).
        /// </summary>
        public static string CleanupFilename(JToken name, JObject options)
        {
            string result = Path.GetFileName((string)name);
            if (options["replaceSpace"].ToBool())
            {
                result = Regex.Replace(result, @"\s+", "_");
            }
            if (options["replaceDiacritics"].ToBool())
            {
                result = new string(result.Normalize(NormalizationForm.FormD)
                    .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                    .Normalize(NormalizationForm.FormC);
            }
            if (options["asciiOnly"].ToBool())
            {
                result = Regex.Replace(result, @"[^\x20-\x7E]", "");
            }
            return result;
        }
    }
}

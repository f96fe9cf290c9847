/*
 * Writes an array of JSON records to a file as CSV or XML and returns the written file's
 * app-relative path. Both exports reject data that is not an array or is empty before opening the
 * file. Both resolve the path to a full one and, unless overwrite is true, move to the first free
 * name_N variant. CSV columns follow the first record's property names, while XML writes each
 * record's own properties as child elements.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TelmeDor.ServerConnect.Module
{
    public static class ExportModule
    {
        #region [export.csv]

        [Option("path", parse = true, required = true)]
        [Option("data", parse = true, required = true)]
        [Option("header", parse = true, defaultValue = false)]
        [Option("delimiter", parse = true, defaultValue = ',')]
        [Option("quote", parse = true, defaultValue = '"')]
        [Option("overwrite", parse = true, defaultValue = false)]
        public static JToken Csv(JObject options)
        {
            if (options["data"].Type != JTokenType.Array)
                throw new Exception("Csv export data is not an array");
            // An empty array is refused here because the header and every row read their column
            // names from data[0].
            if ((options["data"] as JArray).Count == 0)
                throw new Exception("Csv export data is empty");
            var path = PathHelper.ToFullPath((string)options["path"]);
            var delimiter = (char)options["delimiter"];
            var quote = (char)options["quote"];
            // With overwrite true, the StreamWriter below truncates any existing file, since it
            // opens with append set to false.
            if (!(bool)options["overwrite"])
                path = path.UniqFileName();
            using (var writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                if ((bool)options["header"])
                {
                    var header = (options["data"][0] as JObject).Properties().Select(o => o.Name).ToArray();
                    writer.WriteLine(PutCsv(header, delimiter, quote));
                }
                // Each element must be a JSON object, since the loop variable is typed JObject.
                foreach (JObject record in options["data"] as JArray)
                {
                    // Every record is written in the columns of the first one.
                    var values = (options["data"][0] as JObject).Properties().Select(o => record[o.Name]?.ToString() ?? "").ToArray();
                    // A column missing from a record becomes an empty field, and properties that
                    // the first record lacks are not written.
                    writer.WriteLine(PutCsv(values, delimiter, quote));
                }
            }
            return new JValue(PathHelper.ToAppPath(path));
        }

        /// <summary>
        /// Quotes each field that holds the quote character, any whitespace or the delimiter, and
        /// doubles each quote character inside it: a"b becomes "a""b" and New York becomes "New
        /// York". The fields are rewritten in the passed array before it is joined.
        /// </summary>
        private static string PutCsv(string[] data, char delimiter, char quote)
        {
            for (var i = 0; i < data.Length; i ++)
            {
                if (Regex.IsMatch(data[i], "["+Regex.Escape(quote.ToString())+"\\n\\r\\t\\s]") || data[i].Contains(delimiter))
                {
                    var text = quote.ToString();
                    foreach (var ch in data[i])
                    {
                        if (ch == quote)
                        {
                            text += quote.ToString();
                        }
                        text += ch;
                    }
                    text += quote.ToString();
                    data[i] = text;
                }
            }
            return string.Join(delimiter.ToString(), data);
        }

        #endregion

        #region [export.xml]

        [Option("path", parse = true, required = true)]
        [Option("data", parse = true, required = true)]
        [Option("root", parse = true, defaultValue = "export")]
        [Option("item", parse = true, defaultValue = "item")]
        [Option("format", parse = true, defaultValue = false)]
        [Option("overwrite", parse = true, defaultValue = false)]
        public static JToken Xml(JObject options)
        {
            if (options["data"].Type != JTokenType.Array)
                throw new Exception("Xml export data is not an array");
            if ((options["data"] as JArray).Count == 0)
                throw new Exception("Xml export data is empty");
            var path = PathHelper.ToFullPath((string)options["path"]);
            if (!(bool)options["overwrite"])
                path = path.UniqFileName();
            using (var writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                // With format true the declaration, root, items and fields go on separate lines
                // with two-space indents; otherwise the same markup is written on one line.
                if ((bool)options["format"])
                { 
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                    writer.WriteLine($"<{options["root"]}>");
                    foreach (JObject record in options["data"] as JArray)
                    {
                        writer.WriteLine($"  <{options["item"]}>");
                        foreach (JProperty field in record.Properties())
                        {
                            // EncodeLocalName escapes characters that XML names do not allow, so a
                            // field named "first name" becomes the element first_x0020_name.
                            var name = XmlConvert.EncodeLocalName(field.Name);
                            // Values with <, >, & or any whitespace go into CDATA; a null value is
                            // tested as the empty string and so takes the plain branch.
                            if (Regex.IsMatch((string)field.Value ?? "", @"[<>&\s]"))
                            {
                                // Each "]]>" in the value is split across two CDATA sections, so
                                // "a]]>b" is written as <![CDATA[a]]]]><![CDATA[>b]]>.
                                writer.WriteLine($"    <{name}><![CDATA[{((string)field.Value).Replace("]]>", "]]]]><![CDATA[>")}]]></{name}>");
                            }
                            else
                            {
                                // The value holds none of <, > or & here, so it is written without
                                // escaping.
                                writer.WriteLine($"    <{name}>{field.Value}</{name}>");
                            }                            
                        }
                        writer.WriteLine($"  </{options["item"]}>");
                    }
                    writer.WriteLine($"</{options["root"]}>");
                }
                else
                {
                    writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
                    writer.Write($"<{options["root"]}>");
                    foreach (JObject record in options["data"] as JArray)
                    {
                        writer.Write($"<{options["item"]}>");
                        foreach (JProperty field in record.Properties())
                        {
                            var name = XmlConvert.EncodeLocalName(field.Name);
                            if (Regex.IsMatch((string)field.Value ?? "", @"[<>&\s]"))
                            {
                                writer.Write($"<{name}><![CDATA[{((string)field.Value).Replace("]]>", "]]]]><![CDATA[>")}]]></{name}>");
                            }
                            else
                            {
                                writer.Write($"<{name}>{field.Value}</{name}>");
                            }                            
                        }
                        writer.Write($"</{options["item"]}>");
                    }
                    writer.Write($"</{options["root"]}>");
                }
            }
            return new JValue(PathHelper.ToAppPath(path));
        }

        #endregion
    }
}

/*
 * Reads a CSV or XML file named in a JSON options object and returns its rows as a JArray of
 * JObjects with string values. Csv opens the file once, optionally takes the first record as a
 * header, then calls GetCsv repeatedly on the same StreamReader, each call consuming one record up
 * to an unquoted newline or end of stream. Xml loads the whole document, treating each child of
 * the root as a row and each child of that row as a column. In both, an optional fields list
 * selects and orders the properties kept.
 */
using TelmeDor.ServerConnect;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TelmeDor.ServerConnect.Module
{
    public static class ImportModule
    {
        /// <summary>
        /// Builds one JObject per remaining record. With fields and a header, each value is found
        /// by that field's column position in the header, so fields [b] against header a,b takes
        /// column 1. Without a header, fields are mapped by position. With a header and no fields,
        /// the header names are used in order.
        /// </summary>
        [Option("path", required = true, parse = true)]
        [Option("fields", parse = true)]
        [Option("header", parse = true, defaultValue = false)]
        [Option("delimiter", parse = true, defaultValue = ',')]
        [Option("quote", parse = true, defaultValue = '"')]
        public static JToken Csv(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            char delimiter = (char)options["delimiter"];
            char quote = (char)options["quote"];

            List<string> fields;
            if (options["fields"] == null)
                fields = new List<string>();
            else
                fields = options["fields"].ToObject<List<string>>();

            List<string> header = null;
            
            JArray records = new JArray();

            // Without a header the fields list is the only source of property names, so an empty
            // list is rejected before the file is opened.
            if (!(bool)options["header"] && fields.Count == 0)
                throw new Exception("Csv import must contain fields in options when it has no header.");

            using (StreamReader sr = new StreamReader(path))
            {
                if ((bool)options["header"])
                {
                    // The header is consumed here, so the loop below starts at the first data
                    // record. Every requested field must appear in it.
                    header = GetCsv(sr, delimiter, quote);

                    foreach (string field in fields)
                    {
                        if (!header.Contains(field))
                            throw new Exception(string.Format("Csv import field {0} is missing in the header of {1}", field, path));
                    }
                }

                while (!sr.EndOfStream)
                {
                    List<string> line = GetCsv(sr, delimiter, quote);
                    JObject record = new JObject();
                    int i = 0;
                    if (fields.Count > 0)
                    {
                        foreach (string field in fields)
                        {
                            // If a line has fewer values than the index needed, the list indexer
                            // throws.
                            record[field] = line[header == null ? i++ : header.IndexOf(field)];
                        }
                    }
                    else
                    {
                        // This branch is only reached with a header, because the no-header,
                        // no-fields case threw earlier.
                        foreach (string field in header ?? fields)
                        {
                            record[field] = line[i++];
                        }
                    }
                    records.Add(record);
                }
            }

            return records;
        }

        [Option("path", required = true, parse = true)]
        [Option("fields", parse = true)]
        public static JToken Xml(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            JArray records = new JArray();

            List<string> fields;
            if (options["fields"] == null)
                fields = new List<string>();
            else
                fields = options["fields"].ToObject<List<string>>();

            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the document
            // loads.
            doc.XmlResolver = null;
            doc.Load(path);

            foreach (XmlNode row in doc.DocumentElement.ChildNodes)
            {
                JObject record = new JObject();
                if (fields.Count > 0)
                {
                    // For each requested field, the first child element with that exact,
                    // case-sensitive name is taken. A row that lacks it aborts the whole import.
                    foreach (string field in fields)
                    {
                        bool found = false;
                        foreach (XmlNode col in row.ChildNodes)
                        {
                            if (col.Name.Equals(field))
                            {
                                record[col.Name] = col.InnerText;
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                            throw new Exception(string.Format("Xml import field {0} is missing in {1}", field, path));
                    }
                }
                else
                {
                    // Without fields every child becomes a property, and a repeated element name
                    // keeps the last value.
                    foreach (XmlNode col in row.ChildNodes)
                    {
                        record[col.Name] = col.InnerText;
                    }
                }
                records.Add(record);
            }

            return records;
        }

        /// <summary>
        /// Starts with one empty value, so a blank line yields a single empty string. Inside quotes
        /// every character except the quote is kept, including delimiters and newlines.
        /// </summary>
        private static List<string> GetCsv(StreamReader sr, char delimiter, char quote)
        {
            List<string> fields = new List<string>();
            bool isQuoted = false;
            bool isPotentialEscapedQuote = false;
            fields.Add("");
            while (!sr.EndOfStream)
            {
                char c = (char)sr.Read();

                if (isQuoted && c != quote)
                {
                    fields[fields.Count - 1] = fields[fields.Count - 1] + c;

                    continue;
                }

                switch (c)
                {
                    // Outside quotes, carriage returns are dropped and the newline ends the
                    // record, so CRLF and LF endings behave alike.
                    case '\n':
                        return fields;
                    case '\r':
                        continue;
                }

                if (c == delimiter)
                {
                    fields.Add("");
                    isQuoted = false;
                    isPotentialEscapedQuote = false;
                }
                else if (c == quote)
                {
                    // A quote directly after a closing quote is a doubled quote. For the input
                    // "a""b", the second quote closes, the third appends one literal quote and
                    // reopens quoting, and the value becomes a"b.
                    if (isPotentialEscapedQuote)
                    {
                        fields[fields.Count - 1] = fields[fields.Count - 1] + c;

                        isPotentialEscapedQuote = false;
                    }

                    if (isQuoted)
                    {
                        isQuoted = false;
                        isPotentialEscapedQuote = true;
                    }
                    else
                    {
                        isQuoted = true;
                        isPotentialEscapedQuote = false;
                    }
                }
                else
                {
                    // Any other character after a closing quote first appends the pending quote,
                    // so "ab"c reads as ab"c.
                    if (isPotentialEscapedQuote)
                    {
                        fields[fields.Count - 1] = fields[fields.Count - 1] + quote;
                        isPotentialEscapedQuote = false;
                    }
                    fields[fields.Count - 1] = fields[fields.Count - 1] + c;
                }
            }

            return fields;
        }
    }
}

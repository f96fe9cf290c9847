/*
 * Exposes database actions driven by JSON options. Connect registers a named connector. Select,
 * Single and Count each check that sql.table is set, fix the query type, run the options through
 * Parse, build a SqlBuilder from the connector's helper and the sql object, and execute it. Parse
 * first prunes entries whose condition expressions evaluate false, then hands the whole options
 * object to Parser.Parse. Paged combines Count and Select on deep clones, since both change the
 * object they receive in place.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect.Database;

namespace TelmeDor.ServerConnect.Module
{
    public static class DbConnectorModule
    {
        [Option("connectionString", required = true, parse = true)]
        [Option("server", required = true)]
        public static JToken Connect(JObject options, string name) {
            Connector.Create(name, (string) options["server"], (string) options["connectionString"]);

            return null;
        }


        [Option("connection", required = true)]
        [Option("sql", required = true)]
        public static JToken Select(JObject options)
        {
            if (options["sql"]["table"] == null) {
                throw new Exception("sql.table option is required.");
            }
                
            // Unless given, sort and dir default to the template strings shown. These are
            // evaluated by Parse along with the rest of the options before being matched below.
            options["sql"]["sort"] = options["sql"]["sort"] ?? "{{$_GET.sort}}";
            options["sql"]["dir"] = options["sql"]["dir"] ?? "{{$_GET.dir}}";

            options["sql"]["type"] = "select";
            options = Parse(options);

            if (options["sql"]["orders"] == null) {
                options["sql"]["orders"] = new JArray();
            }

            // Puts the first column whose name or alias equals sort at the front of orders, so it
            // outranks configured orders. The order uses the alias when one exists. The direction
            // is DESC only when dir reads DESC in any letter case, otherwise ASC. For example,
            // sort price with dir desc inserts {column: price, direction: DESC}.
            if (options["sql"]["sort"].Type == JTokenType.String && options["sql"]["columns"]?.Type == JTokenType.Array)
            {
                foreach (JObject column in (JArray) options["sql"]["columns"])
                {
                    if ((string)column["column"] == (string)options["sql"]["sort"] 
                        || (string)column["alias"] == (string)options["sql"]["sort"])
                    {
                        JObject order = new JObject {
                            { "column" , column["alias"] != null ? column["alias"] : column["column"] },
                            { "direction" , options["sql"]["dir"].Type == JTokenType.String && options["sql"]["dir"].ToString().ToUpper() == "DESC" ? "DESC" : "ASC" }
                        };
                        
                        if (column["table"] != null) 
                        {
                            order["table"] = column["table"];
                        }
                        
                        ((JArray) options["sql"]["orders"]).Insert(0, order);
                        
                        break;
                    }
                }
            }

            Connector connector = Connector.Get((string) options["connection"]);
            SqlBuilder builder = new SqlBuilder(connector.Helper, (JObject) options["sql"]);
            
            // With test set, returns the parsed options, generated query and params instead of
            // executing.
            if (options["test"] != null && (bool) options["test"])
            {
                return new JObject {
                    { "options", options },
                    { "query", builder.Query },
                    { "params", builder.Params }
                };
            }

            return connector.Execute(builder);
        }


        [Option("connection", required = true)]
        [Option("sql", required = true)]
        public static JToken Single(JObject options)
        {
            if (options["sql"]["table"] == null) {
                throw new Exception("sql.table option is required.");
            }

            options["sql"]["type"] = "select";
            options = Parse(options);

            Connector connector = Connector.Get((string) options["connection"]);
            SqlBuilder builder = new SqlBuilder(connector.Helper, (JObject) options["sql"]);

            if (options["test"] != null && (bool) options["test"])
            {
                return new JObject {
                    { "options", options },
                    { "query", builder.Query },
                    { "params", builder.Params }
                };
            }

            JArray result = (JArray) connector.Execute(builder);

            // Zero rows and more than one row both yield null, so the result alone cannot tell
            // them apart.
            return result.Count != 1 ? null : result[0];
        }
        

        [Option("connection", required = true)]
        [Option("sql", required = true)]
        public static JToken Count(JObject options)
        {
            if (options["sql"]["table"] == null) {
                throw new Exception("sql.table option is required.");
            }
            
            options["sql"]["type"] = "count"; 
            options = Parse(options);
            
            Connector connector = Connector.Get((string) options["connection"]);
            SqlBuilder builder = new SqlBuilder(connector.Helper, (JObject) options["sql"]);

            return connector.Execute(builder);
        }


        [Option("connection", required = true)]
        [Option("sql", required = true)]
        public static JToken Paged(JObject options)
        {
            if (options["sql"]["table"] == null) {
                throw new Exception("sql.table option is required.");
            }

            options["sql"]["offset"] = options["sql"]["offset"] ?? "{{$_GET.offset}}";
            options["sql"]["limit"] = options["sql"]["limit"] ?? "{{$_GET.limit}}";
            options = Parse(options);

            // After parsing, a null offset falls back to 0 and a null limit to 25.
            options["sql"]["offset"] = options["sql"]["offset"].Type == JTokenType.Null ? 0 : (int) options["sql"]["offset"];
            options["sql"]["limit"] = options["sql"]["limit"].Type == JTokenType.Null ? 25 : (int) options["sql"]["limit"];
            
            int offset = (int) options["sql"]["offset"];
            int limit = (int) options["sql"]["limit"];
            // Count and Select each get a deep clone because each sets sql.type and Parse prunes
            // and rewrites the object. Sharing one object would let the count type leak into the
            // select.
            int total = (int) Count((JObject) options.DeepClone());
            
            // Worked example with total 53, limit 25 and offset 25: prev is 0, next is 50, last is
            // (3 - 1) * 25 = 50, current page is 2 and page total is 3. On the last page the next
            // offset stays at the current one. The values computed with Math are doubles.
            return new JObject {
                {"offset", offset},
                {"limit", limit},
                {"total", total},
                {
                    "page", new JObject {
                        {
                            "offset", new JObject { 
                                {"first", 0}, 
                                {"prev", offset - limit > 0 ? offset - limit : 0},
                                {"next", offset + limit < total ? offset + limit : offset},
                                {"last", (Math.Ceiling((double) total / limit) - 1) * limit}
                            }
                        },
                        {"current", Math.Floor((double) offset / limit) + 1},
                        {"total", Math.Ceiling((double) total / limit)}
                    }
                },
                {
                    "data", Select((JObject) options.DeepClone())
                }
            };
        }
        

        public static JObject Parse(JObject options)
        {
            // Removes each entry in the values, wheres or orders arrays whose condition evaluates
            // false. Looping from the end keeps indexes valid while entries are removed.
            string[] arrays = { "values", "wheres", "orders" };
            JObject sql = (JObject) options["sql"];
            
            foreach (string key in arrays)
            {
                if (sql[key] != null && sql[key].Type == JTokenType.Array)
                {
                    JArray array = (JArray) sql[key];
        
                    for (int i = array.Count - 1; i >= 0; i--)
                    {
                        if (ParseCondition(array[i]["condition"]))
                        {
                            array.RemoveAt(i);
                        }
                    }
                }
            }
            
            // A wheres given as an object is dropped entirely when its conditional is false, or
            // when pruning leaves no rules.
            if (sql["wheres"] != null && sql["wheres"].Type == JTokenType.Object)
            {
                if (ParseCondition(sql["wheres"]["conditional"]))
                {
                    sql.Remove("wheres");
                }
                else
                {
                    JArray rules = (JArray) sql["wheres"]["rules"];

                    for (int i = rules.Count - 1; i >= 0; i--)
                    {
                        if (!FilterConditional(rules[i]))
                        {
                            rules.RemoveAt(i);
                        }
                    }

                    if (!sql["wheres"]["rules"].HasValues)
                    {
                        sql.Remove("wheres");
                    }
                }
            }

            // Removes query and params so that any values supplied in the options are not passed
            // on to Parser.Parse or to the builder.
            sql.Remove("query");
            sql.Remove("params");

            return Parser.Parse(options);
        }

        /// <summary>
        /// A rule with no rules list is a leaf and is always kept. A group is dropped when its
        /// conditional is false. Otherwise its children are pruned recursively in place, and the
        /// group survives only if at least one child remains.
        /// </summary>
        public static bool FilterConditional(JToken rule)
        {
            if (rule["rules"] == null)
            {
                return true;
            }

            if (ParseCondition(rule["conditional"]))
            {
                return false;
            }

            JArray rules = (JArray) rule["rules"];

            for (int i = rules.Count - 1; i >= 0; i--)
            {
                if (!FilterConditional(rules[i]))
                {
                    rules.RemoveAt(i);
                }
            }

            return rules.HasValues;
        }

        /// <summary>
        /// Returns true, meaning remove, only for a non-empty string whose evaluated value converts
        /// to false. A missing, non-string or empty condition keeps the entry.
        /// </summary>
        public static bool ParseCondition(JToken condition)
        {
            return (condition != null) && (condition.Type == JTokenType.String) && condition.ToString() != String.Empty && !Extensions.ToBool(Parser.Parse(condition));
        }
    }
}

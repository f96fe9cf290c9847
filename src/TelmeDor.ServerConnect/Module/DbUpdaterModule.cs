/*
 * Runs database writes described by JSON options. Insert, Update and Delete set sql.type, prune
 * the request with Parse and build the statement with SqlBuilder. Custom rewrites the placeholders
 * of a raw query, and Execute passes a query straight through. Parse removes entries whose
 * condition string evaluates false, and prunes where rule groups recursively, before Parser.Parse
 * handles the whole options object. When options.test is true, every entry point returns the query
 * and params instead of executing them.
 */
using System;
using System.Collections.Generic;

using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

using TelmeDor.ServerConnect.Database;


namespace TelmeDor.ServerConnect.Module {
	public static class DbUpdaterModule {
		[Option("connection", required = true)]
		[Option("sql", required = true)]
		public static JToken Insert(JObject options)
		{
			if (options["sql"]["table"] == null)
			{
				throw new Exception("sql.table option is required.");
			}
			// The type is written into options before Parse so that SqlBuilder knows which
			// statement to build; Update and Delete differ only in this value.
			options["sql"]["type"] = "insert";

			options = DbUpdaterModule.Parse(options);

			//run
			Connector connector = Connector.Get((string)options["connection"]);
            SqlBuilder sql = new SqlBuilder(connector.Helper, (JObject)options["sql"]);
			
			// With test set, the SqlBuilder output is returned for inspection and nothing is sent
			// to the connection.
			if (options["test"] != null && (bool)options["test"])
			{
				return new JObject {
					{ "query", sql.Query },
					{ "params", sql.Params }
				};
			}
			else
			{
				return connector.Execute(sql);
			}
		}

		[Option("sql", required = true)]
		[Option("connection", required = true)]
		public static JToken Update(JObject options)
		{
			if (options["sql"]["table"] == null)
			{
				throw new Exception("sql.table option is required.");
			}
			options["sql"]["type"] = "update";
			
			options = DbUpdaterModule.Parse(options);
			
			//run
			Connector connector = Connector.Get((string)options["connection"]);
			SqlBuilder sql = new SqlBuilder(connector.Helper, (JObject)options["sql"]);
			
			if (options["test"] != null && (bool)options["test"])
			{
				return new JObject {
					{ "query", sql.Query },
					{ "params", sql.Params }
				};
			}
			else
			{
				return connector.Execute(sql);
			}
		}

		[Option("sql", required = true)]
		[Option("connection", required = true)]
		public static JToken Delete(JObject options)
		{
			if (options["sql"]["table"] == null)
			{
				throw new Exception("sql.table option is required.");
			}
			options["sql"]["type"] = "delete";
			
			options = DbUpdaterModule.Parse(options);
			
			//run
			Connector connector = Connector.Get((string)options["connection"]);
			SqlBuilder sql = new SqlBuilder(connector.Helper, (JObject)options["sql"]);
			
			if (options["test"] != null && (bool)options["test"])
			{
				return new JObject {
					{ "query", sql.Query },
					{ "params", sql.Params }
				};
			}
			else
			{
				return connector.Execute(sql);
			}
		}
		
		[Option("sql", required = true)]
		[Option("connection", required = true)]
		public static JToken Custom(JObject options)
		{
			if (options["sql"]["query"] == null)
			{
				throw new Exception("sql.query option is required.");
			}
			if (options["sql"]["params"] == null)
			{
				throw new Exception("sql.params option is required.");
			}

			// Parser.Parse is called directly because DbUpdaterModule.Parse removes sql.query and
			// sql.params, which this method still needs.
			options = Parser.Parse(options);

			//run
			Connector connector = Connector.Get((string)options["connection"]);
            string queryString = (string)options["sql"]["query"];
            JArray parameters = new JArray();
			
			// Each :name, @name or ? token is replaced by a provider placeholder, and its value is
			// appended to parameters in token order. For example, "a = :x and b = ?" becomes "a =
			// @1 and b = @2" when isSql is true, or "a = ? and b = ?" otherwise.
			queryString = Regex.Replace(queryString, "([:@]\\w+|\\?)", (Match match) =>
			{
				String value = match.Value;
				if (value == "?")
				{
					// A ? takes the params entry at the current parameters count, so its position
					// also counts values already collected for named tokens.
					parameters.Add(options["sql"]["params"][parameters.Count]["value"]);
				}
				else
				{
					foreach (var parameter in options["sql"]["params"])
					{
						// Names are matched together with their prefix, so a param named ":x"
						// matches the token ":x" but not "@x", and the first match wins.
						if ((string)parameter["name"] == value)
						{
							parameters.Add(parameter["value"]);
							break;
						}
					}
				}
				
				if (!connector.Helper.isSql())
				{
					return "?";
				}
				else
				{
					return "@" + parameters.Count;
				}
			});

			if (options["test"] != null && (bool)options["test"])
			{
				return new JObject {
					{ "query", queryString },
					{ "params", parameters }
				};
			}
			else
			{
				return connector.Execute(queryString, parameters);
			}
		}
		
		
		[Option("connection", required = true)]
		[Option("query", required = true)]
		[Option("params", required = true)]
		public static JToken Execute(JObject options)
		{
			options = Parse(options);

			if (options["test"] != null && (bool)options["test"])
			{
				return new JObject {
					{ "query", options["query"] },
					{ "params", options["params"] }
				};
			}
			else
			{
				//run
                Connector connector = Connector.Get((string)options["connection"]);
				return connector.Execute((string)options["query"], (JArray)options["params"]);
			}
		}

		public static JObject Parse(JObject options)
		{
			string[] sqlOptionNames = new string[] { "values", "wheres", "orders" };
			JObject sql = (JObject)options["sql"];

			if (sql == null)
			{
				return Parser.Parse(options);
			}

			//check values, wheres & orders
			
			foreach (var name in sqlOptionNames)
			{
				// Entries of values, wheres and orders are removed, iterating backwards so indexes
				// stay valid, when their condition string evaluates false; a list given as
				// anything other than an array is left alone.
				if (sql[name] == null || sql[name].Type != JTokenType.Array)
				{
					continue;
				}
				
				JArray result = (JArray)sql[name];
				for (int i = result.Count - 1; i >= 0; i--)
				{
					if (ParseCondition(result[i]["condition"]))
					{
						result.RemoveAt(i);
					}
				}
			}
			
			//check rules

			if (sql["wheres"] != null && sql["wheres"].Type == JTokenType.Object)
			{
				// An object-form wheres holds a rule tree. A false top-level conditional drops the
				// whole clause; otherwise empty groups are pruned, and the clause is dropped once
				// no rules remain.
				if (ParseCondition(sql["wheres"]["conditional"]))
				{
					sql.Remove("wheres");
				}
				else
				{
					//clean up rules
					JArray rules = (JArray)sql["wheres"]["rules"];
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

			//cleanup
			sql.Remove("query");
			sql.Remove("params");
			
			return Parser.Parse(options);
		}
		
		/// <summary>
		/// Returns whether a rule stays. A leaf rule without a rules array is kept, a group is
		/// dropped when its conditional evaluates false, and otherwise a group is kept only if at
		/// least one child survives the same filtering.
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

			JArray rules = (JArray)rule["rules"];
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
		/// Returns true only for a non-empty string condition that Parser.Parse evaluates to false;
		/// a null, non-string or empty condition returns false, so the entry it guards is kept.
		/// </summary>
		public static bool ParseCondition(JToken condition)
		{
			return condition != null && 
				condition.Type == JTokenType.String && 
				condition.ToString() != string.Empty && 
				!Parser.Parse(condition).ToBool();
		}
	}
}

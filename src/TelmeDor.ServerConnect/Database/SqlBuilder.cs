/*
 * Turns a query description held in Json.NET tokens into SQL text plus an ordered list of bound
 * parameter values. Dialect details (identifier quoting, LIKE templates and escaping, string
 * concatenation, paging and placeholder style) are left to an IDatabaseType helper. The
 * description is loaded from a JObject by Parse or assembled through the chainable builder
 * methods, which only store tokens in the fields; nothing is rendered until Query or BuildQuery is
 * called. BuildQuery clears the parameter list and dispatches on the type to a Build method that
 * joins clause fragments left to right. Each fragment that needs a value appends it to the list
 * and emits a placeholder, so placeholder numbers follow their position in the text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;

namespace TelmeDor.ServerConnect.Database
{
    public class SqlBuilder
    {
        /// <summary>
        /// Dialect helper; every identifier quote, LIKE template, concatenation, paging wrapper and
        /// placeholder choice goes through it.
        /// </summary>
        private IDatabaseType helper;

        // Output
        private string query;
        /// <summary>
        /// Each read rebuilds the text from the current fields and starts a new Params list, so
        /// read Query first and read it again after any change.
        /// </summary>
        public string Query { get { return BuildQuery(); } }
        public JArray Params { get { return this.parameters; } }
        /// <summary>
        /// Lowercase name that BuildQuery matches exactly: "select", "count", "insert", "update" or
        /// "delete".
        /// </summary>
        public string Type { get { return this.type; } }

        // Properties
        private string type;
        /// <summary>
        /// Either a plain string name or an object with "name" and an optional "alias"; BuildFrom,
        /// BuildInsert and BuildUpdate accept both shapes.
        /// </summary>
        private JToken table;
        private bool distinct;

        private JArray joins;
        private JArray values;
        /// <summary>
        /// A JContainer because it holds either an array of where entries or one object rule tree
        /// with "condition" and "rules"; BuildWheres renders both.
        /// </summary>
        private JContainer wheres;
        private JArray groupBy;
        private JArray orders;

        private JArray columns;
        private JArray parameters;
        private JArray sortables;

        /// <summary>
        /// Offset and limit reach the text only through helper.LimitQuery in BuildSelect; count,
        /// insert, update and delete ignore them.
        /// </summary>
        private int offset;
        private int limit;

        /// <summary>
        /// Allowed lists that Keyword checks before caller-supplied words are written into the SQL
        /// text.
        /// </summary>
        private static readonly string[] Conditions = { "AND", "OR" };
        private static readonly string[] JoinTypes = { "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "LEFT OUTER", "RIGHT OUTER", "FULL OUTER" };
        private static readonly string[] Operations = { "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE", "NOT LIKE", "IN", "NOT IN", "BETWEEN", "NOT BETWEEN", "IS NULL", "IS NOT NULL" };

        #region SqlBuilder

        public SqlBuilder(IDatabaseType helper)
        {
            this.helper = helper;

            // Gives every field a default, so builder methods can add to the arrays right away.
            Reset();
        }

        public SqlBuilder(IDatabaseType helper, JObject sql)
        {
            this.helper = helper;

            // Reset clears the cached query text first; Parse then overwrites the other fields
            // from the description.
            Reset().Parse(sql);
        }

        // Misc. helpers

        public string QuoteIdentifier(string value)
        {
            // Quote each part of a table and column identifier separately
            string[] parts = value.Split('.');

            // For example "dbo.users" splits into "dbo" and "users", each quoted by the helper,
            // then rejoined with ".".
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Quote(parts[i]);
            }

            return string.Join(".", parts);
        }

        public string Quote(string value)
        {
            // A bare "*" is kept unquoted, so "t.*" becomes the quoted t followed by ".*".
            if (value == "*") return "*";
            return helper.QuoteIdentifier(value);
        }

        private static string Keyword(string value, string[] allowed)
        {
            // Whitespace runs collapse and case is raised before the lookup, e.g. " left   outer "
            // becomes "LEFT OUTER" and passes; a null value becomes "" and throws.
            string str = Regex.Replace((value ?? "").Trim(), @"\s+", " ").ToUpper();
            if (Array.IndexOf(allowed, str) < 0) throw new Exception("Unsupported sql keyword " + str);
            return str;
        }

        private static string Aggregate(string value)
        {
            string str = (value ?? "").Trim();
            // Only a bare identifier is accepted, e.g. "SUM" passes while "SUM(x)" or "COUNT *"
            // throws.
            if (!Regex.IsMatch(str, @"^[A-Za-z_][A-Za-z0-9_]*$")) throw new Exception("Unsupported sql aggregate " + str);
            return str;
        }

        public SqlBuilder Reset()
        {
            this.query = null;

            this.type = "select";
            this.table = new JValue("");
            this.distinct = false;

            this.joins = new JArray();
            this.values = new JArray();
            this.wheres = new JArray();
            this.groupBy = new JArray();
            this.orders = new JArray();

            this.columns = new JArray();
            this.parameters = new JArray();
            this.sortables = new JArray();

            this.offset = 0;
            this.limit = 0;

            return this;
        }

        public SqlBuilder Parse(JObject sql)
        {
            // Every key is optional and falls back to the same default Reset uses; a key present
            // with the wrong shape, such as "joins" given as an object, makes its cast throw.
            this.type = (string)sql["type"] ?? "select";
            this.table = sql["table"] ?? new JValue("");
            this.distinct = sql["distinct"] != null ? (bool)sql["distinct"] : false;

            this.joins = sql["joins"] != null ? (JArray)sql["joins"] : new JArray();
            this.values = sql["values"] != null ? (JArray)sql["values"] : new JArray();
            this.wheres = sql["wheres"] != null ? (JContainer)sql["wheres"] : new JArray();
            this.groupBy = sql["groupBy"] != null ? (JArray)sql["groupBy"] : new JArray();
            this.orders = sql["orders"] != null ? (JArray)sql["orders"] : new JArray();

            this.columns = sql["columns"] != null ? (JArray)sql["columns"] : new JArray();
            // These params are replaced by the fresh list each BuildQuery starts.
            this.parameters = sql["params"] != null ? (JArray)sql["params"] : new JArray();
            this.sortables = sql["sortables"] != null ? (JArray)sql["sortables"] : new JArray();

            this.offset = (int?)sql["offset"] ?? 0;
            this.limit = (int?)sql["limit"] ?? 0;

            // remove values, wheres and orders with condition = false
            this.values = this.values.Filter(o => o["condition"] == null || o["condition"].ToBool());

            // Only the array form of wheres is filtered; an object rule tree is kept whole.
            if (this.wheres.Type == JTokenType.Array)
            {
                this.wheres = ((JArray)this.wheres).Filter(o => o["condition"] == null || o["condition"].ToBool());
            }

            this.orders = this.orders.Filter(o => o["condition"] == null || o["condition"].ToBool());

            return this;
        }

        #endregion

        #region Builder methods

        public SqlBuilder Select()
        {
            this.type = "select";

            return this;
        }

        /// <summary>
        /// Array tokens take the Concat branch; other tokens, a name string or a column object as
        /// BuildColumn reads it, are added one by one.
        /// </summary>
        public SqlBuilder Select(params JToken[] columns)
        {
            this.type = "select";

            if (columns != null)
            {
                foreach (JToken column in columns)
                {
                    if (column.Type == JTokenType.Array)
                    {
                        this.columns.Concat((JArray)column);
                    }
                    else
                    {
                        this.columns.Add(column);
                    }
                }
            }

            return this;
        }

        public SqlBuilder Select(params string[] columns)
        {
            // The names arrive as one JArray token, so the JToken overload handles them in its
            // array branch.
            return Select(new JArray(columns));
        }

        public SqlBuilder Count()
        {
            this.type = "count";

            return this;
        }

        /// <summary>
        /// Each entry is an object with "column", "value" and an optional "type", read by
        /// BuildColumn and BuildParameter; the array replaces any earlier values.
        /// </summary>
        public SqlBuilder Insert(JArray values)
        {
            this.type = "insert";

            this.values = values;

            return this;
        }

        /// <summary>
        /// Entries have the same shape as for Insert; BuildSet pairs each column with its
        /// placeholder.
        /// </summary>
        public SqlBuilder Update(JArray values)
        {
            this.type = "update";

            this.values = values;

            return this;
        }

        public SqlBuilder Delete()
        {
            this.type = "delete";

            return this;
        }

        public string From()
        {
            return (string)this.table;
        }

        public SqlBuilder From(string table)
        {
            this.table = new JValue(table);

            return this;
        }

        public SqlBuilder From(JToken table)
        {
            this.table = table;

            return this;
        }

        public SqlBuilder Join(JObject join)
        {
            this.joins.Add(join);

            return this;
        }

        /// <summary>
        /// For example Join("orders", "users.id", "=", "orders.user_id") renders "INNER JOIN" plus
        /// the quoted orders table, then "ON" users.id "=" orders.user_id, each part quoted.
        /// </summary>
        public SqlBuilder Join(string table, string column, string op, string value)
        {
            JObject join = new JObject();
            join.Add("table", table);
            join.Add("column", column);
            join.Add("operator", op);
            join.Add("value", value);
            // An inner join on the one clause that compares the column with the value's column.
            join.Add("type", "INNER");
            // The value is wrapped as {"column": value}, so BuildParameter renders it as a quoted
            // column and binds nothing.
            join.Add("clauses", new JArray(new JObject { { "column", column }, { "operator", op }, { "value", new JObject { { "column", value } } } }));

            return Join(join);
        }

        public SqlBuilder Where(JObject where)
        {
            this.wheres.Add(where);

            return this;
        }

        /// <summary>
        /// JToken.FromObject lets column be a name or an object with column, table or aggregate
        /// keys, and value a scalar, an array for IN or BETWEEN, or {"column": ...} for a column
        /// comparison.
        /// </summary>
        public SqlBuilder Where(object column, string op, object value, string b)
        {
            JObject where = new JObject();
            where.Add("column", JToken.FromObject(column));
            where.Add("operator", op);
            where.Add("value", JToken.FromObject(value));
            where.Add("bool", b);

            return Where(where);
        }

        public SqlBuilder Where(object column, string op, object value)
        {
            return Where(column, op, value, "AND");
        }

        public SqlBuilder AndWhere(object column, string op, object value)
        {
            return Where(column, op, value, "AND");
        }

        public SqlBuilder OrWhere(object column, string op, object value)
        {
            return Where(column, op, value, "OR");
        }

        public SqlBuilder OrderBy(JObject order)
        {
            this.orders.Add(order);

            return this;
        }

        /// <summary>
        /// A direction other than ASC or DESC, in any case, is dropped when the order is rendered.
        /// </summary>
        public SqlBuilder OrderBy(string column, string dir)
        {
            JObject order = new JObject();
            order.Add("column", column);
            order.Add("direction", dir);

            return OrderBy(order);
        }

        public SqlBuilder OrderBy(string column)
        {
            return OrderBy(column, "ASC");
        }

        public SqlBuilder Distinct()
        {
            this.distinct = true;

            return this;
        }

        public SqlBuilder Offset(int offset)
        {
            this.offset = offset;

            return this;
        }

        public SqlBuilder Limit(int limit)
        {
            this.limit = limit;

            return this;
        }

        #endregion

        #region Query builders

        public string BuildQuery()
        {
            // Both are cleared so repeated builds do not add the same values twice.
            this.query = null;
            this.parameters = new JArray();

            switch (this.type)
            {
                case "select":
                    return BuildSelect();

                case "count":
                    return BuildCount();

                case "insert":
                    return BuildInsert();

                case "update":
                    return BuildUpdate();

                case "delete":
                    return BuildDelete();
            }

            // Any other type string, including a differently cased one, ends here.
            throw new Exception("Unknown sql type " + this.type);
        }

        private string BuildSelect()
        {
            this.query = "SELECT ";

            if (this.distinct)
            {
                this.query += "DISTINCT ";
            }

            this.query += BuildColumns(this.columns);
            this.query += BuildFrom();
            this.query += BuildJoins();
            this.query += BuildWheres(this.wheres);
            this.query += BuildGroupBy();
            this.query += BuildOrders();

            // Clauses follow SQL order; the helper then adds paging, and with offset and limit
            // both 0 it receives them as they are.
            return this.query = helper.LimitQuery(this.query, this.offset, this.limit);
        }

        private string BuildCount()
        {
            // The full select, without ORDER BY and paging, becomes a derived table aliased t, so
            // the result is one row with a Total column.
            this.query = "SELECT COUNT(*) AS Total FROM (";
            this.query += "SELECT ";

            if (this.distinct)
            {
                this.query += "DISTINCT ";
            }

            this.query += BuildColumns(this.columns);
            this.query += BuildFrom();
            this.query += BuildJoins();
            this.query += BuildWheres(this.wheres);
            this.query += BuildGroupBy();

            return this.query += ") AS t";
        }

        private string BuildInsert()
        {
            this.query = "INSERT INTO";
            // The table's "name" is used when it is an object, otherwise the string itself.
            this.query += " " + QuoteIdentifier(
                this.table.Type == JTokenType.Object && this.table["name"] != null
                ? (string)this.table["name"]
                : (string)this.table
                );
            // Column list and VALUES list walk the same array in the same order, e.g.
            // [{column:"name",value:"x"},{column:"age",value:3}] gives quoted name, age and VALUES
            // (@1, @2).
            this.query += " (" + BuildColumns(this.values) + ")";
            this.query += " VALUES (" + BuildParameters(this.values) + ")";

            return this.query;
        }

        private string BuildUpdate()
        {
            this.query = "UPDATE";
            this.query += " " + QuoteIdentifier(
                this.table.Type == JTokenType.Object && this.table["name"] != null
                ? (string)this.table["name"]
                : (string)this.table);
            // SET placeholders are numbered before WHERE placeholders because SET is built first.
            this.query += BuildSet();
            this.query += BuildWheres(this.wheres);

            return this.query;
        }

        private string BuildDelete()
        {
            this.query = "DELETE";
            // BuildFrom supplies " FROM table"; joins are not rendered for a delete.
            this.query += BuildFrom();
            this.query += BuildWheres(this.wheres);

            return this.query;
        }

        #region Queries parts

        private string BuildColumns(JArray columns)
        {
            // An empty list selects "*".
            return columns.HasValues ? columns.Map(BuildColumn).Join(", ") : "*";
        }

        /// <summary>
        /// For example {aggregate:"SUM", distinct:true, table:"o", column:"price", alias:"s"} with
        /// joins present gives SUM(DISTINCT o.price) AS s, each identifier quoted.
        /// </summary>
        private JToken BuildColumn(JToken column)
        {
            if (column.Type == JTokenType.Object)
            {
                string pref = "";
                string suff = "";

                if (column["aggregate"] != null)
                {
                    pref += Aggregate((string)column["aggregate"]) + "(";

                    if (column["distinct"] != null && (bool)column["distinct"])
                    {
                        pref += "DISTINCT ";
                    }

                    suff += ")";
                }

                // The table qualifier is written only when the query has joins.
                if (this.joins.HasValues && column["table"] != null)
                {
                    pref += QuoteIdentifier((string)column["table"]) + ".";
                }

                if (column["alias"] != null)
                {
                    suff += " AS " + QuoteIdentifier((string)column["alias"]);
                }

                // A "*" column stays bare, so a qualified one reads as the quoted table followed
                // by ".*".
                return pref + ((string)column["column"] == "*"
                    ? "*"
                    : QuoteIdentifier((string)column["column"])) + suff;
            }
            else
            {
                return QuoteIdentifier((string)column);
            }
        }

        private string BuildFrom()
        {
            // A string table is quoted directly; an object supplies "name" and an optional
            // "alias".
            if (this.table.Type == JTokenType.String)
            {
                return " FROM " + QuoteIdentifier((string)this.table);
            }

            return " FROM " + QuoteIdentifier((string)this.table["name"])
                + (this.table["alias"] != null ? " AS " + QuoteIdentifier((string)this.table["alias"]) : "");
        }

        private string BuildJoins()
        {
            return this.joins.HasValues ? " " + this.joins.Map(BuildJoin).Join(" ") : "";
        }

        private JToken BuildJoin(JToken join)
        {
            // Clauses render as a where list whose "WHERE" is replaced by "ON"; with no clauses
            // BuildWheres returns "" and no ON is written, as a CROSS join needs.
            return Keyword((string)join["type"], JoinTypes) + " JOIN " + QuoteIdentifier((string)join["table"])
                + (join["alias"] != null ? " AS " + QuoteIdentifier((string)join["alias"]) : "")
                + BuildWheres(join["clauses"]).Replace("WHERE", "ON");
        }

        private string BuildSet()
        {
            // One "column = placeholder" pair per value entry, in array order.
            return " SET " + this.values.Map(BuildSetValue).Join(", ");
        }

        private JToken BuildSetValue(JToken value)
        {
            return BuildColumn(value) + " = " + BuildParameter(value);
        }

        private string BuildWheres(JToken wheres)
        {
            if (wheres.HasValues)
            {
                if (wheres.Type == JTokenType.Array)
                {
                    // Every entry starts with its AND or OR, and the regex strips the first one,
                    // e.g. "AND a = @1 OR b = @2" becomes "WHERE a = @1 OR b = @2".
                    return " WHERE " + Regex.Replace(((JArray)wheres).Map(BuildWhere).Join(" "), @"^(AND|OR)\s+", "");
                }

                if (wheres.Type == JTokenType.Object)
                {
                    // Top-level rules are joined by the checked condition without outer
                    // parentheses; nested groups get theirs from BuildRule.
                    return " WHERE " + ((JArray)wheres["rules"]).Map(BuildRule).Join(" " + Keyword((string)wheres["condition"], Conditions) + " ");
                }
            }

            return "";
        }

        private JToken BuildWhere(JToken where)
        {
            where["operator"] = ((string)where["operator"]).ToUpper();

            // An entry without "bool" joins with AND.
            string str = Keyword((string)where["bool"] ?? "AND", Conditions) + " ";

            switch ((string)where["operator"])
            {
                case "=":
                case "<>":
                case "!=":
                case "LIKE":
                case "NOT LIKE":
                case "<":
                case ">":
                case "<=":
                case ">=":
                    // Comparison operators bind one placeholder.
                    str += BuildColumn(where);
                    str += " " + where["operator"] + " ";
                    str += BuildParameter(where);
                    break;

                case "IN":
                case "NOT IN":
                    str += BuildColumn(where);
                    str += " " + where["operator"] + " ";
                    // BuildParameters expands an array value, e.g. [1,2,3] gives "(@1, @2, @3)".
                    str += "(" + BuildParameters(where) + ")";
                    break;

                case "IS NULL":
                case "IS NOT NULL":
                    // Null tests bind no value.
                    str += BuildColumn(where);
                    str += " " + where["operator"];
                    break;

                case "BETWEEN":
                case "NOT BETWEEN":
                    str += BuildColumn(where);
                    str += " " + where["operator"] + " ";
                    // A two-element value such as [1,10] gives "@1 AND @2".
                    str += BuildParameters(where, " AND ");
                    break;

                case "STARTS WITH":
                case "NOT STARTS WITH":
                case "ENDS WITH":
                case "NOT ENDS WITH":
                case "CONTAINS":
                case "NOT CONTAINS":
                    // FormatLike returns a template with {column} and {value}; the column is
                    // substituted first, then the placeholder for the escaped value.
                    str += helper.FormatLike(((string)where["operator"]));
                    str = str.Replace("{column}", (string)BuildColumn(where));
                    str = str.Replace("{value}", (string)BuildLikeParameter(where));
                    break;
            }

            return str;
        }

        /// <summary>
        /// Renders a rule tree: a node with "condition" is a parenthesised group of its "rules", a
        /// node with "operator" is one comparison, and a node with neither gives "".
        /// </summary>
        private JToken BuildRule(JToken rule)
        {
            string str = "";

            if (rule["condition"] != null)
            {
                return "(" + ((JArray)rule["rules"]).Map(BuildRule).Join(" " + Keyword((string)rule["condition"], Conditions) + " ") + ")";
            }

            if (rule["operator"] != null)
            {
                string parameters = "";

                switch((string)rule["operator"])
                {
                    // Between forms bind two placeholders joined by AND.
                    case "between":
                    case "not_between":
                        parameters = " " + BuildParameters(rule, " AND ");
                        break;

                    case "in":
                    case "not_in":
                        // In forms bind one placeholder per array element, inside parentheses.
                        parameters = " (" + BuildParameters(rule) + ")";
                        break;

                    case "is_null":
                    case "is_not_null":
                        break;

                    default:
                        // the dialect's ESCAPE clause, as its FormatLike writes it
                        string escape = Regex.Match(helper.FormatLike("CONTAINS"), " ESCAPE .*$").Value;

                        switch ((string)rule["operator"])
                        {
                            case "begins_with":
                            case "not_begins_with":
                                // The escaped value is concatenated with a '%' literal in SQL,
                                // e.g. begins_with with "ab" binds "ab" and matches "ab" followed
                                // by anything.
                                parameters = " " + helper.ConcatExpression(new string[] { (string)BuildLikeParameter(rule), "'%'" }) + escape;
                                break;

                            case "ends_with":
                            case "not_ends_with":
                                parameters = " " + helper.ConcatExpression(new string[] { "'%'", (string)BuildLikeParameter(rule) }) + escape;
                                break;

                            case "contains":
                            case "not_contains":
                                parameters = " " + helper.ConcatExpression(new string[] { "'%'", (string)BuildLikeParameter(rule), "'%'" }) + escape;
                                break;

                            default:
                                // Other operators bind the value as one plain placeholder.
                                parameters = (string)BuildParameter(rule);
                                break;
                        }

                        break;
                }

                // The column comes from "data" when the rule has it, otherwise from the rule
                // itself.
                str += BuildColumn(rule["data"] != null ? rule["data"] : rule);
                // The SQL operator text comes from "operation", checked against Operations, while
                // "operator" only chose the value shape.
                str += " " + Keyword((string)rule["operation"], Operations);
                str += parameters;
            }

            return str;
        }

        private string BuildGroupBy()
        {
            return this.groupBy.HasValues ? " GROUP BY " + this.groupBy.Map(BuildColumn).Join(", ") : "";
        }

        private string BuildOrders()
        {
            return this.orders.HasValues ? " ORDER BY " + this.orders.Map(BuildOrder).Join(", ") : "";
        }

        private JToken BuildOrder(JToken order)
        {
            if (order.Type == JTokenType.Object)
            {
                // Direction is trimmed and uppercased; anything but ASC or DESC is left out,
                // giving the database's default order.
                string direction = order["direction"] != null ? order["direction"].ToString().Trim().ToUpper() : "";
                return BuildColumn(order) + (direction == "ASC" || direction == "DESC" ? " " + direction : "");
            }
            else
            {
                return BuildColumn(order);
            }
        }

        private string BuildParameters(JToken parameters)
        {
            return BuildParameters(parameters, ", ");
        }

        private string BuildParameters(JToken parameters, string separator)
        {
            // A single where or rule object becomes an array: with value [5,9] it yields two
            // clones whose values are 5 and 9, each bound separately.
            if (parameters.Type != JTokenType.Array)
            {
                JArray newParams = new JArray();

                if (parameters["value"].Type == JTokenType.Array)
                {
                    for (int i = 0; i < ((JArray)parameters["value"]).Count; i++)
                    {
                        JToken o = parameters.DeepClone();
                        o["value"] = parameters["value"][i];
                        newParams.Add(o);
                    }
                }
                else
                {
                    // A scalar value yields one clone, hence one placeholder.
                    newParams.Add(parameters.DeepClone());
                }

                parameters = newParams;
            }

            // An array input, such as the insert values, binds each entry in order.
            return ((JArray)parameters).Map(BuildParameter).Join(separator);
        }

        /// <summary>A LIKE value, escaped as the dialect's EscapeLike does, as a parameter.</summary>
        private JToken BuildLikeParameter(JToken parameter)
        {
            // The clone keeps the caller's token unescaped; non-string values pass unchanged.
            parameter = parameter.DeepClone();
            if (parameter["value"].Type == JTokenType.String)
            {
                parameter["value"] = helper.EscapeLike((string)parameter["value"]);
            }

            return BuildParameter(parameter);
        }

        private JToken BuildParameter(JToken parameter)
        {
            // A value of the form {"column": ...} renders as a column reference and adds no
            // parameter.
            if (parameter["value"].Type == JTokenType.Object && parameter["value"]["column"] != null)
            {
                return BuildColumn(parameter["value"]);
            }
            else
            {
                // Type "object" binds the value's JSON text instead of the token.
                if ((string)parameter["type"] == "object")
                {
                    this.parameters.Add(parameter["value"].ToString());
                }
                else
                {
                    this.parameters.Add(parameter["value"]);
                }

                // Placeholders count from 1 after each add, so the third bound value renders as
                // "@3"; dialects that are not SQL get positional "?".
                return helper.isSql() ? "@" + this.parameters.Count : "?";
            }
        }

        #endregion

        #endregion
    }
}

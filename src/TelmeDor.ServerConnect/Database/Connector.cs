/*
 * Keeps named database connectors for the current web request and runs SQL through them, returning
 * results as JSON. Get reuses a connector stored in HttpContext.Current.Items or builds one from
 * the "Connections/<name>" action's options, and the constructor splits the
 * "provider:connectionString" DSN and picks a dialect helper by server type. Each Execute call
 * opens its own connection, builds a provider-specific command with positional @1, @2 parameters,
 * turns the rows or counts into JSON, and disposes the connection before returning. GetSchemas is
 * a separate static handler that reads a DSN and the requested catalogs from the query string and
 * writes table, view, procedure and column metadata to the response as JSON.
 */
#pragma warning disable 1573, 1591
using System;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect;

namespace TelmeDor.ServerConnect.Database {
  /// <summary>
  /// 数据库连接管理类
  /// </summary>
  public class Connector {
    /// <summary>
    /// Set once by the constructor and never changed afterwards, so every connection and command
    /// from one connector uses the same provider and connection string.
    /// </summary>
    private string connectionString = null;
    private string provider = null;
    private IDatabaseType helper = null;

    /// <summary>
    /// Splits at the first colon only, so colons inside the connection string are kept:
    /// "sql:Server=a;Database=b" gives provider "sql" and connectionString "Server=a;Database=b".
    /// </summary>
    private Connector(string serverType, string dsn)
    {
      // parse provider and connection string from "provider:connectionString".
      int pos = dsn.IndexOf(":");
      if (pos == -1) App.Error("Missing provider in connection string '{0}'", dsn);
      provider = dsn.Substring(0, pos);
      connectionString = dsn.Substring(pos + 1);


      // The dialect helper is chosen by serverType, separately from the ADO.NET provider, which is
      // also handed to it; an unknown server type throws, so no connector is created or stored.
      switch (serverType)
      {
        case "mssql":
          helper = new MsSql(provider);
          break;
        case "mysql":
          helper = new MySql(provider);
          break;
        case "access":
          helper = new Access(provider);
          break;
        default:
          throw new Exception("Server " + serverType + " is not supported");
      }
    }

    /// <summary>
    /// Gives callers the dialect rules (LIKE templates, identifier quoting, paging, identity
    /// lookup) that match this connector's server type.
    /// </summary>
    public IDatabaseType Helper
    {
      get
      {
        return this.helper;
      }
    }

    /// <summary>
    /// 创建一个数据库连接
    /// </summary>
    /// <param name="name">指定的数据库连接名称，该名称是一个全局唯一的数据库连接管理ID</param>
    /// <param name="serverType">指定的数据库类型</param>
    /// <param name="dsn">数据库连接的DSN信息</param>
    public static void Create(string name, string serverType, string dsn) {
      // Items lives only for the current request, so connectors are rebuilt on each request;
      // creating the same name twice replaces the earlier connector.
      HttpContext.Current.Items["__connector__" + name] = new Connector(serverType, dsn);
    }

    /// <summary>
    /// 获取对应的数据库连接
    /// </summary>
    /// <param name="name">数据库连接名称，该名称是一个全局唯一的数据库连接管理ID</param>
    /// <returns>所创建的数据库连接操作类对象</returns>
    public static Connector Get(string name) {
      // A connector not yet in Items is built from the action's options.server and
      // options.connectionString, stored by Create, and read back from Items, so later calls in
      // the same request reuse it.
      Connector connector = (Connector)HttpContext.Current.Items["__connector__" + name];
      if (connector == null) {
        string actionPath = "Connections/" + name;
        if (App.Current.ExistsAction(actionPath)) {
          JToken info = App.Current.LoadAction(actionPath);
          Create(name, (string)info["options"]["server"], (string)info["options"]["connectionString"]);
          connector = (Connector)HttpContext.Current.Items["__connector__" + name];
        } else {
          throw new Exception("Connection " + name + " is not found in the current context");
        }
      }
      return connector;
    }

    /// <summary>
    /// 创建一个数据库连接实例
    /// </summary>
    /// <returns>返回一个数据库连接对象</returns>
    public IDbConnection CreateConnection() {
      // Each call returns a new, unopened connection; the caller must open and dispose it.
      return CreateConnection(provider, connectionString);
    }

    /// <summary>
    /// Only "sql", "ole" and "odbc" are recognised; any other provider string throws before a
    /// connection exists.
    /// </summary>
    public static IDbConnection CreateConnection(string provider, string connectionString) {
      switch (provider) {
        case "sql":
          return new SqlConnection(connectionString);
        case "ole":
          return new OleDbConnection(connectionString);
        case "odbc":
          return new OdbcConnection(connectionString);
        default:
          throw new Exception("Database provider " + provider + " is not supported");
      }
    }

    /// <summary>
    /// 创建一个查询命令
    /// </summary>
    /// <param name="query">查询的SQL语句</param>
    /// <param name="parameters">执行的参数</param>
    /// <param name="connection">一个数据库的连接实例</param>
    public IDbCommand CreateCommand(string query, JArray parameters, IDbConnection connection) {
      // The connection is cast to the provider's own connection class, so passing a connection of
      // another provider throws InvalidCastException.
      IDbCommand ret;
      switch (provider) {
        case "sql":
          ret = new SqlCommand(query, (SqlConnection)connection);
          break;
        case "ole":
          ret = new OleDbCommand(query, (OleDbConnection)connection);
          break;
        case "odbc":
          ret = new OdbcCommand(query, (OdbcConnection)connection);
          break;
        default:
          throw new Exception("Database provider " + provider + " is not supported");
      }
      // Parameters are named by position: [5, null] becomes @1 = 5 and @2 = DBNull.Value. Each
      // element must be a JValue, so an object or array element fails the cast.
      if (parameters.HasValues) {
        for (int i = 0; i < parameters.Count; ++i) {
          IDbDataParameter p = ret.CreateParameter();
          p.ParameterName = "@" + (i + 1).ToString();
          p.Value = ((JValue)parameters[i]).Value ?? DBNull.Value;
          ret.Parameters.Add(p);
        }
      }
      return ret;
    }

    /// <summary>
    /// 执行指定的查询命令
    /// </summary>
    /// <param name="sql">查询命令对象</param>
    /// <returns>查询产生的结果</returns>
    public JToken Execute(SqlBuilder sql) {
      // Result depends on sql.Type: a number for "count", an array of row objects for "select", an
      // object with "affected" (and "identity" on insert) for writes, and null for any other type.
      JToken ret = null;

      using (IDbConnection connection = this.CreateConnection()) {
        connection.Open();
        using (IDbCommand command = CreateCommand(sql.Query, sql.Params, connection)) {
          switch (sql.Type) {
            case "count":
              // A null scalar, as when the query yields no row, is reported as 0.
              ret = command.ExecuteScalar() != null
                ? JToken.FromObject(command.ExecuteScalar())
                : new JValue(0L);
              break;
            case "select":
              JArray rows = new JArray();
              using (IDataReader reader = command.ExecuteReader()) {
                while (reader.Read()) {
                  JObject row = new JObject();
                  for (int i = 0; i < reader.FieldCount; ++i) {
                    // Each row becomes an object keyed by column name, with DBNull mapped to JSON
                    // null; if two columns share a name, the later one overwrites the earlier.
                    row[reader.GetName(i)] = !reader.IsDBNull(i)
                      ? JToken.FromObject(reader[i])
                      : JValue.CreateNull();
                  }
                  rows.Add(row);
                }
              }
              ret = rows;
              break;
            case "insert":
            case "update":
            case "delete":
              ret = new JObject();
              // The identity is read on the same still-open connection right after the insert,
              // because @@IDENTITY and LAST_INSERT_ID() report the last value generated in that
              // session only.
              ret["affected"] = command.ExecuteNonQuery();
              if (sql.Type == "insert")
              {
                ret["identity"] = JToken.FromObject( this.helper.GetIdentity(connection) );
              }
              break;
          }
        }
      }

      return ret;
    }

    /// <summary>
    /// Always runs the query as a reader and returns an array of row objects (empty when no rows),
    /// whatever the statement type; unlike the "select" case, values go straight to
    /// JToken.FromObject with no DBNull check.
    /// </summary>
    public JToken Execute(string query, JArray parameters)
    {
      JToken ret = null;

      using (IDbConnection connection = this.CreateConnection())
      {
        connection.Open();
        using (IDbCommand command = CreateCommand(query, parameters, connection))
        {
          JArray rows = new JArray();
          using (IDataReader reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              JObject row = new JObject();
              for (int i = 0; i < reader.FieldCount; ++i)
              {
                row[reader.GetName(i)] = JToken.FromObject(reader[i]);
              }
              rows.Add(row);
            }
          }
          ret = rows;
        }
      }

      return ret;
    }

    /// <summary>
    /// 获取数据结构
    /// </summary>
    public static void GetSchemas()
    {
      // Input comes from the query string: a "provider:dsn" connection string and one or more
      // schema[] catalog names; a missing value gets a 400 status and a message.
      string connectionString = App.Request.QueryString["connectionString"];
      string[] catalogs = App.Request.QueryString.GetValues("schema[]");

      if (string.IsNullOrEmpty(connectionString))
      {
        App.Response.StatusCode = 400;
        App.Response.Write("Connection String is required!");
        App.Response.End();
      }

      if (catalogs == null)
      {
        App.Response.StatusCode = 400;
        App.Response.Write("Schema is required!");
        App.Response.End();
      }

      // parse provider and connection string from "provider:connectionString".
      int pos = connectionString.IndexOf(":");
      if (pos == -1) App.Error("Missing provider in connection string '{0}'", connectionString);
      string provider = connectionString.Substring(0, pos);
      // |DataDirectory| in the DSN is replaced with the mapped ~/App_Data/ folder, so a file path
      // there can be given relative to the site.
      string dsn = connectionString.Substring(pos + 1).Replace("|DataDirectory|", App.Server.MapPath("~/App_Data/"));

      JObject schemas = new JObject();

      // Cast to DbConnection because GetSchema is defined there; SqlConnection, OleDbConnection
      // and OdbcConnection all derive from it.
      using (DbConnection connection = (DbConnection)Connector.CreateConnection(provider, dsn))
      {
        connection.Open();
        // Each catalog name writes its own key in the result; unknown names are ignored, and
        // repeated names overwrite the earlier entry.
        foreach (string catalog in catalogs)
        {
          switch (catalog)
          {
            case "tables":
              schemas["allTables"] = connection.GetSchema("Tables").ToJArray().Map(delegate(JToken o) { return o["TABLE_NAME"]; });
              break;
            case "views":
              schemas["allViews"] = connection.GetSchema("Views").ToJArray().Map(delegate(JToken o) { return o["TABLE_NAME"]; });
              break;
            case "procs":
              // Procedure names are taken from ROUTINE_NAME, falling back to PROCEDURE_NAME when
              // the row has no such key, since providers name this column differently.
              schemas["allProcs"] = connection.GetSchema("Procedures").ToJArray().Map(delegate(JToken o) { return o["ROUTINE_NAME"] ?? o["PROCEDURE_NAME"]; });
              break;
            case "columns":
              // Groups column names by table: rows (Orders, Id), (Orders, Total), (Items, Id) give
              // {"Orders": ["Id", "Total"], "Items": ["Id"]}.
              schemas["allColumns"] = new JObject();
              foreach (JToken column in connection.GetSchema("Columns").ToJArray())
              {
                string tableName = (string)column["TABLE_NAME"];
                string columnName = (string)column["COLUMN_NAME"];
                if (schemas["allColumns"][tableName] == null)
                {
                  schemas["allColumns"][tableName] = new JArray();
                }
                ((JArray)schemas["allColumns"][tableName]).Add(columnName);
              }
              break;

            case "db":
              schemas["db"] = new JObject();
              schemas["db"]["tables"] = connection.GetSchema("Tables").ToJArray().Map(delegate(JToken o) { return o["TABLE_NAME"]; });
              schemas["db"]["views"] = connection.GetSchema("Views").ToJArray().Map(delegate(JToken o) { return o["TABLE_NAME"]; });
              schemas["db"]["procs"] = connection.GetSchema("Procedures").ToJArray().Map(delegate(JToken o) { return o["ROUTINE_NAME"] ?? o["PROCEDURE_NAME"]; });
              break;
            case "table":
              schemas["tables"] = new JObject();
              // With no table[] values, continue moves on to the next catalog and leaves "tables"
              // as an empty object.
              string[] tables = App.Request.QueryString.GetValues("table[]");
              if (tables == null) continue;
              foreach (string table in tables)
              {
                schemas["tables"][table] = new JObject();
                schemas["tables"][table]["columns"] = new JObject();
                schemas["tables"][table]["keys"] = new JObject();

                // The restriction array filters on its third entry, the table name, leaving
                // catalog and schema unrestricted.
                foreach (JToken column in connection.GetSchema("Columns", new string[] { null, null, table }).ToJArray())
                {
                  JObject c = new JObject();
                  // DATA_TYPE is the fallback; a non-null TYPE_NAME replaces it. Size likewise
                  // prefers CHARACTER_MAXIMUM_LENGTH over COLUMN_SIZE, as providers return
                  // different column sets.
                  c["type"] = column["DATA_TYPE"];
                  if (column["TYPE_NAME"] != null && column["TYPE_NAME"].Type != JTokenType.Null)
                  {
                    c["type"] = column["TYPE_NAME"];
                  }
                  if (column["CHARACTER_MAXIMUM_LENGTH"] != null && column["CHARACTER_MAXIMUM_LENGTH"].Type != JTokenType.Null)
                  {
                    c["size"] = column["CHARACTER_MAXIMUM_LENGTH"];
                  }
                  else if (column["COLUMN_SIZE"] != null && column["COLUMN_SIZE"].Type != JTokenType.Null)
                  {
                    c["size"] = column["COLUMN_SIZE"];
                  }
                  // A nullable column is flagged by IS_NULLABLE as the string "YES" or boolean
                  // true, or else by a true NULLABLE; non-nullable columns get no "nullable" key
                  // at all rather than false.
                  if (column["IS_NULLABLE"] != null) {
                    if(column["IS_NULLABLE"].Type == JTokenType.String && (string)column["IS_NULLABLE"] == "YES")
                    {
                      c["nullable"] = true;
                    }
                    if (column["IS_NULLABLE"].Type == JTokenType.Boolean && (bool)column["IS_NULLABLE"] == true)
                    {
                      c["nullable"] = true;
                    }
                  }
                  else if (column["NULLABLE"] != null && (bool)column["NULLABLE"] == true)
                  {
                    c["nullable"] = true;
                  }
                  // The default value comes from COLUMN_DEFAULT, or COLUMN_DEF when that is absent
                  // or null.
                  if (column["COLUMN_DEFAULT"] != null && column["COLUMN_DEFAULT"].Type != JTokenType.Null)
                  {
                    c["defaultValue"] = column["COLUMN_DEFAULT"];
                  }
                  else if (column["COLUMN_DEF"] != null && column["COLUMN_DEF"].Type != JTokenType.Null)
                  {
                    c["defaultValue"] = column["COLUMN_DEF"];
                  }
                  schemas["tables"][table]["columns"][(string)column["COLUMN_NAME"]] = c;
                }
                // For "sql", primary keys are found by index names starting with "PK_" and stored
                // as index name to column name; a key index spanning several columns keeps only
                // the last column read.
                if (provider == "sql") {
                  foreach (JToken column in connection.GetSchema("IndexColumns", new string[] { null, null, table }).ToJArray())
                  {
                    if (((string)column["INDEX_NAME"]).StartsWith("PK_")) {
                      schemas["tables"][table]["keys"][(string)column["INDEX_NAME"]] = (string)column["COLUMN_NAME"];
                    }
                  }
                }
                // For "ole", the PRIMARY_KEY flag on each index row marks key columns instead of
                // the name prefix.
                if (provider == "ole")
                {
                  foreach (JToken column in connection.GetSchema("Indexes", new string[] { null, null, table }).ToJArray())
                  {
                    if ((bool)column["PRIMARY_KEY"])
                    {
                      schemas["tables"][table]["keys"][(string)column["INDEX_NAME"]] = (string)column["COLUMN_NAME"];
                    }
                  }
                }
              }
              break;
            case "proc":
              schemas["procs"] = new JObject();
              // Procedure names come from procedure[]; for the "ole" provider each procedure gets
              // an empty object with no parameter list.
              string[] procedures = App.Request.QueryString.GetValues("procedure[]");
              if (procedures == null) continue;
              foreach (string procedure in procedures)
              {
                schemas["procs"][procedure] = new JObject();
                if (provider != "ole")
                {
                  // Each parameter becomes an object with its data type, its character length when
                  // known, and its direction from PARAMETER_MODE.
                  schemas["procs"][procedure]["parameters"] = connection.GetSchema("ProcedureParameters", new string[] { null, null, procedure }).ToJArray().Map(delegate(JToken column) {
                    JObject result = new JObject();
                    result["type"] = column["DATA_TYPE"];
                    if (column["CHARACTER_MAXIMUM_LENGTH"] != null && column["CHARACTER_MAXIMUM_LENGTH"].Type != JTokenType.Null)
                    {
                      result["size"] = column["CHARACTER_MAXIMUM_LENGTH"];
                    }
                    if (column["PARAMETER_MODE"] != null && column["PARAMETER_MODE"].Type != JTokenType.Null)
                    {
                      result["direction"] = column["PARAMETER_MODE"];
                    }
                    return result;
                  });
                }
              }
              break;
          }
        }
      }

      // TrySkipIisCustomErrors keeps IIS from replacing this response with its own error page; the
      // schema object is written as compact JSON.
      App.Response.TrySkipIisCustomErrors = true;
      App.Response.Charset = "utf-8";
      App.Response.ContentType = "application/json";
      App.Response.Write(schemas.ToString(Formatting.None));
      App.Response.End();
    }
  }

}

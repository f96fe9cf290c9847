/*
 * Implements the MySQL dialect for IDatabaseType. It returns LIKE templates that build the pattern
 * with CONCAT and escape wildcards with "!", quotes identifiers in backticks, and pages with
 * LIMIT/OFFSET. After an insert, GetIdentity runs SELECT LAST_INSERT_ID() over OleDb or ODBC, and
 * isSql is always false whatever the provider.
 */
using System;
using System.Data;
using System.Web;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using System.Data.Odbc;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect;

namespace TelmeDor.ServerConnect.Database
{
    public class MySql : IDatabaseType
    {
        public string provider;

        public MySql(string provider)
        {
            this.provider = provider;
        }

        public bool isSql()
        {
            return false;
        }

        /// <summary>
        /// Same placeholders as the SQL Server version, but the pattern is built with CONCAT around
        /// {value}.
        /// </summary>
        public string FormatLike(string str)
        {
            switch (str)
            {
                case "STARTS WITH":
                    return "{column} LIKE CONCAT({value}, '%') ESCAPE '!'";
                case "NOT STARTS WITH":
                    return "{column} NOT LIKE CONCAT({value}, '%') ESCAPE '!'";
                case "ENDS WITH":
                    return "{column} LIKE CONCAT('%', {value}) ESCAPE '!'";
                case "NOT ENDS WITH":
                    return "{column} NOT LIKE CONCAT('%', {value}) ESCAPE '!'";
                case "CONTAINS":
                    return "{column} LIKE CONCAT('%', {value}, '%') ESCAPE '!'";
                case "NOT CONTAINS":
                    return "{column} NOT LIKE CONCAT('%', {value}, '%') ESCAPE '!'";
                default:
                    throw new Exception("Invalid format for LIKE.");
            }
        }

        public string EscapeLike(string str)
        {
            return Regex.Replace(str, "[!%_]", "!$&");
        }

        public string QuoteIdentifier(string str)
        {
            // Doubles any backtick inside the name: "a`b" becomes "`a``b`".
            return "`" + str.Replace("`", "``") + "`";
        }

        public string ConcatExpression(string[] str)
        {
            // Joins the expressions as CONCAT arguments: ["a", "b"] gives "CONCAT(a, b)".
            return "CONCAT(" + string.Join(", ", str) + ")";
        }

        public string DateTimeFormatString()
        {
            return "Y-m-d H:i:s";
        }

        public string DateTimeTzFormatString()
        {
            return "Y-m-d H:i:s";
        }

        public bool SupportPaging()
        {
            return true;
        }

        /// <summary>
        /// LIMIT is appended before OFFSET: offset 20 with limit 10 adds " LIMIT 10 OFFSET 20", and
        /// offset 5 with limit 0 adds the large LIMIT and then " OFFSET 5".
        /// </summary>
        public string LimitQuery(string query, int offset, int limit)
        {
            if (limit > 0)
            {
                query = query + " LIMIT " + limit.ToString();
            }
            else if (offset > 0)
            {
                // MySQL takes an OFFSET only after a LIMIT: this one is the largest it allows.
                query = query + " LIMIT 18446744073709551615";
            }
            if (offset > 0)
            {
                query = query + " OFFSET " + offset.ToString();
            }
            return query;
        }


        /// <summary>
        /// Handles only OleDb and ODBC connections; any other connection type returns null. It must
        /// run on the connection that did the insert, because LAST_INSERT_ID() is per session.
        /// </summary>
        public Object GetIdentity(IDbConnection connection)
        {
            Object result = null;
            if (connection is OleDbConnection)
            {
                using (OleDbCommand command = new OleDbCommand("SELECT LAST_INSERT_ID()", (OleDbConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }
            if (connection is OdbcConnection)
            {
                using (OdbcCommand command = new OdbcCommand("SELECT LAST_INSERT_ID()", (OdbcConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }

            return result;
        }
    }
}

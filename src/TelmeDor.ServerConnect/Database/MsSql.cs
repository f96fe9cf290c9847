/*
 * Implements the SQL Server dialect for IDatabaseType. It returns LIKE templates that build the
 * pattern with + and escape wildcards with "!", quotes identifiers in square brackets, joins
 * expressions with +, and pages with OFFSET/FETCH. After an insert, GetIdentity runs SELECT
 * @@IDENTITY through whichever ADO.NET command class matches the connection it is given.
 */
using System;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using System.Data.Odbc;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect;

namespace TelmeDor.ServerConnect.Database
{
    public class MsSql : IDatabaseType
    {
        public string provider;

        public MsSql(string provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// True only when the helper was built with the "sql" provider.
        /// </summary>
        public bool isSql()
        {
            return provider == "sql";
        }

        /// <summary>
        /// Returns a template with {column} and {value} placeholders; the wildcards are joined to
        /// the value in SQL, and EscapeLike must be applied to the value so its own %, _ and !
        /// match literally.
        /// </summary>
        public string FormatLike(string str)
        {
            switch (str)
            {
                case "STARTS WITH":
                    return "{column} LIKE ({value} + '%') ESCAPE '!'";
                case "NOT STARTS WITH":
                    return "{column} NOT LIKE ({value} + '%') ESCAPE '!'";
                case "ENDS WITH":
                    return "{column} LIKE ('%' + {value}) ESCAPE '!'";
                case "NOT ENDS WITH":
                    return "{column} NOT LIKE ('%' + {value}) ESCAPE '!'";
                case "CONTAINS":
                    return "{column} LIKE ('%' + {value} + '%') ESCAPE '!'";
                case "NOT CONTAINS":
                    return "{column} NOT LIKE ('%' + {value} + '%') ESCAPE '!'";
                default:
                    throw new Exception("Invalid format for LIKE.");
            }
        }

        public string EscapeLike(string str)
        {
            // Prefixes each !, % and _ with the escape character: "50%_off!" becomes
            // "50!%!_off!!".
            return Regex.Replace(str, "[!%_]", "!$&");
        }

        public string QuoteIdentifier(string str)
        {
            // Doubles any closing bracket inside the name: "a]b" becomes "[a]]b]".
            return "[" + Regex.Replace(str, @"\]", "]]") + "]";
        }

        public string ConcatExpression(string[] str)
        {
            return "(" + string.Join(" + ", str) + ")";
        }

        public string DateTimeFormatString()
        {
            return "Y-m-d H:i:s.u";
        }

        public string DateTimeTzFormatString()
        {
            return "Y-m-d H:i:s.u";
        }

        public bool SupportPaging()
        {
            return true;
        }

        /// <summary>
        /// OFFSET/FETCH needs an ORDER BY, so ORDER BY (SELECT 0) is appended when the text lacks
        /// "ORDER BY" (a case-sensitive check). Offset 20 with limit 10 adds " OFFSET 20 ROWS FETCH
        /// NEXT 10 ROWS ONLY"; offset 0 with limit 0 leaves the query unchanged.
        /// </summary>
        public string LimitQuery(string query, int offset, int limit)
        {
            if (offset > 0)
            {
                if (!query.Contains("ORDER BY"))
                {
                    query += " ORDER BY (SELECT 0)";
                }
                query = query + " OFFSET " + offset.ToString() + " ROWS";
                if (limit > 0)
                {
                    query = query + " FETCH NEXT " + limit.ToString() + " ROWS ONLY";
                }
            }
            else if (limit > 0)
            {
                if (!query.Contains("ORDER BY"))
                {
                    query += " ORDER BY (SELECT 0)";
                }
                query = query + " OFFSET 0 ROWS FETCH FIRST " + limit.ToString() + " ROWS ONLY";
            }
            return query;
        }

        /// <summary>
        /// Must get the connection that ran the insert; any connection that is neither
        /// SqlConnection nor OdbcConnection is cast to OleDbConnection.
        /// </summary>
        public Object GetIdentity(IDbConnection connection)
        {
            Object result;
            if (connection is SqlConnection)
            {
                using (SqlCommand command = new SqlCommand("SELECT @@IDENTITY", (SqlConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }
            else if (connection is OdbcConnection)
            {
                using (OdbcCommand command = new OdbcCommand("SELECT @@IDENTITY", (OdbcConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }
            else
            {
                using (OleDbCommand command = new OleDbCommand("SELECT @@IDENTITY", (OleDbConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }

            return result;
        }
    }
}

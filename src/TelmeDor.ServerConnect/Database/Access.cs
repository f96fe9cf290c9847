/*
 * Supplies the SQL dialect details for a database reached through OLE DB or ODBC: bracket quoting,
 * + for concatenation, LIKE templates and escaping, TOP-based row limits with no offset support,
 * and reading the last generated identity. Callers receive strings and are responsible for
 * assembling them into queries.
 */
using System;
using System.Web;
using System.Data;

namespace TelmeDor.ServerConnect.Database
{
    public class Access : IDatabaseType
    {
        public string provider;
        
        public Access(string provider)
        {
            this.provider = provider;
        }

        public bool isSql()
        {
            return false;
        }

        /// <summary>
        /// Returns a template with {column} and {value} placeholders for the caller to fill. The
        /// wildcards are joined to the value with +, so {value} must be a string expression. Any
        /// other operator name throws.
        /// </summary>
        public string FormatLike(string str)
        {
            switch (str)
            {
                case "STARTS WITH":
                    return "{column} LIKE ({value} + '%')";
                case "NOT STARTS WITH":
                    return "{column} NOT LIKE ({value} + '%')";
                case "ENDS WITH":
                    return "{column} LIKE ('%' + {value})";
                case "NOT ENDS WITH":
                    return "{column} NOT LIKE ('%' + {value})";
                case "CONTAINS":
                    return "{column} LIKE ('%' + {value} + '%')";
                case "NOT CONTAINS":
                    return "{column} NOT LIKE ('%' + {value} + '%')";
                default:
                    throw new Exception("Invalid format for LIKE.");
            }
        }

        public string EscapeLike(string str)
        {
            // Wraps each wildcard or opening bracket in brackets so it matches literally, e.g.
            // 50%_off becomes 50[%][_]off.
            return System.Text.RegularExpressions.Regex.Replace(str, "[%_*?\\[]", "[$&]");    
        }
        
        public string QuoteIdentifier(string str)
        {
            // Doubles any closing bracket before wrapping, so a]b becomes [a]]b].
            return "[" + System.Text.RegularExpressions.Regex.Replace(str, @"\]", "]]") + "]";
        }

        public string ConcatExpression(string[] str)
        {
            return "(" + String.Join(" + ", str) + ")";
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
            return false;
        }

        /// <summary>
        /// Any positive offset throws, because only TOP is used. With limit 10, SELECT DISTINCT
        /// name FROM t becomes SELECT DISTINCT TOP 10 name FROM t. The query is returned unchanged
        /// when limit is zero or less, or when it doesn't start with SELECT followed by whitespace.
        /// </summary>
        public string LimitQuery(string query, int offset, int limit)
        {
            if (offset > 0)
            {
                throw new Exception("Offset is not supported on access.");
            }

            if (limit > 0)
            {
                query = System.Text.RegularExpressions.Regex.Replace(
                    query,
                    @"^(SELECT\s(DISTINCT\s)?)",
                    @"$1TOP " + limit + " ",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );
            }

            return query;
        }

        public object GetIdentity(System.Data.IDbConnection connection)
        {
            object identity = null;

            if (connection is System.Data.OleDb.OleDbConnection)
            {
                using (System.Data.OleDb.OleDbCommand cmdKey = new System.Data.OleDb.OleDbCommand("SELECT @@IDENTITY", (System.Data.OleDb.OleDbConnection) connection))
                {
                    identity = cmdKey.ExecuteScalar(); 
                }
            }
            
            if (connection is System.Data.Odbc.OdbcConnection)
            {
                using (System.Data.Odbc.OdbcCommand cmdKey = new System.Data.Odbc.OdbcCommand("SELECT @@IDENTITY", (System.Data.Odbc.OdbcConnection) connection))
                {
                    identity = cmdKey.ExecuteScalar(); 
                }
            }

            return identity;
        }
    }
}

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
        
        public string FormatLike(string str)
        {
            switch (str)
            {
                case "STARTS WITH":
                    return "{column} LIKE {value} + '%'";
                case "NOT STARTS WITH":
                    return "{column} NOT LIKE {value} + '%'";
                case "ENDS WITH":
                    return "{column} LIKE '%' + {value}";
                case "NOT ENDS WITH":
                    return "{column} NOT LIKE '%' + {value}";
                case "CONTAINS":
                    return "{column} LIKE '%' + {value} + '%'";
                case "NOT CONTAINS":
                    return "{column} NOT LIKE '%' + {value} + '%'";
                default:
                    throw new Exception("Invalid format for LIKE.");
            }
        }

        public string EscapeLike(string str)
        {
            return Regex.Replace(str, "[%_]", "[$&]");
        }

        public string QuoteIdentifier(string str)
        {
            return "`" + str.Replace("`", "``") + "`";
        }

        public string ConcatExpression(string[] str)
        {
            return "(" + string.Join(" & ", str) + ")";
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
            return false;
        }

        public string LimitQuery(string query, int offset, int limit)
        {
            return query;
        }

        public Object GetIdentity(IDbConnection connection)
        {
            Object result = null;
            if (connection is OleDbConnection)
            {
                using (OleDbCommand command = new OleDbCommand("SELECT @@IDENTITY", (OleDbConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }
            if (connection is OdbcConnection)
            {
                using (OdbcCommand command = new OdbcCommand("SELECT @@IDENTITY", (OdbcConnection)connection))
                {
                    result = command.ExecuteScalar();
                }
            }
            return result;
        }
    }
}

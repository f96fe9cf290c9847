using System.Data;


namespace TelmeDor.ServerConnect.Database
{
    /// <summary>
    /// Interface for database classes
    /// </summary>
    public interface IDatabaseType
    {
        /// <summary>
        /// Checks if the current database is an sql database
        /// </summary>
        bool isSql();

        /// <summary>
        /// Returns an SQL LIKE expression
        /// </summary>
        string FormatLike(string str);
        
        /// <summary>
        /// Escape LIKE expression
        /// </summary>
        string EscapeLike(string str);
        
        /// <summary>
        /// Quote a column or table name
        /// </summary>
        string QuoteIdentifier(string str);

        /// <summary>
        /// Concat string expressions
        /// </summary>
        string ConcatExpression(string[] str);

        /// <summary>
        /// Return date time format string
        /// </summary>
        string DateTimeFormatString();

        /// <summary>
        /// Return date time tz format string
        /// </summary>
        string DateTimeTzFormatString();

        /// <summary>
        /// Check support for paging
        /// </summary>
        bool SupportPaging();

        /// <summary>
        /// Add offset and limit to an sql query
        /// </summary>
        string LimitQuery(string query, int offset, int limit);

        /// <summary>
        /// Return the identity from database
        /// </summary>
        object GetIdentity(IDbConnection connection);
    }
}

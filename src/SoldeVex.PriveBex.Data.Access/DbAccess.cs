using System;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// Runs SQL text on its own connection, outside any transaction of an IDatabase. Errors do not
    /// throw: their text goes to message.
    /// </summary>
    public class DbAccess
    {
        private readonly DbInstance database;

        public DbAccess(string databaseType, string server, string database, string user, string password)
        {
            this.database = new DbInstance(databaseType, server, database, user, password);
        }

        /// <summary>
        /// Runs sql for its effect. With rollback set the statement is only tried: it runs inside
        /// a transaction that is undone, so errors show in message and nothing changes.
        /// </summary>
        public int ExecuteNonQuery(DbParameter[] parameters, ref DbParameter[] outParameters, bool rollback, string sql, ref string message)
        {
            try
            {
                if (!rollback) return database.Execute(sql, null);
                database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try { return database.Execute(sql, null); }
                finally { database.RollBackTransaction(); }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return -1;
            }
        }

        /// <summary>Runs sql and returns the rows of its last result set (none for a statement without one).</summary>
        public List<Dictionary<string, object>> ExecuteToDictionary(DbParameter[] parameters, ref DbParameter[] outParameters, string sql, ref string message)
        {
            try
            {
                return database.Query(sql, null);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return new List<Dictionary<string, object>>();
            }
        }
    }

    /// <summary>The forms of DbAccess whose results come back through out parameters.</summary>
    public static class DbAccessOutExtensions
    {
        public static int ExecuteNonQuery(this DbAccess db, DbParameter[] parameters, out DbParameter[] outParameters, bool rollback, string sql, out string message)
        {
            outParameters = new DbParameter[0];
            message = string.Empty;
            return db.ExecuteNonQuery(parameters, ref outParameters, rollback, sql, ref message);
        }

        public static List<Dictionary<string, object>> ExecuteToDictionary(this DbAccess db, DbParameter[] parameters, out DbParameter[] outParameters, string sql, out string message)
        {
            outParameters = new DbParameter[0];
            message = string.Empty;
            return db.ExecuteToDictionary(parameters, ref outParameters, sql, ref message);
        }
    }
}

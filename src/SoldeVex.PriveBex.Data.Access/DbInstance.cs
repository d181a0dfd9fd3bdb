using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Data.Common;
using System.Linq;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// A connection to the database through the ADO.NET provider of the database type. Without an
    /// open transaction every statement runs on its own pooled connection and commits at once;
    /// between BeginTransaction and its end every statement runs inside that transaction.
    /// </summary>
    public class DbInstance
    {
        private readonly DbProviderFactory factory;
        private readonly string connectionString;
        private DbConnection connection;
        private DbTransaction transaction;

        public DbInstance(string databaseType, string server, string database, string user, string password)
        {
            factory = Factory(databaseType == "SqlServer" ? "System.Data.SqlClient" : databaseType);
            var builder = new DbConnectionStringBuilder();
            builder["Server"] = server;
            builder["Database"] = database;
            builder["User ID"] = user;
            builder["Password"] = password;
            connectionString = builder.ConnectionString;
            DatabaseName = database;
        }

        internal string DatabaseName { get; }

        /// <summary>
        /// The provider registered for the invariant name in the configuration's system.data
        /// section, read as it is written there (Mono's DbProviderFactories always answers its own
        /// SqlClient).
        /// </summary>
        private static DbProviderFactory Factory(string invariantName)
        {
            var providers = ((DataSet)ConfigurationManager.GetSection("system.data")).Tables["DbProviderFactories"];
            var row = providers.Rows.Cast<DataRow>().First(r => (string)r["InvariantName"] == invariantName);
            Type type = Type.GetType((string)row["AssemblyQualifiedName"], true);
            return (DbProviderFactory)type.GetField("Instance").GetValue(null);
        }

        internal bool InTransaction { get { return transaction != null; } }

        public void BeginTransaction(IsolationLevel level)
        {
            CloseTransaction();
            connection = Open();
            transaction = connection.BeginTransaction(level);
        }

        public void CommitTransaction()
        {
            if (transaction == null) return;
            transaction.Commit();
            End();
        }

        /// <summary>Undoes the open transaction; does nothing when none is open.</summary>
        public void RollBackTransaction()
        {
            if (transaction == null) return;
            try { transaction.Rollback(); }
            catch (Exception) { /* the connection is gone: nothing left to undo */ }
            End();
        }

        /// <summary>Ends the transaction: what was not committed is undone.</summary>
        public void CloseTransaction()
        {
            RollBackTransaction();
        }

        private void End()
        {
            transaction.Dispose();
            transaction = null;
            connection.Dispose();
            connection = null;
        }

        private DbConnection Open()
        {
            DbConnection c = factory.CreateConnection();
            c.ConnectionString = connectionString;
            c.Open();
            return c;
        }

        /// <summary>Runs sql and returns the rows of its last result set.</summary>
        internal List<Dictionary<string, object>> Query(string sql, IDictionary<string, object> parameters)
        {
            return Run(sql, parameters, command =>
            {
                using (DbDataReader reader = command.ExecuteReader())
                    return ReadRows(reader);
            });
        }

        internal int Execute(string sql, IDictionary<string, object> parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        private T Run<T>(string sql, IDictionary<string, object> parameters, Func<DbCommand, T> action)
        {
            DbConnection c = transaction == null ? Open() : connection;
            try
            {
                using (DbCommand command = c.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Transaction = transaction;
                    foreach (var p in parameters ?? new Dictionary<string, object>())
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = p.Key;
                        parameter.Value = p.Value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    return action(command);
                }
            }
            finally
            {
                if (transaction == null) c.Dispose();
            }
        }

        /// <summary>
        /// Rows of the last result set: case-insensitive column names, NULL as DBNull.Value.
        /// </summary>
        internal static List<Dictionary<string, object>> ReadRows(DbDataReader reader)
        {
            var rows = new List<Dictionary<string, object>>();
            do
            {
                if (reader.FieldCount == 0) continue;
                rows = new List<Dictionary<string, object>>();
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.GetValue(i);
                    rows.Add(row);
                }
            } while (reader.NextResult());
            return rows;
        }
    }
}

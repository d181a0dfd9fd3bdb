// Stand-in for Microsoft SQL Server: a command that rewrites its T-SQL text for MariaDB and runs
// it through MySqlConnector. It computes nothing itself.
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SqlServerStub
{
    /// <summary>
    /// Keeps the T-SQL text in CommandText and writes its MariaDB rewrite into the inner
    /// MySqlCommand at each execution; other settings pass straight through.
    /// </summary>
    public sealed class StubCommand : DbCommand
    {
        private readonly MySqlCommand inner = new MySqlCommand();
        private StubConnection connection;

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }

        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (StubConnection)value;
                inner.Connection = connection == null ? null : connection.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        protected override DbTransaction DbTransaction
        {
            get { return inner.Transaction; }
            set { inner.Transaction = (MySqlTransaction)value; }
        }

        public override void Cancel() { inner.Cancel(); }

        /// <summary>
        /// Does nothing here, whereas SqlClient's Prepare prepares the command on the server.
        /// </summary>
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }

        private MySqlCommand Prepared()
        {
            inner.CommandText = CommandType == CommandType.Text ? TSqlRewriter.Rewrite(CommandText) : CommandText;
            return inner;
        }

        public override int ExecuteNonQuery() { return Prepared().ExecuteNonQuery(); }

        public override object ExecuteScalar() { return Prepared().ExecuteScalar(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Prepared().ExecuteReader(behavior); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

// Stand-in for Microsoft SQL Server: a connection that opens a MariaDB connection. The SQL Server
// form "Server=host,port" is turned into MariaDB's Server and Port; a Server ending in ".sock" is
// the server's Unix socket (a relative path starts from the current directory).
using System.Data;
using System.IO;
using System.Data.Common;
using MySqlConnector;

namespace SqlServerStub
{
    /// <summary>
    /// Opens MariaDB through an inner MySqlConnection that commands reach via Inner; the connection
    /// string is translated on assignment.
    /// </summary>
    public sealed class StubConnection : DbConnection
    {
        private string connectionString = "";

        internal MySqlConnection Inner { get; } = new MySqlConnection();

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? "";
                var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
                // AutoEnlist is off, so the connection never joins an ambient transaction, unlike
                // SqlConnection by default.
                var target = new MySqlConnectionStringBuilder { AllowUserVariables = true, AutoEnlist = false };
                // Only Server, Database, User ID and Password are carried over; other keywords are
                // dropped silently, whereas SqlConnection uses them or throws on unknown ones.
                foreach (string key in given.Keys)
                {
                    string text = given[key].ToString();
                    switch (key.ToLowerInvariant())
                    {
                        case "server":
                            string[] hostPort = text.Split(',');
                            target.Server = hostPort[0];
                            if (hostPort.Length > 1) target.Port = uint.Parse(hostPort[1]);
                            if (text.EndsWith(".sock"))
                            {
                                target.Server = Path.GetFullPath(text);
                                target.ConnectionProtocol = MySqlConnectionProtocol.UnixSocket;
                            }
                            break;
                        case "database":
                            target.Database = text;
                            break;
                        case "user id":
                            target.UserID = text;
                            break;
                        case "password":
                            target.Password = text;
                            break;
                    }
                }
                Inner.ConnectionString = target.ConnectionString;
            }
        }

        public override string Database { get { return Inner.Database; } }

        public override string DataSource { get { return Inner.DataSource; } }

        public override string ServerVersion { get { return Inner.ServerVersion; } }

        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }

        public override void Open() { Inner.Open(); }

        public override void Close() { Inner.Close(); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return Inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand() { return new StubCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

// Stand-in for Microsoft SQL Server (not available on this machine): registered under the
// invariant name System.Data.SqlClient, it hands every command on to MariaDB through
// MySqlConnector after TSqlRewriter has turned the T-SQL forms the code sends into MariaDB SQL.
using System.Data.Common;
using MySqlConnector;

namespace SqlServerStub
{
    public sealed class SqlClientFactory : DbProviderFactory
    {
        public static readonly SqlClientFactory Instance = new SqlClientFactory();

        public override DbConnection CreateConnection() { return new StubConnection(); }

        public override DbCommand CreateCommand() { return new StubCommand(); }

        public override DbParameter CreateParameter() { return new MySqlParameter(); }
    }
}

using System.Configuration;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// The "SolreraDataAccess" configuration section: DatabaseType (SqlServer) and the connection.
    /// </summary>
    public class DataConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("DatabaseType", DefaultValue = "SqlServer")]
        public string DatabaseType { get { return (string)this["DatabaseType"]; } }

        [ConfigurationProperty("Server", IsRequired = true)]
        public string Server { get { return (string)this["Server"]; } }

        [ConfigurationProperty("Database", IsRequired = true)]
        public string Database { get { return (string)this["Database"]; } }

        [ConfigurationProperty("User", DefaultValue = "")]
        public string User { get { return (string)this["User"]; } }

        [ConfigurationProperty("Password", DefaultValue = "")]
        public string Password { get { return (string)this["Password"]; } }
    }
}

using System.Configuration;

namespace SoldeVex.PriveBex.Data.Access
{
    public static class DatabaseFactory
    {
        /// <summary>
        /// A new database object per call, connected as the "SolreraDataAccess" section says.
        /// </summary>
        public static IDatabase Create()
        {
            DataConfigSection cfg = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            return new DatabaseBase(new DbInstance(cfg.DatabaseType, cfg.Server, cfg.Database, cfg.User, cfg.Password));
        }
    }
}

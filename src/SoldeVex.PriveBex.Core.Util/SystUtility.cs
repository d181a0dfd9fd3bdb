using System.Configuration;

namespace SoldeVex.PriveBex.Core.Util
{
    public static class SystUtility
    {
        /// <summary>The appSettings value of key; null when it is not set.</summary>
        public static string GetAppSet(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Tests
{
    /// <summary>Runs the tests' own SQL on the test database.</summary>
    public static class TestDb
    {
        public static List<Dictionary<string, object>> Sql(string sql)
        {
            string message = "";
            var rows = DatabaseFactory.Create().GetDataDictionaryByQuery(sql, ref message).ToList();
            if (message != "") throw new InvalidOperationException(message + " in " + sql);
            return rows;
        }

        /// <summary>A name no other test uses.</summary>
        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }
    }
}

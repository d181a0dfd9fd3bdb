using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Business.Core
{
    /// <summary>
    /// The dashboard's named queries: SELECT texts defined in SDASHBOARDQUERY, filled with the
    /// query parameters ('{n}' a string, "{n}" a name, both quoted; a missing parameter is blank).
    /// </summary>
    public class QueryFactory
    {
        public static QueryFactory Get()
        {
            return new QueryFactory();
        }

        /// <summary>The tables and views whose names begin with p[0].</summary>
        public string Query_ListOfDataset(string[] p)
        {
            return Build("Query_ListOfDataset", p);
        }

        /// <summary>The columns of table p[0]: name, type, length, nullability, position.</summary>
        public string Query_ListOfColumnsAttributes(string[] p)
        {
            return Build("Query_ListOfColumnsAttributes", p);
        }

        /// <summary>Rows, values, distinct values, minimum and maximum of column p[1] of table p[0].</summary>
        public string Query_ListOfColumnsStatistic(string[] p)
        {
            return Build("Query_ListOfColumnsStatistic", p);
        }

        private static string Build(string queryName, string[] p)
        {
            string text = DatabaseFactory.Create().GetData("SDASHBOARDQUERY", new List<WhereClause>
            {
                new WhereClause { FieldName = "QueryName", Operator = WhereClauseOperator.Equal, TargetValue = queryName }
            }).First()["QueryText"].ToString();
            return Regex.Replace(text, "(['\"])\\{(\\d+)\\}\\1", m =>
            {
                int i = int.Parse(m.Groups[2].Value);
                string quote = m.Groups[1].Value, value = p != null && i < p.Length ? p[i] ?? "" : "";
                return quote + value.Replace(quote, quote + quote) + quote;
            });
        }
    }
}

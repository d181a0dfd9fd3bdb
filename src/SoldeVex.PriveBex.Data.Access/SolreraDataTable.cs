using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// Rows to write into one table: DeleteDataRows, then UpdateDataRows, then NewDataRows. Deletes
    /// and updates find their row by the table's primary key. Row keys are matched to the columns
    /// case-insensitively; keys that are no column are left out.
    /// </summary>
    public class SolreraDataTable
    {
        private static readonly string[] NumericTypes = { "int", "bigint", "smallint", "tinyint", "mediumint", "decimal", "numeric", "money", "float", "double", "real", "bit" };
        private readonly IDatabase db;
        private readonly string tableName;

        public SolreraDataTable(IDatabase db, string tableName)
        {
            this.db = db;
            this.tableName = tableName;
        }

        public List<TableStructure> FieldStructure { get; set; }

        public List<Dictionary<string, object>> NewDataRows { get; set; }

        public List<Dictionary<string, object>> UpdateDataRows { get; set; }

        public List<Dictionary<string, object>> DeleteDataRows { get; set; }

        /// <summary>Writes the rows inside the open transaction of the db, if any, without committing it.</summary>
        public void SaveNonCommit(string token)
        {
            Write();
        }

        /// <summary>Writes the rows and commits them at once.</summary>
        public void Save()
        {
            DbInstance database = ((DatabaseBase)db).Database;
            bool own = !database.InTransaction;
            if (own) database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                Write();
                database.CommitTransaction();
            }
            catch
            {
                if (own) database.RollBackTransaction();
                throw;
            }
        }

        private void Write()
        {
            DbInstance database = ((DatabaseBase)db).Database;
            var columns = (FieldStructure ?? db.GetTableStructure(tableName).ToList())
                .GroupBy(c => c.FieldName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var keys = db.GetTableKey(tableName).Select(k => k.FieldName).ToList();
            string table = DatabaseBase.Quote(tableName);

            foreach (var row in DeleteDataRows ?? new List<Dictionary<string, object>>())
            {
                var parameters = new Dictionary<string, object>();
                database.Execute("DELETE FROM " + table + KeyWhere(Values(row, columns), keys, parameters), parameters);
            }
            foreach (var row in UpdateDataRows ?? new List<Dictionary<string, object>>())
            {
                var values = Values(row, columns);
                var parameters = new Dictionary<string, object>();
                var set = values.Where(v => !keys.Contains(v.Key, StringComparer.OrdinalIgnoreCase))
                    .Select(v => DatabaseBase.Quote(v.Key) + " = " + DatabaseBase.Parameter(parameters, v.Value)).ToList();
                if (set.Count > 0)
                    database.Execute("UPDATE " + table + " SET " + string.Join(", ", set) + KeyWhere(values, keys, parameters), parameters);
            }
            foreach (var row in NewDataRows ?? new List<Dictionary<string, object>>())
            {
                var values = Values(row, columns);
                var parameters = new Dictionary<string, object>();
                var names = values.Keys.Select(DatabaseBase.Quote).ToList();
                var markers = values.Values.Select(v => DatabaseBase.Parameter(parameters, v)).ToList();
                database.Execute("INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", markers) + ")", parameters);
            }
        }

        private string KeyWhere(Dictionary<string, object> values, List<string> keys, Dictionary<string, object> parameters)
        {
            var match = keys.Count > 0 ? keys : values.Keys.ToList();
            var parts = new List<string>();
            foreach (string key in match)
            {
                if (!values.ContainsKey(key))
                    throw new ArgumentException("The row has no value for key field " + key + " of table " + tableName);
                parts.Add(DatabaseBase.Quote(key) + " = " + DatabaseBase.Parameter(parameters, values[key]));
            }
            return " WHERE " + string.Join(" AND ", parts);
        }

        /// <summary>The row's values of the table's columns, converted to the column types.</summary>
        private static Dictionary<string, object> Values(Dictionary<string, object> row, Dictionary<string, TableStructure> columns)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in row)
            {
                TableStructure column;
                if (!columns.TryGetValue(item.Key, out column) || values.ContainsKey(column.FieldName)) continue;
                values[column.FieldName] = Convert(item.Value, NumericTypes.Contains((column.DataType ?? "").ToLowerInvariant()));
            }
            return values;
        }

        private static object Convert(object value, bool numeric)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (!numeric)
                return value is string ? value : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? 1 : 0;
            string text = value as string;
            if (text == null) return value;
            if (text.Trim() == "") return DBNull.Value;
            decimal number;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : decimal.Parse(text, CultureInfo.CurrentCulture);
        }
    }
}

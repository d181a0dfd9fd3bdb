using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Data of the dashboard (a query or a table's fields as a DataSet of one table named "Table"),
    /// its page variants (SVARIANT) and variants put into the user's menu (SMENU).
    /// </summary>
    public static class DashboardService
    {
        /// <summary>
        /// The fields of TableName (column names; none: all) meeting every condition of
        /// whereConditions, ordered by sortFields (a column name, ASC or DESC after it).
        /// </summary>
        public static DataSet GetDataSet(string TableName, string[] fields, string[] sortFields, string[] whereConditions)
        {
            var parameters = new Dictionary<string, object>();
            string sql = "SELECT " + (fields == null || fields.Length == 0 ? "*" : string.Join(", ", fields.Select(DatabaseBase.Quote)))
                + " FROM " + DatabaseBase.Quote(TableName);
            if (whereConditions != null && whereConditions.Length > 0) sql += " WHERE " + string.Join(" AND ", whereConditions.Select(w => Condition(w, parameters)));
            if (sortFields != null && sortFields.Length > 0) sql += " ORDER BY " + string.Join(", ", sortFields.Select(Sort));
            return GetDataSet(sql, parameters);
        }

        /// <summary>
        /// A condition "Column op 'text'" or "Column op number" (op =, &lt;&gt;, &lt;, &lt;=, &gt;, &gt;=
        /// or LIKE) as SQL whose value is a parameter; any other text is refused.
        /// </summary>
        public static string Condition(string where, Dictionary<string, object> parameters)
        {
            Match m = Regex.Match(where ?? "", @"^\s*(\w+)\s*(=|<>|<=|>=|<|>|LIKE)\s*(?:'((?:[^']|'')*)'|(-?\d+(?:\.\d+)?))\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Not a condition of the form Column = 'value': " + where);
            object value = m.Groups[3].Success ? m.Groups[3].Value.Replace("''", "'") : (object)decimal.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
            return DatabaseBase.Quote(m.Groups[1].Value) + " " + m.Groups[2].Value.ToUpperInvariant() + " " + DatabaseBase.Parameter(parameters, value);
        }

        private static string Sort(string field)
        {
            Match m = Regex.Match(field, @"^\s*(\w+)(?:\s+(ASC|DESC))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Not a sort field: " + field);
            return DatabaseBase.Quote(m.Groups[1].Value) + " " + (m.Groups[2].Success ? m.Groups[2].Value.ToUpperInvariant() : "ASC");
        }

        /// <summary>The rows of a SELECT with its parameters; a failing statement throws with the database's message.</summary>
        public static DataSet GetDataSet(string selectExpression, Dictionary<string, object> parameters)
        {
            var rows = ((DatabaseBase)DatabaseFactory.Create()).Database.Query(selectExpression, parameters);

            var table = new DataTable("Table");
            foreach (string column in rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var value = rows.Select(r => r[column]).FirstOrDefault(v => !(v is DBNull));
                table.Columns.Add(column, value == null ? typeof(string) : value.GetType());
            }
            foreach (var row in rows)
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => row[c.ColumnName]).ToArray());
            var ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        /// <summary>
        /// The rows of the table that Parameters (JSON: TableName, fields, whereConditions,
        /// sortFields) names, as JSON or XML.
        /// </summary>
        public static string GetDataByTableName(string Parameters, string OutputType)
        {
            var p = JObject.Parse(Parameters);
            Func<string, string[]> list = name => p[name] == null ? null : p[name].ToObject<string[]>();
            DataSet ds = GetDataSet((string)p["TableName"], list("fields"), list("sortFields"), list("whereConditions"));
            return OutputType == "JSON" ? JSONHelper.DatasetToJson(ds) : OutputType == "XML" ? XMLHelper.SerializeStringify(ds) : "";
        }

        /// <summary>Stores (replaces) the variant of the page; "OK" or the error.</summary>
        public static string SaveDataVariant(string VariantName, string page_name, string Version, string VariantGroup, string Data)
        {
            try
            {
                var row = new Dictionary<string, object>
                {
                    { "PageName", page_name }, { "VariantName", VariantName }, { "Version", Version },
                    { "VariantGroup", VariantGroup }, { "Data", Data }
                };
                var rows = new List<Dictionary<string, object>> { row };
                new SolreraDataTable(DatabaseFactory.Create(), "SVARIANT") { DeleteDataRows = rows, NewDataRows = rows }.Save();
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Adds menu VariantName, titled VariantDesc in the user's language, to the menu of the
        /// user of Token alone. Data is a JSON object of the menu's other SMENU fields (ParentId,
        /// MenuType, Device, Sequence, Url, Icon).
        /// </summary>
        public static SolreraResult SaveVariantToMenu(string VariantName, string VariantDesc, string Data, string Token)
        {
            SolreraResult result = new SolreraResult();
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                UserData user = UserData.GetByToken(Token);
                var menu = JsonConvert.DeserializeObject<Dictionary<string, object>>(string.IsNullOrWhiteSpace(Data) ? "{}" : Data);
                menu["MenuId"] = VariantName;
                db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                Insert(db, "SMENU", menu);
                Insert(db, "SMENUTEXT", new Dictionary<string, object> { { "MenuId", VariantName }, { "LangId", user.LangId }, { "MenuText", VariantDesc } });
                Insert(db, "SMENUROLE", new Dictionary<string, object> { { "UserRole", user.UserName }, { "MenuId", VariantName } });
                db.Database.CommitTransaction();
                result.success = true;
                result.message = new SolreraMessage { type = MessageType.Success, text = "Variant " + VariantName + " has been added to the menu." };
            }
            catch (Exception ex)
            {
                db.Database.RollBackTransaction();
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        private static void Insert(IDatabase db, string table, Dictionary<string, object> row)
        {
            new SolreraDataTable(db, table) { NewDataRows = new List<Dictionary<string, object>> { row } }.SaveNonCommit(null);
        }
    }
}

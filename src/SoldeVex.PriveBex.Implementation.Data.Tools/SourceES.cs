using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Implementation.Data.Tools
{
    /// <summary>
    /// Data migration: copies the rows of a source ("ES") table of the database into an HR table,
    /// column by column of the same name, each row on its own as InsertData adds rows (numbering,
    /// audit stamps). data holds Copied (the number of rows copied) and Refused (each refused row
    /// with its Table and Error).
    /// </summary>
    public class SourceES
    {
        /// <summary>The rows of the employees EmpIDFirst to EmpIDEnd.</summary>
        public SolreraResult SaveToTableMaster(string TableNameES, string TableNameHR, string EmpIDFirst, string EmpIDEnd, string Token)
        {
            return Copy(TableNameES, TableNameHR, Token,
                Where("EmployeeID", WhereClauseOperator.MoreThanEqual, EmpIDFirst), Where("EmployeeID", WhereClauseOperator.LessThanEqual, EmpIDEnd));
        }

        /// <summary>The rows valid on some day from StartDate to EndDate.</summary>
        public SolreraResult SaveToTableTransaction(string TableNameES, string TableNameHR, string StartDate, string EndDate, string Token)
        {
            return Copy(TableNameES, TableNameHR, Token,
                Where("StartDate", WhereClauseOperator.LessThanEqual, EndDate), Where("EndDate", WhereClauseOperator.MoreThanEqual, StartDate));
        }

        /// <summary>All rows.</summary>
        public SolreraResult SaveToTableCustomization(string TableNameES, string TableNameHR, string Token)
        {
            return Copy(TableNameES, TableNameHR, Token);
        }

        /// <summary>
        /// Data: a JSON array of transfers (TableNameES, TableNameHR and EmpIDFirst/EmpIDEnd for a
        /// master table, StartDate/EndDate for a transaction table, neither for customizing), run
        /// in order; data adds up their results.
        /// </summary>
        public SolreraResult MultipleTransfer(string Data, string Token)
        {
            SolreraResult result = new SolreraResult { success = true };
            int copied = 0;
            var refused = new List<Dictionary<string, object>>();
            var texts = new List<string>();
            foreach (var t in JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(Data))
            {
                Func<string, string> get = key => t.ContainsKey(key) ? t[key] : "";
                SolreraResult one = t.ContainsKey("EmpIDFirst")
                    ? SaveToTableMaster(get("TableNameES"), get("TableNameHR"), get("EmpIDFirst"), get("EmpIDEnd"), Token)
                    : t.ContainsKey("StartDate")
                        ? SaveToTableTransaction(get("TableNameES"), get("TableNameHR"), get("StartDate"), get("EndDate"), Token)
                        : SaveToTableCustomization(get("TableNameES"), get("TableNameHR"), Token);
                result.success &= one.success;
                texts.Add(one.message.text);
                if (one.data is Dictionary<string, object> d)
                {
                    copied += (int)d["Copied"];
                    refused.AddRange((List<Dictionary<string, object>>)d["Refused"]);
                }
            }
            result.data = Counts(copied, refused);
            result.message = new SolreraMessage { type = result.success && refused.Count == 0 ? MessageType.Success : MessageType.Error, text = string.Join(" ", texts) };
            return result;
        }

        private static SolreraResult Copy(string tableES, string tableHR, string token, params WhereClause[] where)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                UserData.GetByToken(token);
                int copied = 0;
                var refused = new List<Dictionary<string, object>>();
                foreach (var row in DatabaseFactory.Create().GetData(tableES, where).ToList())
                {
                    var message = new SolreraMessage();
                    InsertData.Instance.SaveTableData(tableHR, new[] { row }, ActionSave.Insert, token, ref message);
                    if (string.IsNullOrEmpty(message.text)) copied++;
                    else refused.Add(new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase) { ["Table"] = tableHR, ["Error"] = message.text });
                }
                result.success = true;
                result.data = Counts(copied, refused);
                result.message = new SolreraMessage
                {
                    type = refused.Count == 0 ? MessageType.Success : MessageType.Error,
                    text = copied + " rows copied from " + tableES + " to " + tableHR + ", " + refused.Count + " refused."
                };
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        private static Dictionary<string, object> Counts(int copied, List<Dictionary<string, object>> refused)
        {
            return new Dictionary<string, object> { { "Copied", copied }, { "Refused", refused } };
        }

        private static WhereClause Where(string field, WhereClauseOperator op, object value)
        {
            return new WhereClause { FieldName = field, Operator = op, TargetValue = value };
        }
    }
}

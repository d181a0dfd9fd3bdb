using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Business.TR
{
    /// <summary>
    /// Travel costs: each cost type (PHRTVCOSTYP) is paid per day (CalculationType D), per
    /// quantity (Q) at the traveller's grade allowance (PHRTVALLOWANCE, grade '*' for any), or at
    /// the actual amount claimed (A).
    /// </summary>
    public class TravelManagement
    {
        /// <summary>
        /// Sets Rate and Amount on each cost row (EmployeeID, CostType, StartDate, EndDate, Quantity
        /// or Amount) and returns in data the rows (CostData) and their TotalAmount.
        /// </summary>
        public SolreraResult GetCalculatedCostTravel(List<Dictionary<string, object>> data)
        {
            var result = new SolreraResult();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                decimal total = 0;
                foreach (var row in data)
                {
                    string start = row["StartDate"].ToString(), costType = row["CostType"].ToString();
                    var type = db.GetData("PHRTVCOSTYP", Valid(start, "CostType", costType)).FirstOrDefault();
                    if (type == null) throw new ArgumentException("Travel cost type " + costType + " is not valid on " + start + ".");
                    string rule = type["CalculationType"].ToString();
                    if (rule != "A")
                    {
                        decimal rate = Rate(db, row["EmployeeID"].ToString(), costType, start);
                        decimal units = rule == "D"
                            ? (decimal)(DateConverter.Instance.DateStrDB8ToDatetime(row["EndDate"].ToString()) - DateConverter.Instance.DateStrDB8ToDatetime(start)).TotalDays + 1
                            : Number(row["Quantity"]);
                        row["Rate"] = rate;
                        row["Amount"] = rate * units;
                    }
                    total += Number(row["Amount"]);
                }
                result.data = new Dictionary<string, object> { { "CostData", data }, { "TotalAmount", total } };
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        /// <summary>The allowance of the cost type for the employee's grade on the date, else for any grade; 0 when none.</summary>
        private static decimal Rate(IDatabase db, string employeeID, string costType, string date)
        {
            var pay = db.GetData("PHRPA0003", Valid(date, "EmployeeID", employeeID)).FirstOrDefault();
            string grade = pay == null ? "" : pay["PayrollGrade"].ToString();
            var allowance = db.GetData("PHRTVALLOWANCE", Valid(date, "CostType", costType))
                .Where(r => r["PayrollGrade"].ToString() == grade || r["PayrollGrade"].ToString() == "*")
                .OrderBy(r => r["PayrollGrade"].ToString() == "*").FirstOrDefault();
            return allowance == null ? 0 : Number(allowance["Amount"]);
        }

        /// <summary>Equal clauses of the name/value pairs and the rows valid on the date.</summary>
        private static List<WhereClause> Valid(string date, params string[] pairs)
        {
            var where = new List<WhereClause>();
            for (int i = 0; i < pairs.Length; i += 2)
                where.Add(new WhereClause { FieldName = pairs[i], Operator = WhereClauseOperator.Equal, TargetValue = pairs[i + 1] });
            where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = date });
            where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = date });
            return where;
        }

        private static decimal Number(object value)
        {
            return value == null || value is DBNull || value.ToString() == "" ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}

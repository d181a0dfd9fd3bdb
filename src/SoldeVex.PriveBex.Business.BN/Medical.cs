using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.BN
{
    /// <summary>
    /// Medical benefit: the yearly ceilings per treatment type and payroll grade (PHRBNMEDPLAFOND),
    /// the share of a claim each family category gets (PHRBNMEDFAMCAT), the cost types and how
    /// often each may be claimed (PHRBNMEDCOSTYP), and the claims (PHRBNMEDCLAIMH with rows in
    /// PHRBNMEDCLAIMD). Rejected claims use no ceiling.
    /// </summary>
    public class Medical
    {
        private const string Rejected = "3";

        /// <summary>
        /// Per treatment type of the employee's grade on StartDate: the ceiling (Plafond), what the
        /// claims dated from StartDate to EndDate reimbursed (Used) and the rest (Remaining). The
        /// claim Sequence (being edited) is left out.
        /// </summary>
        public object CalculatePlafond(string EmployeeID, string StartDate, string EndDate, string Sequence)
        {
            IDatabase db = DatabaseFactory.Create();
            var claims = Claims(db, EmployeeID, StartDate, EndDate, Sequence);
            return Ceilings(db, EmployeeID, StartDate).Select(c =>
            {
                decimal used = claims.Where(r => r["TreatmentType"].ToString() == c.Key).Sum(r => Amount(r["ReimbursedAmount"]));
                return new Dictionary<string, object>
                {
                    { "TreatmentType", c.Key }, { "Plafond", c.Value }, { "Used", used }, { "Remaining", c.Value - used }
                };
            }).ToList();
        }

        /// <summary>
        /// Sets on each claim row (ClaimAmount) the family category's Percentage, the
        /// ReimbursedAmount (that percentage of the claim, as far as the treatment type's remaining
        /// ceiling of the period reaches, row by row) and the EmployeeAmount left to the employee.
        /// </summary>
        public void CalculateClaim(string EmployeeID, string TreatmentType, string FamilyCategory, string StartDate, string EndDate, List<Dictionary<string, object>> data)
        {
            IDatabase db = DatabaseFactory.Create();
            decimal remaining;
            Ceilings(db, EmployeeID, StartDate).TryGetValue(TreatmentType, out remaining);
            remaining -= Claims(db, EmployeeID, StartDate, EndDate, "").Where(r => r["TreatmentType"].ToString() == TreatmentType).Sum(r => Amount(r["ReimbursedAmount"]));
            var category = db.GetData("PHRBNMEDFAMCAT", Valid(StartDate, "FamilyCategory", FamilyCategory)).FirstOrDefault();
            decimal percentage = category == null ? 0 : Amount(category["Percentage"]);
            foreach (var row in data)
            {
                decimal claimed = Amount(row["ClaimAmount"]);
                decimal reimbursed = Math.Max(0, Math.Min(Math.Round(claimed * percentage / 100, 2), remaining));
                remaining -= reimbursed;
                row["Percentage"] = percentage;
                row["ReimbursedAmount"] = reimbursed;
                row["EmployeeAmount"] = claimed - reimbursed;
            }
        }

        /// <summary>
        /// Counts per cost type the claims of the family member for the treatment type within the
        /// cost type's FrequencyPeriod (months up to StartDate), plus the rows of data unless they
        /// are already saved (Action 2, update). Success when no count passes the cost type's
        /// Frequency; else the message names those cost types, which data lists.
        /// </summary>
        public void CekCostTypeFrequency(string EmployeeID, string StartDate, string MedicalFamily, string TreatmentType, List<Dictionary<string, object>> data, string LangID, string Action, ref SolreraResult result)
        {
            IDatabase db = DatabaseFactory.Create();
            var exceeded = new List<string>();
            foreach (var claimed in data.GroupBy(r => r["CostType"].ToString()))
            {
                var type = db.GetData("PHRBNMEDCOSTYP", Valid(StartDate, "CostType", claimed.Key)).FirstOrDefault();
                if (type == null || type["Frequency"] is DBNull) continue;
                DateTime date = DateConverter.Instance.DateStrDB8ToDatetime(StartDate);
                string from = DateConverter.Instance.DatetimeToDateStrDB8(date.AddMonths(-Convert.ToInt32(type["FrequencyPeriod"])).AddDays(1));
                int count = Claims(db, EmployeeID, from, StartDate, "").Count(r => r["CostType"].ToString() == claimed.Key
                    && r["MedicalFamily"].ToString() == MedicalFamily && r["TreatmentType"].ToString() == TreatmentType);
                if (Action != "2") count += claimed.Count();
                if (count > Convert.ToInt32(type["Frequency"])) exceeded.Add(claimed.Key);
            }
            result.success = exceeded.Count == 0;
            result.data = JsonConvert.SerializeObject(exceeded);
            if (!result.success) result.message = GetMessage.GetMessageWithParam("BN0001", LangID, string.Join(", ", exceeded));
        }

        /// <summary>Gives the claims of data (EmployeeID, HeaderSequence) the status ClaimStatus.</summary>
        public SolreraResult MassUpdateClaimStatus(string ClaimStatus, List<Dictionary<string, object>> data, string Token)
        {
            var result = new SolreraResult();
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var rows = data.Select(r => new Dictionary<string, object>
                {
                    { "EmployeeID", r["EmployeeID"] }, { "HeaderSequence", r["HeaderSequence"] }, { "ClaimStatus", ClaimStatus },
                    { "ChangeBy", user.UserName }, { "ChangeDate", now }
                }).ToList();
                new SolreraDataTable(DatabaseFactory.Create(), "PHRBNMEDCLAIMH") { UpdateDataRows = rows }.Save();
                result.success = true;
                result.data = JsonConvert.SerializeObject(rows);
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message };
            }
            return result;
        }

        /// <summary>The ceiling per treatment type on the date: the employee's grade's, else the one for any grade ('*').</summary>
        private static Dictionary<string, decimal> Ceilings(IDatabase db, string employeeID, string date)
        {
            var pay = db.GetData("PHRPA0003", Valid(date, "EmployeeID", employeeID)).FirstOrDefault();
            string grade = pay == null ? "" : pay["PayrollGrade"].ToString();
            return db.GetData("PHRBNMEDPLAFOND", Valid(date)).Where(r => r["PayrollGrade"].ToString() == grade || r["PayrollGrade"].ToString() == "*")
                .GroupBy(r => r["TreatmentType"].ToString())
                .ToDictionary(g => g.Key, g => Amount(g.OrderBy(r => r["PayrollGrade"].ToString() == "*").First()["Amount"]));
        }

        /// <summary>The rows of the employee's claims dated from..to and not rejected, but claim except, each with its claim's fields.</summary>
        private static List<Dictionary<string, object>> Claims(IDatabase db, string employeeID, string from, string to, string except)
        {
            var where = Valid(null, "EmployeeID", employeeID);
            where.Add(new WhereClause { FieldName = "ClaimDate", Operator = WhereClauseOperator.MoreThanEqual, TargetValue = from });
            where.Add(new WhereClause { FieldName = "ClaimDate", Operator = WhereClauseOperator.LessThanEqual, TargetValue = to });
            var claims = db.GetData("PHRBNMEDCLAIMH", where)
                .Where(h => h["ClaimStatus"].ToString() != Rejected && h["HeaderSequence"].ToString() != except)
                .ToDictionary(h => h["HeaderSequence"].ToString());
            var rows = db.GetData("PHRBNMEDCLAIMD", Valid(null, "EmployeeID", employeeID)).Where(d => claims.ContainsKey(d["HeaderSequence"].ToString())).ToList();
            foreach (var row in rows)
                foreach (var field in claims[row["HeaderSequence"].ToString()])
                    if (!row.ContainsKey(field.Key)) row[field.Key] = field.Value;
            return rows;
        }

        /// <summary>Equal clauses of the name/value pairs, and with a date the rows valid on it.</summary>
        private static List<WhereClause> Valid(string date, params string[] pairs)
        {
            var where = new List<WhereClause>();
            for (int i = 0; i < pairs.Length; i += 2)
                where.Add(new WhereClause { FieldName = pairs[i], Operator = WhereClauseOperator.Equal, TargetValue = pairs[i + 1] });
            if (date != null)
            {
                where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = date });
                where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = date });
            }
            return where;
        }

        private static decimal Amount(object value)
        {
            return value == null || value is DBNull ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}

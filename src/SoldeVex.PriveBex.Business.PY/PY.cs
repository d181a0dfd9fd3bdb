using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>The payroll result of an employee.</summary>
    public class PY
    {
        private readonly IDatabase db = DatabaseFactory.Create();

        /// <summary>
        /// The payslip of the employee for run period RunPeriodYear + RunPeriodMonth: the employee,
        /// the period's dates and the lines paid in it (retro differences with their ForPeriod), each
        /// with the wage type's description.
        /// </summary>
        public object GetXML(string EmployeeID, string RunPeriodMonth, string RunPeriodYear)
        {
            string period = RunPeriodYear + (RunPeriodMonth ?? "").PadLeft(2, '0');
            var rows = db.GetData("PHRPYRESULT", PayrollRun.Eq("EmployeeID", EmployeeID).Concat(PayrollRun.Eq("RunPeriod", period)).ToList())
                .OrderBy(r => r["ForPeriod"].ToString(), StringComparer.Ordinal).ThenBy(r => r["WageType"].ToString(), StringComparer.Ordinal).ToList();
            var own = rows.FirstOrDefault(r => r["ForPeriod"].ToString() == period) ?? rows.FirstOrDefault();
            string end = own == null ? period + "31" : own["EndDate"].ToString();
            var names = db.GetData("PHRPA0001", PayrollRun.Eq("EmployeeID", EmployeeID)).OrderBy(r => r["StartDate"].ToString()).ToList();
            var name = names.LastOrDefault(r => string.CompareOrdinal(r["StartDate"].ToString(), end) <= 0) ?? names.LastOrDefault();
            var descriptions = db.GetData("PHRPYCU0300", PayrollRun.ValidOn(end))
                .GroupBy(r => r["WageTypeDefinition"].ToString()).ToDictionary(g => g.Key, g => g.First()["WTDefinitionDesc"]);
            return new Dictionary<string, object>
            {
                { "EmployeeID", EmployeeID }, { "FullName", name == null ? "" : name["FullName"] }, { "RunPeriod", period },
                { "PayrollGroup", own == null ? "" : own["PayrollGroup"] }, { "StartDate", own == null ? "" : own["StartDate"] },
                { "EndDate", own == null ? "" : own["EndDate"] }, { "PayDate", own == null ? "" : own["PayDate"] },
                {
                    "WageTypes", rows.Select(r => new Dictionary<string, object>
                    {
                        { "WageType", r["WageType"] }, { "Description", descriptions.ContainsKey(r["WageType"].ToString()) ? descriptions[r["WageType"].ToString()] : Technical(r["WageType"].ToString()) },
                        { "ForPeriod", r["ForPeriod"] }, { "Amount", r["Amount"] }, { "Number", r["Number"] }
                    }).ToList()
                }
            };
        }

        private static object Technical(string wageType)
        {
            switch (wageType)
            {
                case PayrollRun.Gross: return "Gross pay";
                case PayrollRun.TaxableGross: return "Taxable gross";
                case PayrollRun.IncomeTax: return "Income tax";
                case PayrollRun.NetPay: return "Net pay";
                default: return "";
            }
        }
    }
}

/*
 * Reads stored payroll results back out in two shapes: one employee's payslip for a run period,
 * and a finance journal that sums a run's results by G/L account. Both build their query
 * conditions with PayrollRun's Eq and ValidOn helpers. Both read master data valid at a date: the
 * name record and wage type descriptions at the period end, and the G/L mapping at the posting
 * date. The journal method reports failures inside its body through the message parameter and a
 * null return instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>The payroll results: an employee's payslip and the finance journal of a run.</summary>
    public class PY
    {
        /// <summary>
        /// One database handle per instance, used by both methods.
        /// </summary>
        private readonly IDatabase db = DatabaseFactory.Create();

        /// <summary>
        /// The payslip of the employee for run period RunPeriodYear + RunPeriodMonth: the employee,
        /// the period's dates and the lines paid in it (retro differences with their ForPeriod), each
        /// with the wage type's description.
        /// </summary>
        public object GetXML(string EmployeeID, string RunPeriodMonth, string RunPeriodYear)
        {
            // Builds the period key as the year plus the month padded to two digits, e.g. "2024"
            // and "3" give "202403"; a null month gives the year followed by "00".
            string period = RunPeriodYear + (RunPeriodMonth ?? "").PadLeft(2, '0');
            // Sorting by ForPeriod first groups retro lines by the period they correct, e.g. every
            // "202401" line comes before the "202403" lines, with wage types in ordinal order
            // within each group.
            var rows = db.GetData("PHRPYRESULT", PayrollRun.Eq("EmployeeID", EmployeeID).Concat(PayrollRun.Eq("RunPeriod", period)).ToList())
                .OrderBy(r => r["ForPeriod"].ToString(), StringComparer.Ordinal).ThenBy(r => r["WageType"].ToString(), StringComparer.Ordinal).ToList();
            // Header data comes from a row of the run period itself; if only retro rows exist, the
            // earliest ForPeriod row is used; with no rows at all, own is null.
            var own = rows.FirstOrDefault(r => r["ForPeriod"].ToString() == period) ?? rows.FirstOrDefault();
            // With no rows, day 31 of the run period serves as the reference date, e.g. 202403
            // gives 20240331.
            string end = own == null ? period + "31" : own["EndDate"].ToString();
            var names = db.GetData("PHRPA0001", PayrollRun.Eq("EmployeeID", EmployeeID)).OrderBy(r => r["StartDate"].ToString()).ToList();
            // Takes the latest name record that starts on or before the end date, compared as
            // ordinal strings; if every record starts later, the latest one overall is used, and
            // with none FullName is empty.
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

        /// <summary>
        /// The finance journal of the payroll results of RunPeriod (of the company, pay group,
        /// payroll area, cost center and employee when given, and of the employees menu MenuID lets
        /// the user reach): a PTRFINANCEHEAD row dated PostingDate (DocStatus 2, to be posted) and
        /// one PTRFINANCEITEM row per G/L account of the wage types (PHRPYGLACCOUNT of the company or
        /// '*': D debit, C credit; other wage types are not posted). Null, with the reason in
        /// message, when there is nothing to post or debit and credit differ.
        /// </summary>
        public Dictionary<string, object> FinanceJournal(string CompanyID, string PayGroup, string EmployeeArea, string CostCenter, string EmployeeID, string RunPeriod, string MenuID, string Token, string PostingDate, out List<Dictionary<string, object>> items, ref SolreraMessage message)
        {
            // Set before the try so the caller always gets a list, which the catch empties on
            // failure.
            items = new List<Dictionary<string, object>>();
            try
            {
                UserData user = UserData.GetByToken(Token);
                var where = PayrollRun.Eq("RunPeriod", RunPeriod ?? "");
                var filters = new[] { "PayrollGroup", PayGroup, "CompanyID", CompanyID, "PayrollArea", EmployeeArea, "CostCenter", CostCenter, "EmployeeID", EmployeeID };
                // The array holds column/value pairs; a null or empty value adds no condition, so
                // that filter covers every value.
                for (int i = 0; i < filters.Length; i += 2)
                    if (!string.IsNullOrEmpty(filters[i + 1])) where.AddRange(PayrollRun.Eq(filters[i], filters[i + 1]));
                // Keeps only the results of employees the user may reach through MenuID.
                var rows = PY_PARAM.Authorised(db, db.GetData("PHRPYRESULT", where), MenuID, user);
                var companies = rows.Select(r => r["CompanyID"].ToString()).Distinct().ToList();
                // The head row carries a single company. With no rows, the zero-balance check
                // below throws before companies[0] is read.
                if (companies.Count > 1) throw new InvalidOperationException("The payroll results of " + RunPeriod + " belong to several companies; give the company.");

                var accounts = db.GetData("PHRPYGLACCOUNT", PayrollRun.ValidOn(PostingDate)).ToList();
                var balance = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
                foreach (var row in rows)
                {
                    var account = accounts.Where(a => a["WageType"].ToString() == row["WageType"].ToString() && (a["CompanyID"].ToString() == row["CompanyID"].ToString() || a["CompanyID"].ToString() == "*"))
                        .OrderBy(a => a["CompanyID"].ToString() == "*").FirstOrDefault();
                    if (account == null) continue;
                    string gl = account["GLAccount"].ToString();
                    // Keeps a signed net per account: D adds the amount and C subtracts it. For
                    // example, 1000 debited and 1000 credited to the same account net to 0.
                    balance[gl] = (balance.ContainsKey(gl) ? balance[gl] : 0) + (account["DebitCredit"].ToString() == "D" ? 1 : -1) * (decimal)row["Amount"];
                }
                // Debit is the sum of the positive nets and credit is the magnitude of the
                // negative ones; the journal only balances when they are equal.
                decimal debit = balance.Values.Where(v => v > 0).Sum(), credit = -balance.Values.Where(v => v < 0).Sum();
                if (debit == 0 && credit == 0) throw new InvalidOperationException("There are no payroll results of " + RunPeriod + " to post.");
                if (debit != credit) throw new InvalidOperationException("The payroll posting of " + RunPeriod + " does not balance: debit " + debit + ", credit " + credit + ".");

                string notes = "Payroll " + RunPeriod + (string.IsNullOrEmpty(PayGroup) ? "" : " " + PayGroup);
                // Accounts that net to zero get no item.
                foreach (var line in balance.Where(b => b.Value != 0))
                    items.Add(new Dictionary<string, object>
                    {
                        { "DocNo", "" }, { "DocItemID", "" }, { "FlagCrud", "I" }, { "GLAccountID", line.Key },
                        { "AmountDebet", Math.Max(line.Value, 0) }, { "AmountCredit", Math.Max(-line.Value, 0) },
                        { "AmountDebetCompCurr", Math.Max(line.Value, 0) }, { "AmountCreditCompCurr", Math.Max(-line.Value, 0) },
                        { "ItemStatus", "1" }, { "Notes", notes }, { "CreateBy", "" }, { "CreateDate", "" }, { "ChangeBy", "" }, { "ChangeDate", "" }
                    });
                return new Dictionary<string, object>
                {
                    { "DocNo", "" }, { "DocType", "" }, { "DocDate", PostingDate }, { "DocStatus", "2" }, { "CompanyID", companies[0] },
                    { "PostingDate", PostingDate }, { "FiscalYear", PostingDate.Substring(0, 4) }, { "IntDocRef", "" }, { "DocTypeRef", "" },
                    { "Notes", notes }, { "CreateBy", "" }, { "CreateDate", "" }, { "ChangeBy", "" }, { "ChangeDate", "" }
                };
            }
            catch (Exception ex)
            {
                // Every exception in the try, including a failed token lookup, ends here as an
                // error message with a null head.
                message.type = MessageType.Error;
                message.text = ex.Message;
                items.Clear();
                return null;
            }
        }

        /// <summary>
        /// Labels for the technical wage types the payroll run writes itself; any other wage type
        /// gets an empty description.
        /// </summary>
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

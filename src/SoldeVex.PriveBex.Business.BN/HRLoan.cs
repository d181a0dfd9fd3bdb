using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;

namespace SoldeVex.PriveBex.Business.BN
{
    /// <summary>Employee loans: the monthly repayment schedule of a loan.</summary>
    public class HRLoan
    {
        private static readonly HRLoan instance = new HRLoan();

        public static HRLoan Instance { get { return instance; } }

        /// <summary>
        /// The loan is the sum of the payments to the employee (Amount). It is repaid in Tenor
        /// monthly instalments from the month of header StartDate, with InterestRate percent a year
        /// by InterestMethod: F flat (interest on the loan, equal principal), A annuity (equal
        /// instalments, interest on the balance), else effective (interest on the balance, equal
        /// principal). Each repayment (Date, Amount) lowers the balance in its month, which ends
        /// the schedule early. The last instalment clears the balance. data: the Schedule rows and
        /// the totals.
        /// </summary>
        public SolreraResult LoanSimulation(Dictionary<string, object> header, List<Dictionary<string, object>> payment, List<Dictionary<string, object>> repayment)
        {
            var result = new SolreraResult();
            try
            {
                repayment = repayment ?? new List<Dictionary<string, object>>();
                decimal loan = payment.Sum(p => Number(p["Amount"]));
                int tenor = Convert.ToInt32(header["Tenor"]);
                decimal rate = Number(header["InterestRate"]) / 1200;
                string method = header["InterestMethod"].ToString();
                decimal annuity = rate == 0 ? loan / tenor : loan * rate / (1 - (decimal)Math.Pow((double)(1 + rate), -tenor));
                DateTime start = DateConverter.Instance.DateStrDB8ToDatetime(header["StartDate"].ToString());
                string paidUpTo = "";
                decimal balance = loan;
                var schedule = new List<Dictionary<string, object>>();
                for (int period = 1; period <= tenor && balance > 0; period++)
                {
                    DateTime date = start.AddMonths(period - 1);
                    decimal interest = Math.Round((method == "F" ? loan : balance) * rate, 2);
                    decimal principal = Math.Round(method == "A" ? annuity - interest : loan / tenor, 2);
                    if (period == tenor || principal > balance) principal = balance;
                    balance -= principal;
                    string monthEnd = DateConverter.Instance.DatetimeToDateStrDB8(new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1));
                    decimal extra = Math.Min(balance, repayment.Where(r => string.CompareOrdinal(r["Date"].ToString(), paidUpTo) > 0
                        && string.CompareOrdinal(r["Date"].ToString(), monthEnd) <= 0).Sum(r => Number(r["Amount"])));
                    paidUpTo = monthEnd;
                    balance -= extra;
                    schedule.Add(new Dictionary<string, object>
                    {
                        { "Period", period }, { "Date", DateConverter.Instance.DatetimeToDateStrDB8(date) }, { "Principal", principal },
                        { "Interest", interest }, { "Instalment", principal + interest }, { "Repayment", extra }, { "Balance", balance }
                    });
                }
                result.data = JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "Schedule", schedule }, { "LoanAmount", loan },
                    { "TotalPrincipal", schedule.Sum(s => (decimal)s["Principal"]) }, { "TotalRepayment", schedule.Sum(s => (decimal)s["Repayment"]) },
                    { "TotalInterest", schedule.Sum(s => (decimal)s["Interest"]) }, { "TotalInstalment", schedule.Sum(s => (decimal)s["Instalment"]) }
                });
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        private static decimal Number(object value)
        {
            return value == null || value.ToString() == "" ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Finance Excel uploads hand reading, checking and saving to UploadData.Instance, each passing a
 * callback over the parsed rows, as sheet row number and values, and the UploadResult. Balances
 * and journals both get the run's company and fiscal period through SetPeriod. Journals are also
 * grouped by DocNo, and every line of a journal that does not balance is reported and dropped.
 * Initial cumulative pay is handed over as is.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.Upload
{
    /// <summary>
    /// Finance and payroll uploads of Excel files, checked and saved as master-data uploads are
    /// (Data.Element.UploadData).
    /// </summary>
    public class Upload
    {
        private static readonly Upload instance = new Upload();

        public static Upload Instance { get { return instance; } }

        /// <summary>
        /// Balances (e.g. PTRACCBALANCE) of CompanyID for FiscalYearRun/FiscalPeriodRun: every row
        /// gets that company, year and period; IsClearFirst "1" deletes the period's rows first.
        /// </summary>
        public UploadResult UploadBalance(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message, string CompanyID, string FiscalYearRun, string FiscalPeriodRun, string IsClearFirst)
        {
            // These clauses select exactly this company, year and period; they are passed on only
            // when IsClearFirst is "1", otherwise null is passed.
            var period = new List<WhereClause>
            {
                new WhereClause { FieldName = "CompanyID", Operator = WhereClauseOperator.Equal, TargetValue = CompanyID },
                new WhereClause { FieldName = "FiscalYear", Operator = WhereClauseOperator.Equal, TargetValue = FiscalYearRun },
                new WhereClause { FieldName = "FiscalPeriod", Operator = WhereClauseOperator.Equal, TargetValue = FiscalPeriodRun }
            };
            // This callback ignores the result and only stamps the period.
            return UploadData.Instance.Upload(tableName, tmpFilePath, Token, forceAction, simulate, ref message,
                (rows, result) => SetPeriod(rows, CompanyID, FiscalYearRun, FiscalPeriodRun), IsClearFirst == "1" ? period : null);
        }

        /// <summary>
        /// Journal lines (e.g. PTRACCJOURNAL) of CompanyID for FiscalYearRun/FiscalPeriodRun. The
        /// lines of a journal (DocNo) whose AmountDebet and AmountCredit sums differ are reported
        /// and not saved.
        /// </summary>
        public UploadResult UploadJurnal(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message, string CompanyID, string FiscalYearRun, string FiscalPeriodRun)
        {
            return UploadData.Instance.Upload(tableName, tmpFilePath, Token, forceAction, simulate, ref message, (rows, result) =>
            {
                SetPeriod(rows, CompanyID, FiscalYearRun, FiscalPeriodRun);
                // ToList builds every group before the loop, so removing lines from rows below
                // cannot disturb the enumeration. Lines without a DocNo field all share one
                // journal keyed "".
                foreach (var journal in rows.GroupBy(r => r.Values.TryGetValue("DocNo", out object no) ? no.ToString() : "").ToList())
                {
                    // A missing or unparseable amount counts as 0. E.g. a line with debit 100 and
                    // a line with credit 90 give 10, so both are refused.
                    decimal difference = journal.Sum(r => Amount(r.Values, "AmountDebet") - Amount(r.Values, "AmountCredit"));
                    if (difference == 0) continue;
                    // Each line of the journal gets its own error and ErrorRows count before it is
                    // removed from rows.
                    foreach (var row in journal)
                    {
                        result.Errors.Add(tableName + " row " + row.Row + ": journal " + journal.Key + " does not balance (debit - credit = " + difference.ToString(CultureInfo.InvariantCulture) + ")");
                        result.ErrorRows++;
                        rows.Remove(row);
                    }
                }
            });
        }

        public UploadResult UploadInitPayCumm(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message)
        {
            return UploadData.Instance.UploadInitPayCumm(tableName, tmpFilePath, Token, forceAction, simulate, ref message);
        }

        /// <summary>
        /// Overwrites these three columns on every row, replacing whatever values the file gave
        /// them.
        /// </summary>
        private static void SetPeriod(List<(int Row, Dictionary<string, object> Values)> rows, string companyID, string fiscalYear, string fiscalPeriod)
        {
            foreach (var row in rows)
            {
                row.Values["CompanyID"] = companyID;
                row.Values["FiscalYear"] = fiscalYear;
                row.Values["FiscalPeriod"] = fiscalPeriod;
            }
        }

        private static decimal Amount(Dictionary<string, object> row, string field)
        {
            decimal amount;
            // With NumberStyles.Any and the invariant culture, "1,250.75" parses as 1250.75. Text
            // that does not parse gives 0, not an error.
            return row.TryGetValue(field, out object value) && decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out amount) ? amount : 0;
        }
    }
}

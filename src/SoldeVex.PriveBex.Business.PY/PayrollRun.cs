/*
 * Runs a payroll for one pay group and period and writes the results as wage type lines. Run reads
 * the control and calendar rows, builds the list of retro periods, loads wage type definitions,
 * tariffs and pay scales into fields, then selects the employees and, for each, computes every
 * retro period and the current one through Compute. Compute prorates regular pay by days, adds
 * dated pay and transactions, and hands a TaxCase to the subclass's ComputeTax, which can use
 * YearToDate, MonthsPaid, Ptkp, Brackets, Article17 and OccupationalCost. The cached fields must
 * be set by Run before Compute or Rate is called. Unless simulating, Save replaces the employees'
 * stored results in one transaction; the static where-clause builders are also used by PY_PARAM.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Security;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>
    /// The payroll run both tax rules share (Business.PY and Business.PY.Pajak2024 differ only in
    /// IncomeTax). It pays the current period (PHRPYCONTROL.CurrentPeriod, dates from PHRPYPERIOD of
    /// the calendar "period") of the pay group to the active employees (PHRPA0002 status 01) of the
    /// group in range: regular pay (PHRPA0004) prorated by the days the employee and the row are
    /// valid in the period, irregular pay (PHRPA0005) and payroll transactions (PHRPA0015) dated in
    /// the period, then gross /101, taxable gross /102, income tax /401 and net pay /560
    /// (gross - deductions - tax). With forceRetro the periods from the retro month up to the
    /// current one are computed again and their differences to what was paid for them are paid now
    /// (rows with ForPeriod = that period). Results go to PHRPYRESULT (RunPeriod = the current
    /// period), replacing the employee's earlier run of the period, unless simulate.
    /// </summary>
    public abstract class PayrollRun
    {
        /// <summary>
        /// Total wage types start with "/", which makes Class return "" for them so they are never
        /// counted as earnings or deductions.
        /// </summary>
        public const string Gross = "/101", TaxableGross = "/102", IncomeTax = "/401", NetPay = "/560";
        /// <summary>
        /// Stored amounts are parsed with en-US so a '.' decimal separator is read the same
        /// whatever the server culture is.
        /// </summary>
        protected static readonly CultureInfo EnUs = CultureInfo.CreateSpecificCulture("en-US");
        protected readonly IDatabase db = DatabaseFactory.Create();

        /// <summary>Name of the tax rule, kept in PHRPYRESULT.TaxRule.</summary>
        protected abstract string TaxRule { get; }

        /// <summary>The income tax of the employee for one period (negative: a refund).</summary>
        protected abstract decimal ComputeTax(TaxCase tax);

        /// <summary>
        /// Per-run caches keyed by wage type, each list in StartDate order; Run fills them for the
        /// span from the first retro start to the current period's end, and Rate and Definition
        /// read only from them.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> definitions, tariffs, scales;
        /// <summary>
        /// Set by Run from the ENCRYPTPAYROLL parameter; when true, Rate passes the row's Amount
        /// through SQLUtil.SDE before parsing it.
        /// </summary>
        private bool encrypted;

        /// <summary>Runs the payroll for the keys of param (see PY.asmx NewPayrollExecution).</summary>
        protected SolreraResult Run(Dictionary<string, object> param)
        {
            // Every outcome is reported in this result; exceptions are caught below and never
            // reach the caller.
            var result = new SolreraResult();
            try
            {
                UserData user = UserData.GetByToken(Text(param, "Token"));
                string calendar = Text(param, "period"), group = Text(param, "payGroup");
                var control = db.GetData("PHRPYCONTROL", Eq("PayrollGroup", group)).FirstOrDefault();
                // Without a control row there is no current period to pay, so the whole run stops
                // here before any data is read.
                if (control == null) throw new InvalidOperationException("Pay group " + group + " has no payroll control.");
                if (control["StatusCode"].ToString() == "C") throw new InvalidOperationException("The payroll of pay group " + group + " is closed.");
                string current = control["CurrentPeriod"].ToString();
                Period period = GetPeriod(calendar, current);

                var retro = new List<Period>();
                // forceRetro may arrive as a bool or a string such as "true"; Convert.ToBoolean
                // accepts both.
                if (param.ContainsKey("forceRetro") && Convert.ToBoolean(param["forceRetro"]))
                {
                    // The month is padded so "2024" and "3" give "202403", comparable as text with
                    // yyyyMM period ids.
                    string from = Text(param, "forceRetroYear") + Text(param, "forceRetroMonth").PadLeft(2, '0');
                    // Periods compare as yyyyMM strings, so ordinal order is date order; a retro
                    // start before RetroLimit fails the run.
                    if (string.CompareOrdinal(from, control["RetroLimit"].ToString()) < 0)
                        throw new InvalidOperationException("The retro period " + from + " lies before the retro limit " + control["RetroLimit"] + ".");
                    // Collects each period from the retro start up to, not including, the current
                    // one; a start at or after current gives no retro periods. Each must exist in
                    // the calendar or GetPeriod throws.
                    for (string p = from; string.CompareOrdinal(p, current) < 0; p = NextPeriod(p)) retro.Add(GetPeriod(calendar, p));
                }

                var row = db.GetData("PHRPYCU0307", Eq("PayrollParameter", "ENCRYPTPAYROLL")).FirstOrDefault();
                // Any value other than "1", or no parameter row, leaves amounts read as plain
                // numbers.
                encrypted = row != null && row["Value"].ToString() == "1";
                // Definitions must cover the retro periods too, so the load starts at the earliest
                // period to be computed.
                string first = retro.Count > 0 ? retro[0].StartDate : period.StartDate;
                definitions = Load("PHRPYCU0300", "WageTypeDefinition", first, period.EndDate);
                tariffs = Load("PHRPYCU0303", "WageType", first, period.EndDate);
                scales = Load("PHRPYCU0304", "WageType", first, period.EndDate);

                // Employees valid on at least one day of the period, active and in the group; the
                // optional filters below narrow this further.
                var where = Overlap(period.StartDate, period.EndDate);
                where.AddRange(Eq("PayrollGroup", group));
                where.AddRange(Eq("EmployeeStatus", "01"));
                // The request keys empType and empSubType map to the columns EmployeeType and
                // EmployeeSubType; an empty value adds no filter.
                foreach (string key in new[] { "empType", "empSubType" })
                    if (Text(param, key) != "") where.AddRange(Eq(key == "empType" ? "EmployeeType" : "EmployeeSubType", Text(param, key)));
                where.AddRange(EmployeeRange(Text(param, "empIDStart"), Text(param, "empIDEnd")));
                // One entry per employee even with several assignment rows in the period, in
                // ordinal order so results come out stably.
                var employees = db.GetData("PHRPA0002", where).Select(r => r["EmployeeID"].ToString()).Distinct().OrderBy(e => e, StringComparer.Ordinal).ToList();

                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var rows = new List<Dictionary<string, object>>();
                var paid = new List<object>();
                var done = new List<string>();
                foreach (string employee in employees)
                {
                    // Lines of this employee's run so far; each retro Compute sees the differences
                    // of earlier retro periods through it, for YearToDate.
                    var pending = new List<Dictionary<string, object>>();
                    foreach (Period p in retro)
                    {
                        Block block = Compute(employee, group, p, current, pending);
                        // Earlier results for that period, except those of the current run period,
                        // which this run will replace.
                        var old = db.GetData("PHRPYRESULT", Eq("EmployeeID", employee).Concat(Eq("ForPeriod", p.Id)).ToList())
                            .Where(r => r["RunPeriod"].ToString() != current).ToList();
                        // The union keeps wage types that were paid before but are no longer
                        // computed, so their full old amount is reversed by a negative difference.
                        foreach (string wageType in block.Amounts.Keys.Union(old.Select(r => r["WageType"].ToString())).ToList())
                        {
                            // Example: /560 paid 5,000,000 for 202403 and recomputed as 5,200,000
                            // gives a line of 200,000 with ForPeriod 202403.
                            decimal diff = block.Amount(wageType) - old.Where(r => r["WageType"].ToString() == wageType).Sum(r => (decimal)r["Amount"]);
                            if (diff != 0) pending.Add(block.Row(employee, wageType, diff, 0));
                        }
                    }
                    // The current period is computed last so its tax can take the retro
                    // differences into account.
                    Block pay = Compute(employee, group, period, current, pending);
                    // Employees with no active day in the period, or outside the requested payroll
                    // area, are skipped with their retro lines, and their stored results are left
                    // untouched.
                    if (pay.Days == 0 || (Text(param, "empArea") != "" && pay.PayrollArea != Text(param, "empArea"))) continue;
                    done.Add(employee);
                    // Current lines carry the paid days or number of units; retro lines always
                    // carry 0.
                    var lines = pending.Concat(pay.Amounts.Select(a => pay.Row(employee, a.Key, a.Value, pay.Numbers.ContainsKey(a.Key) ? pay.Numbers[a.Key] : 0))).ToList();
                    foreach (var line in lines)
                    {
                        // Every line, retro included, is stamped with the current run period, so
                        // Save can replace exactly this run's lines later.
                        line["RunPeriod"] = current; line["PayrollGroup"] = group; line["PayrollPeriod"] = calendar; line["PayDate"] = period.PayDate;
                        line["TaxRule"] = TaxRule; line["CreateBy"] = user.UserName; line["CreateDate"] = now;
                    }
                    rows.AddRange(lines);
                    // The net of all retro differences, paid on top of this period's net in
                    // Payment.
                    decimal retroNet = pending.Where(l => l["WageType"].ToString() == NetPay).Sum(l => (decimal)l["Amount"]);
                    paid.Add(new
                    {
                        EmployeeID = employee, FullName = FullName(employee, period.EndDate), RunPeriod = current, PaidDays = pay.Days,
                        Gross = pay.Amount(Gross), Tax = pay.Amount(IncomeTax), Net = pay.Amount(NetPay), RetroNet = retroNet,
                        Payment = pay.Amount(NetPay) + retroNet,
                        WageTypes = lines.Select(l => new { WageType = l["WageType"], ForPeriod = l["ForPeriod"], Amount = l["Amount"], Number = l["Number"] })
                    });
                }

                bool simulate = param.ContainsKey("simulate") && Convert.ToBoolean(param["simulate"]);
                // Only employees in done have their earlier results of this run period deleted.
                if (!simulate) Save(done, current, rows);
                // The summary is answered as JSON text, whether simulated or saved.
                result.data = JSONHelper.objectToJson(paid);
                result.totalRecords = paid.Count;
                result.success = true;
                result.message.type = MessageType.Success;
                result.message.text = "Payroll " + current + " of pay group " + group + (simulate ? " simulated" : " computed") + " for " + paid.Count + " employee(s).";
            }
            catch (Exception ex)
            {
                result.success = false;
                result.message.type = MessageType.Error;
                result.message.text = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }
            return result;
        }

        /// <summary>Replaces the results of run period current of the employees by rows in one transaction.</summary>
        private void Save(List<string> employees, string current, List<Dictionary<string, object>> rows)
        {
            // The cast needs db to come from a DatabaseBase, which gives access to the
            // transaction.
            var database = ((DatabaseBase)db).Database;
            database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // New rows and deletions are written by one SaveNonCommit, so deletes and inserts
                // share the transaction.
                var table = new SolreraDataTable(db, "PHRPYRESULT") { NewDataRows = rows, DeleteDataRows = new List<Dictionary<string, object>>() };
                foreach (string employee in employees)
                    table.DeleteDataRows.AddRange(db.GetData("PHRPYRESULT", Eq("EmployeeID", employee).Concat(Eq("RunPeriod", current)).ToList()));
                // If this throws, the commit is skipped and the finally still closes the
                // transaction.
                table.SaveNonCommit("");
                database.CommitTransaction();
            }
            finally
            {
                database.CloseTransaction();
            }
        }

        /// <summary>The pay of one employee for period p as if it were paid now (pending: lines of this run so far).</summary>
        private Block Compute(string employee, string group, Period p, string current, List<Dictionary<string, object>> pending)
        {
            // A Block with zero Days is the signal to Run that the employee is not paid for p.
            var block = new Block(p);
            // Only assignments that keep the employee active in this pay group count; rows for
            // another group or status give no paid days.
            var assignments = EmployeeRows("PHRPA0002", employee, p)
                .Where(r => r["EmployeeStatus"].ToString() == "01" && r["PayrollGroup"].ToString() == group).OrderBy(r => r["StartDate"].ToString()).ToList();
            var settings = EmployeeRows("PHRPA0003", employee, p);
            // The paid days of p are the period days covered by any qualifying assignment; a
            // mid-month join or leave reduces the count.
            var active = p.Dates.Where(d => assignments.Any(r => ValidOn(r, d))).ToList();
            block.Days = active.Count;
            if (active.Count == 0) return block;
            string last = active.Last();
            // Company and cost center come from the assignment valid on the last paid day, so a
            // transfer within the period books to the newer one.
            var assignment = assignments.Last(r => ValidOn(r, last));
            block.CompanyID = assignment["CompanyID"].ToString();
            block.CostCenter = assignment["CostCenter"].ToString();
            var setting = settings.LastOrDefault(r => ValidOn(r, last));
            block.PayrollArea = setting == null ? "" : setting["PayrollArea"].ToString();

            // LastPeriod is true when the last paid day falls before the period end, that is, the
            // employee leaves within the period.
            var tax = new TaxCase { EmployeeID = employee, Period = p, RunPeriod = current, Pending = pending, LastPeriod = last != p.EndDate };
            foreach (var row in EmployeeRows("PHRPA0004", employee, p))
            {
                string wageType = row["WageType"].ToString();
                // A pay row counts only on days both it and the employee are valid; rows outside
                // the active days add nothing.
                var days = active.Where(d => ValidOn(row, d)).ToList();
                if (days.Count == 0) continue;
                // The monthly rate is summed per day and divided by the period's days, then
                // rounded to cents. Example: 3,000,000 valid 15 of 30 days gives 1,500,000.
                decimal amount = Math.Round(days.Sum(d => Rate(row, settings.LastOrDefault(s => ValidOn(s, d)), d)) / p.Dates.Count, 2);
                block.Add(wageType, amount, days.Count);
                if (Class(wageType, p.EndDate) == "E") tax.Regular += amount;
            }
            foreach (string table in new[] { "PHRPA0005", "PHRPA0015" })
                foreach (var row in EmployeeRows(table, employee, p).Where(r => string.CompareOrdinal(r["StartDate"].ToString(), p.StartDate) >= 0))
                {
                    string wageType = row["WageType"].ToString();
                    decimal amount = decimal.Parse(row["Amount"].ToString(), EnUs);
                    block.Add(wageType, amount, 0);
                    if (Class(wageType, p.EndDate) == "E") tax.Irregular += amount;
                }

            decimal gross = 0, deductions = 0;
            // ToList takes a copy so the totals below can be added to Amounts afterwards; every
            // class but D, including N, counts toward gross.
            foreach (var amount in block.Amounts.ToList())
                if (Class(amount.Key, p.EndDate) == "D") deductions += amount.Value; else gross += amount.Value;
            var status = settings.LastOrDefault(r => ValidOn(r, last));
            // A missing or empty tax status falls back to TK/0 so Ptkp always gets a status to
            // look up.
            tax.TaxStatus = status == null || status["TaxStatus"] is DBNull || status["TaxStatus"].ToString() == "" ? "TK/0" : status["TaxStatus"].ToString();
            // Tax is computed before the totals are added, so ComputeTax sees only the TaxCase,
            // not /101 or /560 of this block.
            decimal incomeTax = ComputeTax(tax);
            block.Add(Gross, gross, 0);
            block.Add(TaxableGross, tax.Regular + tax.Irregular, 0);
            block.Add(IncomeTax, incomeTax, 0);
            // Net pay carries the paid days as its number, which the result lines then show.
            block.Add(NetPay, gross - deductions - incomeTax, block.Days);
            return block;
        }

        /// <summary>
        /// The monthly rate of a regular pay row on day d: D (and any other valuation) its own
        /// amount, I1 the tariff constant (PHRPYCU0303) and I2 the pay scale of the employee's
        /// payroll type, area, class and grade (PHRPYCU0304, '*' any) times Number (none: 1).
        /// </summary>
        private decimal Rate(Dictionary<string, object> row, Dictionary<string, object> setting, string d)
        {
            string wageType = row["WageType"].ToString();
            var definition = Definition(wageType, d);
            string valuation = definition == null ? "" : definition["Valuation"].ToString();
            // A null or zero Number counts as 1, so a row without a quantity still pays its rate
            // once.
            decimal number = row["Number"] is DBNull || (decimal)row["Number"] == 0 ? 1 : (decimal)row["Number"];
            if (valuation == TarifContantKey.I1.ToString())
            {
                // The first active tariff row valid on d; none found gives a rate of 0 rather than
                // an error.
                var constant = Rows(tariffs, wageType).FirstOrDefault(t => t["IsActive"].ToString() == "1" && ValidOn(t, d));
                return constant == null ? 0 : (decimal)constant["Amount"] * number;
            }
            if (valuation == TarifContantKey.I2.ToString())
            {
                // Each of the four columns of the scale must match the employee's setting or hold
                // '*'; without a setting valid on d no scale matches and the rate is 0.
                var scale = Rows(scales, wageType).FirstOrDefault(t => t["IsActive"].ToString() == "1" && ValidOn(t, d) && setting != null
                    && new[] { "PayrollType", "PayrollArea", "PayrollClass", "PayrollGrade" }.All(c => t[c].ToString() == "*" || t[c].ToString() == setting[c].ToString()));
                return scale == null ? 0 : (decimal)scale["Amount"] * number;
            }
            string amount = row["Amount"].ToString();
            // Any other valuation, including none, uses the row's own Amount as the monthly rate.
            return decimal.Parse(encrypted ? SQLUtil.SDE(amount, "<payroll-encryption-key>") : amount, EnUs);
        }

        /// <summary>PHRPYCU0300.ProcessingClass: E taxable earning (also when not set), N other earning, D deduction.</summary>
        protected string Class(string wageType, string d)
        {
            // Total wage types are never classed, so they add neither to gross nor to deductions.
            if (wageType.StartsWith("/")) return "";
            var definition = Definition(wageType, d);
            string value = definition == null || definition["ProcessingClass"] is DBNull ? "" : definition["ProcessingClass"].ToString();
            return value == "" ? "E" : value;
        }

        private Dictionary<string, object> Definition(string wageType, string d)
        {
            var rows = Rows(definitions, wageType);
            // Falls back to the latest definition of the wage type when none is valid on d; a wage
            // type with no definition at all gives null.
            return rows.LastOrDefault(r => ValidOn(r, d)) ?? rows.LastOrDefault();
        }

        /// <summary>
        /// The sum of wage type wageType paid for the periods of the year before period p: the
        /// results of other runs, the lines of this run and the initial cumulation (PHRPYINITCUMM,
        /// its latest row of the year before p) of the time before payroll was run here.
        /// </summary>
        protected decimal YearToDate(TaxCase tax, string wageType)
        {
            // Keeps lines of the same calendar year as p and an earlier ForPeriod; for p 202405
            // these are 202401 to 202404.
            Func<Dictionary<string, object>, bool> before = r => r["WageType"].ToString() == wageType
                && r["ForPeriod"].ToString().StartsWith(tax.Period.Id.Substring(0, 4)) && string.CompareOrdinal(r["ForPeriod"].ToString(), tax.Period.Id) < 0;
            // Stored results of the current run period are left out because this run's own lines
            // arrive through Pending instead.
            var stored = db.GetData("PHRPYRESULT", Eq("EmployeeID", tax.EmployeeID).Concat(Eq("WageType", wageType)).ToList())
                .Where(r => r["RunPeriod"].ToString() != tax.RunPeriod);
            // InitialCumulation is ordered by fiscal period, so the last matching row is the
            // latest before p.
            var initial = InitialCumulation(tax).LastOrDefault(r => r["WageType"].ToString() == wageType);
            return stored.Concat(tax.Pending).Where(before).Sum(r => (decimal)r["Amount"]) + (initial == null ? 0 : (decimal)initial["Amount"]);
        }

        /// <summary>The months of the year before period p the employee was paid for (here or in the initial cumulation).</summary>
        protected int MonthsPaid(TaxCase tax)
        {
            // Counts a month once per distinct ForPeriod month, however many runs or retro lines
            // paid it.
            var months = db.GetData("PHRPYRESULT", Eq("EmployeeID", tax.EmployeeID).Concat(Eq("WageType", NetPay)).ToList())
                .Select(r => r["ForPeriod"].ToString())
                .Where(f => f.StartsWith(tax.Period.Id.Substring(0, 4)) && string.CompareOrdinal(f, tax.Period.Id) < 0).Select(f => f.Substring(4)).ToList();
            var initial = InitialCumulation(tax).LastOrDefault();
            // An initial cumulation up to FiscalPeriod 3 adds months 01 to 03; with results for
            // 202404 the count for 202405 is 4.
            if (initial != null) months.AddRange(Enumerable.Range(1, int.Parse(initial["FiscalPeriod"].ToString())).Select(m => m.ToString("00")));
            return months.Distinct().Count();
        }

        private List<Dictionary<string, object>> InitialCumulation(TaxCase tax)
        {
            // FiscalPeriod is padded to two digits so "3" and "03" compare correctly with the
            // month of p.
            return db.GetData("PHRPYINITCUMM", Eq("EmployeeID", tax.EmployeeID).Concat(Eq("FiscalYear", tax.Period.Id.Substring(0, 4))).ToList())
                .Where(r => string.CompareOrdinal(r["FiscalPeriod"].ToString().PadLeft(2, '0'), tax.Period.Id.Substring(4)) < 0)
                .OrderBy(r => r["FiscalPeriod"].ToString().PadLeft(2, '0'), StringComparer.Ordinal).ToList();
        }

        /// <summary>The non-taxable income (PTKP) of the tax status and its effective-rate category (PHRPYPTKP).</summary>
        protected Dictionary<string, object> Ptkp(string taxStatus, string d)
        {
            // The PTKP row valid on d; none found stops the run with an error rather than taxing
            // without an allowance.
            var row = db.GetData("PHRPYPTKP", Eq("TaxStatus", taxStatus).Concat(ValidOn(d)).ToList()).FirstOrDefault();
            if (row == null) throw new InvalidOperationException("Tax status " + taxStatus + " has no PTKP on " + d + ".");
            return row;
        }

        /// <summary>The brackets of a tax rule (PHRPYTAXRATE) valid on d, lowest first.</summary>
        protected List<Dictionary<string, object>> Brackets(string rule, string d)
        {
            // Lowest first is required by Article17, which taxes each layer from the previous UpTo
            // to its own.
            return db.GetData("PHRPYTAXRATE", Eq("TaxRule", rule).Concat(ValidOn(d)).ToList()).OrderBy(r => (decimal)r["UpTo"]).ToList();
        }

        /// <summary>
        /// The yearly tax of Article 17 (rule PPH17, each layer at its rate) on the yearly net
        /// income less the PTKP, rounded down to thousands.
        /// </summary>
        protected decimal Article17(decimal yearlyNet, decimal ptkp, string d)
        {
            // Example: yearly net 100,000,500 less PTKP 54,000,000 gives 46,000,500, taken down to
            // 46,000,000; a negative result counts as 0.
            decimal taxable = Math.Floor(Math.Max(0, yearlyNet - ptkp) / 1000) * 1000, tax = 0, below = 0;
            foreach (var bracket in Brackets("PPH17", d))
            {
                decimal upTo = (decimal)bracket["UpTo"];
                // With layers UpTo 60,000,000 at 5 and 250,000,000 at 15, the 46,000,000 above is
                // taxed only in the first: 2,300,000. Income above the last UpTo is taxed by no
                // layer.
                if (taxable > below) tax += (Math.Min(taxable, upTo) - below) * (decimal)bracket["Rate"] / 100;
                below = upTo;
            }
            return tax;
        }

        /// <summary>Occupational cost (biaya jabatan): 5% of the gross, at most 500,000 a month.</summary>
        protected static decimal OccupationalCost(decimal gross, int months)
        {
            // Example: 120,000,000 over 12 months gives 5% of 6,000,000, equal to the cap of
            // 500,000 times 12.
            return Math.Min(gross * 5 / 100, 500000m * months);
        }

        private Period GetPeriod(string calendar, string id)
        {
            // A period missing from the calendar stops the run, since its dates and pay date
            // cannot be known.
            var row = db.GetData("PHRPYPERIOD", Eq("PayrollPeriod", calendar).Concat(Eq("Period", id)).ToList()).FirstOrDefault();
            if (row == null) throw new InvalidOperationException("Payroll calendar " + calendar + " has no dates for period " + id + ".");
            return new Period(id, row["StartDate"].ToString(), row["EndDate"].ToString(), row["PayDate"].ToString());
        }

        private static string NextPeriod(string id)
        {
            // Example: "202412" gives "202501"; the id must be a valid yyyyMM or ParseExact
            // throws.
            DateTime d = DateTime.ParseExact(id + "01", "yyyyMMdd", CultureInfo.InvariantCulture).AddMonths(1);
            return d.ToString("yyyyMM", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// All of the employee's rows valid at some day of p, whatever their own start and end
        /// within it.
        /// </summary>
        private List<Dictionary<string, object>> EmployeeRows(string table, string employee, Period p)
        {
            return db.GetData(table, Eq("EmployeeID", employee).Concat(Overlap(p.StartDate, p.EndDate)).ToList()).ToList();
        }

        private Dictionary<string, List<Dictionary<string, object>>> Load(string table, string key, string from, string to)
        {
            // Rows are sorted by StartDate before grouping, and GroupBy keeps that order, so each
            // list runs oldest first for the LastOrDefault lookups.
            return db.GetData(table, Overlap(from, to)).OrderBy(r => r["StartDate"].ToString())
                .GroupBy(r => r[key].ToString()).ToDictionary(g => g.Key, g => g.ToList());
        }

        private static List<Dictionary<string, object>> Rows(Dictionary<string, List<Dictionary<string, object>>> rows, string key)
        {
            // An unknown wage type gives an empty list, so lookups return null instead of
            // throwing.
            return rows.ContainsKey(key) ? rows[key] : new List<Dictionary<string, object>>();
        }

        protected string FullName(string employee, string d)
        {
            var rows = db.GetData("PHRPA0001", Eq("EmployeeID", employee)).OrderBy(r => r["StartDate"].ToString()).ToList();
            // Prefers the name valid on d, else the latest row; an employee with no rows gives "".
            var row = rows.LastOrDefault(r => ValidOn(r, d)) ?? rows.LastOrDefault();
            return row == null ? "" : row["FullName"].ToString();
        }

        private static bool ValidOn(Dictionary<string, object> row, string d)
        {
            // Dates are yyyyMMdd strings, so ordinal comparison follows calendar order; both ends
            // are inclusive.
            return string.CompareOrdinal(row["StartDate"].ToString(), d) <= 0 && string.CompareOrdinal(row["EndDate"].ToString(), d) >= 0;
        }

        private static string Text(Dictionary<string, object> param, string key)
        {
            return param.ContainsKey(key) && param[key] != null ? param[key].ToString() : "";
        }

        /// <summary>Employees from..to; only one of them given: that one employee; none: all.</summary>
        internal static List<WhereClause> EmployeeRange(string from, string to, string field = "EmployeeID")
        {
            var where = new List<WhereClause>();
            // Example: "100" and "200" give a range; "" and "150" give EmployeeID = 150; both
            // empty add no clause.
            if (from != "" && to != "")
            {
                where.Add(new WhereClause { FieldName = field, Operator = WhereClauseOperator.MoreThanEqual, TargetValue = from });
                where.Add(new WhereClause { FieldName = field, Operator = WhereClauseOperator.LessThanEqual, TargetValue = to });
            }
            else if (from != "" || to != "") where.AddRange(Eq(field, from != "" ? from : to));
            return where;
        }

        internal static List<WhereClause> Eq(string field, object value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }

        /// <summary>Rows valid at some day from..to.</summary>
        internal static List<WhereClause> Overlap(string from, string to)
        {
            // A row overlaps from..to when it starts no later than to and ends no earlier than
            // from.
            return new List<WhereClause>
            {
                new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanEqual, TargetValue = to },
                new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.MoreThanEqual, TargetValue = from }
            };
        }

        internal static List<WhereClause> ValidOn(string d)
        {
            return Overlap(d, d);
        }

        /// <summary>A payroll period: Id yyyyMM, its days as yyyyMMdd.</summary>
        protected class Period
        {
            public Period(string id, string start, string end, string payDate)
            {
                Id = id; StartDate = start; EndDate = end; PayDate = payDate;
                // Dates lists every day inclusive; 20240201 to 20240229 gives 29 entries, used as
                // the divisor for prorating.
                DateTime first = DateConverter.Instance.DateStrDB8ToDatetime(start), last = DateConverter.Instance.DateStrDB8ToDatetime(end);
                Dates = Enumerable.Range(0, (int)(last - first).TotalDays + 1).Select(i => DateConverter.Instance.DatetimeToDateStrDB8(first.AddDays(i))).ToList();
            }

            public string Id, StartDate, EndDate, PayDate;
            public List<string> Dates;
        }

        /// <summary>What the tax rule needs of one employee and period.</summary>
        protected class TaxCase
        {
            /// <summary>
            /// RunPeriod lets YearToDate drop stored results of this run period, which Pending
            /// replaces.
            /// </summary>
            public string EmployeeID, RunPeriod, TaxStatus;
            public Period Period;
            /// <summary>Taxable earnings of the regular pay, and of irregular pay and transactions.</summary>
            public decimal Regular, Irregular;
            /// <summary>The employee leaves the pay group within the period.</summary>
            public bool LastPeriod;
            /// <summary>
            /// Lines of this employee's run computed so far, which YearToDate adds to the stored
            /// results.
            /// </summary>
            public List<Dictionary<string, object>> Pending;
        }

        /// <summary>The wage type amounts of one employee for one period.</summary>
        private class Block
        {
            public Block(Period period) { this.period = period; }

            private readonly Period period;
            /// <summary>
            /// Amounts add up per wage type, so several rows of the same wage type give one total
            /// line.
            /// </summary>
            public readonly Dictionary<string, decimal> Amounts = new Dictionary<string, decimal>();
            public readonly Dictionary<string, int> Numbers = new Dictionary<string, int>();
            public int Days;
            public string CompanyID = "", CostCenter = "", PayrollArea = "";

            public void Add(string wageType, decimal amount, int number)
            {
                Amounts[wageType] = Amount(wageType) + amount;
                // A number of 0 leaves Numbers unchanged, so lines without units show 0.
                if (number > 0) Numbers[wageType] = (Numbers.ContainsKey(wageType) ? Numbers[wageType] : 0) + number;
            }

            public decimal Amount(string wageType)
            {
                return Amounts.ContainsKey(wageType) ? Amounts[wageType] : 0;
            }

            public Dictionary<string, object> Row(string employee, string wageType, decimal amount, int number)
            {
                // Keys are case-insensitive so Save and the field lookups find them whatever the
                // column spelling; ForPeriod and the dates are the block's period, which for retro
                // lines is an earlier one.
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "EmployeeID", employee }, { "ForPeriod", period.Id }, { "WageType", wageType }, { "Amount", amount }, { "Number", number },
                    { "CompanyID", CompanyID }, { "CostCenter", CostCenter }, { "PayrollArea", PayrollArea },
                    { "StartDate", period.StartDate }, { "EndDate", period.EndDate }
                };
            }
        }
    }
}

/*
 * Integration tests that drive the payroll web service classes against a live test database. Each
 * test builds its own pay group, calendar, wage types and employees under a unique prefix from
 * TestDb.Unique, passes JSON strings to the service methods, and checks both the returned JSON and
 * the rows written to the result, control and finance tables. Setup and Employee seed the data,
 * and Run builds the run request. Paid reads one employee's results back keyed by wage type
 * without the prefix, and Data unwraps a successful result. Many tests post a payroll run first,
 * because the retro, delete list, payslip and finance calls read the results that run writes.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class PayrollTests
    {
        /// <summary>
        /// One login serves every test in this class; the static field is set once, when the type
        /// is first used.
        /// </summary>
        private static readonly string Token = AuthenticationTests.Login();

        /// <summary>
        /// Pay group u+G (control at period, calendar u+C of 2024), wage types u+W (taxable), u+N
        /// (not taxed), u+D (deduction); employee u+E1 paid 10,000,000 a month from 2024 (TK/0).
        /// </summary>
        private static string Setup(string period = "202403", string limit = "202401")
        {
            // Every key below starts with this prefix, so tests never collide with each other's
            // rows, and Paid can strip the prefix back off.
            string u = TestDb.Unique("P");
            // The calendar must exist before any run, because a run naming an unknown calendar
            // fails, as PayrollRun_FailsWithoutAnOpenControlOrCalendar checks.
            new PY().GeneratePayrollDate(u + "C", "2024", "2024", Token);
            // The retro limit set here is the earliest period a forced retro may reach, and
            // ForcedRetro_PaysTheDifferencesOfEarlierPeriods_WithinTheRetroLimit depends on it.
            Assert.True(new PY().CreatePayrollControl(Json(new { pay_group_detail = u + "G", pay_group_current_period = period, pay_group_retro_limit = limit }), Token).success);
            // N also gets a default amount of 25,000 in PHRPYCU0303; the first test pays it with
            // Number 2, which gives the 50,000 its comment starts from.
            TestDb.Sql($@"INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, WTDefinitionDesc, Valuation, ProcessingClass) VALUES
  ('{u}W','20000101','99991231','Salary','D','E'),('{u}N','20000101','99991231','Meal','D','N'),('{u}D','20000101','99991231','Loan','D','D');
INSERT INTO PHRPYCU0303 (WageType, StartDate, EndDate, IsActive, Amount) VALUES ('{u}N','20000101','99991231','1',25000)");
            // E1's salary starts on 1 January 2024, so a March run pays it for the whole month.
            Employee(u, "E1", "20240101");
            return u;
        }

        /// <summary>
        /// Writes the four personnel records one employee needs: a name; an assignment to company
        /// u+CO, cost center u+CC and pay group u+G from `from` to `to`; tax data; and a W wage of
        /// `amount` starting at `from`. The wage row stays open-ended even when `to` is given.
        /// </summary>
        private static void Employee(string u, string id, string from, string to = "99991231", string amount = "10000000")
        {
            TestDb.Sql($@"INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('{u}{id}','20000101','99991231','Name {id}');
INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, EmployeeStatus, CompanyID, CostCenter, PayrollGroup) VALUES ('{u}{id}','{from}','{to}','01','{u}CO','{u}CC','{u}G');
INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollArea, TaxStatus) VALUES ('{u}{id}','20000101','99991231','A1','TK/0');
INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount) VALUES ('{u}{id}','{u}W','{from}','99991231','{amount}')");
        }

        private static string Json(object o) { return JsonConvert.SerializeObject(o); }

        /// <summary>
        /// Builds a run request over employees u+E1 to u+E9, a range that covers every employee
        /// these tests create. PayrollAction "0" simulates and "1" posts, as the first test shows,
        /// and ForceRetro becomes "1" only when a retro period is passed.
        /// </summary>
        private static string Run(string u, string action = "1", string retro = "")
        {
            return Json(new { PayrollPeriod = u + "C", PayrollGroup = u + "G", EmployeeStart = u + "E1", EmployeeEnd = u + "E9", ProcessType = "1", ForceRetro = retro == "" ? "0" : "1", RetroDate = retro, PayrollAction = action });
        }

        /// <summary>
        /// Reads one employee's results for one run period and one period paid for; a retro run
        /// writes rows whose ForPeriod is earlier than their RunPeriod. Keys lose the prefix, so
        /// u+W reads as "W" while system wage types such as "/401" stay as they are. ToDictionary
        /// throws if the same wage type appears twice for that pair.
        /// </summary>
        private static Dictionary<string, decimal> Paid(string u, string id, string runPeriod, string forPeriod)
        {
            return TestDb.Sql($"SELECT WageType, Amount FROM PHRPYRESULT WHERE EmployeeID = '{u}{id}' AND RunPeriod = '{runPeriod}' AND ForPeriod = '{forPeriod}'")
                .ToDictionary(r => r["WageType"].ToString().Replace(u, ""), r => (decimal)r["Amount"]);
        }

        /// <summary>
        /// Fails the test with the service's own message when the call did not succeed, then parses
        /// the data string, which must hold a JSON array.
        /// </summary>
        private static JArray Data(SolreraResult result)
        {
            Assert.True(result.success, result.message.text);
            return JArray.Parse((string)result.data);
        }

        [Fact]
        public void PayrollExecution_ProratesPaysIrregularAndTransactions_TaxesByTheTables_SimulateWritesNothing()
        {
            string u = Setup();
            // E2 joins on 16 March at 6,200,000 a month; 16 of 31 days gives 6,200,000 / 31 × 16 =
            // 3,200,000, the amount asserted below.
            Employee(u, "E2", "20240316", amount: "6200000");
            // E1 also gets N twice (Number 2), only up to 10 March, valued as I1. E1 further gets
            // a 1,200,000 irregular payment in March and one of 9 in April, which March must not
            // pick up. A 200,000 deduction transaction on 20 March completes the data.
            TestDb.Sql($@"INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount, Number) VALUES ('{u}E1','{u}N','20240101','20240310','0',2);
UPDATE PHRPYCU0300 SET Valuation = 'I1' WHERE WageTypeDefinition = '{u}N';
INSERT INTO PHRPA0005 (EmployeeID, WageType, StartDate, EndDate, Amount) VALUES ('{u}E1','{u}W','20240310','20240310','1200000'),('{u}E1','{u}W','20240410','20240410','9');
INSERT INTO PHRPA0015 (EmployeeID, WageType, StartDate, EndDate, Amount) VALUES ('{u}E1','{u}D','20240320','20240320','200000')");

            // A simulation returns both employees but writes no results.
            var simulated = Data(new PY().PayrollExecution(Run(u, "0"), Token));
            Assert.Equal(2, simulated.Count);
            Assert.Empty(Paid(u, "E1", "202403", "202403"));

            var paid = Data(new PY2024().PayrollExecution(Run(u), Token));
            var e1 = Paid(u, "E1", "202403", "202403");
            // 50,000 a day-share of 10 of 31 days; tax: 1/12 of the yearly tax on 120M plus all of the bonus' extra tax
            Assert.Equal(16129.03m, e1["N"]);
            // The 10,000,000 salary plus the 1,200,000 paid on 10 March; the April payment of 9 is
            // left out.
            Assert.Equal(11200000m, e1["W"]);
            // /101 adds W and N: 11,200,000 + 16,129.03.
            Assert.Equal(11216129.03m, e1["/101"]);
            Assert.Equal(250000m + 180000m, e1["/401"]);
            // Net pay is /101 less the D transaction and the 430,000 tax.
            Assert.Equal(11216129.03m - 200000 - 430000, e1["/560"]);
            var e2 = Paid(u, "E2", "202403", "202403");
            Assert.Equal(3200000m, e2["W"]);
            // E2's 3,200,000 draws no tax.
            Assert.Equal(0m, e2["/401"]);
            // Index 1 of the returned array is E2, whose payment is the whole prorated wage.
            Assert.Equal(3200000m, (decimal)paid[1]["Payment"]);
            // A second posting run of the same period through NewPayrollExecution must return
            // exactly the same JSON as the run above.
            Assert.Equal(paid.ToString(), Data(new PY().NewPayrollExecution(Run(u), Token)).ToString());
        }

        [Fact]
        public void NewPayrollExecution2024_TaxesByEffectiveRates_AndSettlesTheYearInDecember()
        {
            string u = Setup();
            // Alone in March, E1's 10,000,000 draws 200,000 tax under the effective-rate method.
            Assert.Equal(200000m, (decimal)Data(new PY2024().NewPayrollExecution2024(Run(u), Token))[0]["Tax"]);

            // Moving the control to December makes the next run settle the whole year.
            TestDb.Sql($"UPDATE PHRPYCONTROL SET CurrentPeriod = '202412' WHERE PayrollGroup = '{u}G'");
            // Results for April to November: each month has 10,000,000 taxable, 200,000 tax and
            // 9,800,000 net.
            for (int m = 4; m <= 11; m++)
                TestDb.Sql($@"INSERT INTO PHRPYRESULT (EmployeeID, RunPeriod, ForPeriod, WageType, Amount) VALUES
  ('{u}E1','2024{m:00}','2024{m:00}','/102',10000000),('{u}E1','2024{m:00}','2024{m:00}','/401',200000),('{u}E1','2024{m:00}','2024{m:00}','/560',9800000)");
            // Opening cumulations; the February row holds January and February together,
            // 20,000,000 and 400,000.
            TestDb.Sql($@"INSERT INTO PHRPYINITCUMM (EmployeeID, WageType, FiscalYear, FiscalPeriod, Amount) VALUES
  ('{u}E1','/102','2024','01',10000000),('{u}E1','/401','2024','01',200000),('{u}E1','/102','2024','02',20000000),('{u}E1','/401','2024','02',400000)");
            // the year (January and February cumulated before, March run here): 120M - 6M occupational
            // cost - 54M PTKP = 60M at 5% = 3M, less 11 x 200,000
            Assert.Equal(800000m, (decimal)Data(new PY2024().NewPayrollExecution2024(Run(u), Token))[0]["Tax"]);
        }

        [Fact]
        public void ForcedRetro_PaysTheDifferencesOfEarlierPeriods_WithinTheRetroLimit()
        {
            // The current period and the retro limit are both February.
            string u = Setup("202402", "202402");
            // Pays February at 10,000,000.
            Data(new PY().NewPayrollExecution(Run(u), Token));
            // Moves to March and raises the salary to 11,000,000 from February on, so February's
            // result is now out of date.
            TestDb.Sql($@"UPDATE PHRPYCONTROL SET CurrentPeriod = '202403' WHERE PayrollGroup = '{u}G';
UPDATE PHRPA0004 SET EndDate = '20240131' WHERE EmployeeID = '{u}E1';
INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount) VALUES ('{u}E1','{u}W','20240201','99991231','11000000')");

            // January lies before the 202402 retro limit, so the run is refused with a message
            // naming the limit.
            var before = new PY().NewPayrollExecution(Run(u, retro: "202401"), Token);
            Assert.False(before.success);
            Assert.Contains("retro limit", before.message.text);

            var paid = Data(new PY().NewPayrollExecution(Run(u, retro: "202402"), Token));
            // February again: 11M instead of 10M, tax 400,000 instead of 250,000
            Assert.Equal("/101 1000000.00,/102 1000000.00,/401 150000.00,/560 850000.00,W 1000000.00",
                string.Join(",", Paid(u, "E1", "202403", "202402").OrderBy(p => p.Key).Select(p => p.Key + " " + p.Value)));
            // March's own net pay (11,000,000 less 400,000 tax) plus February's 850,000
            // difference.
            Assert.Equal(11000000m - 400000 + 850000, (decimal)paid[0]["Payment"]);
        }

        [Fact]
        public void PayrollRun_FailsWithoutAnOpenControlOrCalendar()
        {
            string u = Setup();
            // Unknown pay group.
            Assert.False(new PY().NewPayrollExecution(Run(u).Replace(u + "G", u + "X"), Token).success);
            // Unknown calendar.
            Assert.False(new PY().NewPayrollExecution(Run(u).Replace(u + "C", u + "X"), Token).success);
            // Status C closes the control; a run against it then fails with "closed" in the
            // message.
            Assert.True(new PY2024().UpdatePayrollControl(Json(new { pay_group_detail = u + "G", pay_group_status_code = "C", pay_group_current_period = "202403" }), Token).success);
            var closed = new PY2024().NewPayrollExecution2024(Run(u), Token);
            Assert.False(closed.success);
            Assert.Contains("closed", closed.message.text);
        }

        [Fact]
        public void PayrollControl_CreateGetUpdateDelete()
        {
            string u = TestDb.Unique("P");
            string group = Json(new { pay_group_detail = u + "G" });
            Assert.True(new PY().CreatePayrollControl(Json(new { pay_group_detail = u + "G", pay_group_current_period = "202401", pay_group_retro_limit = "202301" }), Token).success);
            // A second create for the same group, here with an empty retro limit, is rejected.
            Assert.False(new PY2024().CreatePayrollControl(Json(new { pay_group_detail = u + "G", pay_group_current_period = "202401", pay_group_retro_limit = "" }), Token).success);
            // The update sends no retro limit, and the read-back shows the 202301 from the create
            // kept.
            Assert.True(new PY().UpdatePayrollControl(Json(new { pay_group_detail = u + "G", pay_group_status_code = "C", pay_group_current_period = "202402" }), Token).success);
            var control = Data(new PY2024().GetPayrollControl(group)).Single();
            Assert.Equal(new[] { "C", "202402", "202301" }, new[] { control["StatusCode"], control["CurrentPeriod"], control["RetroLimit"] }.Select(v => (string)v));
            Assert.True(new PY().DeletePayrollControl(group, Token).success);
            Assert.Empty(Data(new PY().GetPayrollControl(group)));
            // Deleting a group that no longer exists fails.
            Assert.False(new PY().DeletePayrollControl(group, Token).success);
        }

        [Fact]
        public void GeneratePayrollDate_MakesTheMonthsOfTheYears()
        {
            string u = TestDb.Unique("P");
            // The result's data is itself a JSON object with its own success flag.
            var result = JObject.Parse((string)new PY2024().GeneratePayrollDate(u, "2024", "2025", Token).data);
            Assert.True((bool)result["success"]);
            var periods = TestDb.Sql($"SELECT * FROM PHRPYPERIOD WHERE PayrollPeriod = '{u}' ORDER BY Period");
            // Two years of monthly periods make 24 rows.
            Assert.Equal(24, periods.Count);
            // Row 1, sorted by period, is February 2024, which ends on the 29th in this leap year;
            // its pay date equals its end date.
            Assert.Equal(new object[] { "202402", "20240201", "20240229", "20240229" }, new[] { "Period", "StartDate", "EndDate", "PayDate" }.Select(c => periods[1][c]));
        }

        [Fact]
        public void DeletePayrollList_DeletesTheListedResultsOfTheOpenPeriod()
        {
            string u = Setup();
            Data(new PY().NewPayrollExecution(Run(u), Token));
            var list = JArray.Parse((string)new PY().GetDeletePayrollList(Json(new { EmpTo = "", EmpFrom = u + "E1", CompanyID = u + "CO", PayrollGroup = u + "G", MenuID = "" }), Token).data);
            // One entry for E1: 10,000,000 less 250,000 tax.
            Assert.Equal(9750000m, (decimal)list.Single()["Payment"]);

            // RunPeriod 202402 is not the open period, so this deletion is refused.
            string wrong = Json(new[] { new { EmployeeID = u + "E1", PayrollGroup = u + "G", RunPeriod = "202402" } });
            Assert.False((bool)JObject.Parse((string)new PY2024().DeletePayrollList(wrong, Token).data)["success"]);
            // The list exactly as GetDeletePayrollList returned it is accepted as the deletion
            // request.
            var deleted = JObject.Parse((string)new PY().DeletePayrollList(list.ToString(), Token).data);
            Assert.True((bool)deleted["success"]);
            Assert.Empty(Paid(u, "E1", "202403", "202403"));
        }

        [Fact]
        public void MassData_ListsTheWageTypeRowsAndChangesThemFromADate()
        {
            string u = Setup();
            Employee(u, "E2", "20240101");
            // Lists the W rows in force from 1 March for E1 and E2 of company u+CO.
            var rows = JArray.Parse((string)new PY().GetListMassData(Json(new { WageType = u + "W", StartDate = "20240301" }), Json(new { EmployeeFrom = u + "E1", EmployeeTo = u + "E2", CompanyID = u + "CO" })).data);
            Assert.Equal(new[] { u + "E1", u + "E2" }, rows.Select(r => (string)r["EmployeeID"]));

            // E1 keeps its start date, so its row is changed in place to 12,000,000.
            rows[0]["Amount"] = "12000000";
            // E2 gets a new start date, so its old row is cut off the day before and a new row
            // opens at 13,000,000.
            rows[1]["StartDate"] = "20240401";
            rows[1]["Amount"] = "13000000";
            Assert.True((bool)JObject.Parse((string)new PY2024().ExecuteMassData(rows.ToString(), Token).data)["success"]);
            var saved = TestDb.Sql($"SELECT EmployeeID, StartDate, EndDate, Amount FROM PHRPA0004 WHERE WageType = '{u}W' ORDER BY EmployeeID, StartDate")
                .Select(r => string.Join(" ", r.Values).Replace(u, "")).ToList();
            Assert.Equal(new[] { "E1 20240101 99991231 12000000", "E2 20240101 20240331 10000000", "E2 20240401 99991231 13000000" }, saved);
        }

        [Fact]
        public void GetDataAndGetXML_ReadThePayrollTablesAndThePayslip()
        {
            string u = Setup();
            Data(new PY().NewPayrollExecution(Run(u), Token));
            // getData reads the named table, filtered by the columns given in the JSON.
            var control = JArray.Parse((string)new PY().getData("PHRPYCONTROL", Json(new { PayrollGroup = u + "G" })).data);
            Assert.Equal("202403", (string)control.Single()["CurrentPeriod"]);
            // SUSER gives an empty array here.
            Assert.Equal("[]", new PY2024().getData("SUSER", "{}").data);

            // E1's payslip for month 3 of 2024, read from the run above.
            var slip = JObject.Parse((string)new PY2024().GetXML(u + "E1", "3", "2024").data);
            Assert.Equal("Name E1", (string)slip["FullName"]);
            Assert.Equal(new[] { "Gross pay", "Taxable gross", "Income tax", "Net pay", "Salary" }, slip["WageTypes"].Select(w => (string)w["Description"]));
        }

        [Fact]
        public void UpdateHRTOFIN_PostsTheRunAsOneBalancedFinanceDocument()
        {
            string u = Setup();
            Data(new PY().NewPayrollExecution(Run(u), Token));
            // INSERT IGNORE keeps these shared rows from failing when an earlier test already
            // added them; they define the finance document type, its item table and its number
            // counter.
            TestDb.Sql($@"INSERT IGNORE INTO PCMBSTRANSHEADER VALUES ('FIN','PTRFINANCEHEAD'); INSERT IGNORE INTO PCMBSTRANSTYPE (TransType) VALUES ('FIN');
INSERT IGNORE INTO PCMBSTRANSLIST VALUES ('FIN','JV','PTRFINANCEITEM',1);
INSERT IGNORE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PTRFINANCEHEAD','DocNo','00000000');
INSERT INTO PHRPYGLACCOUNT VALUES ('{u}W','*','20000101','99991231','6100','D'),('/401','{u}CO','20000101','99991231','{u}TX','C')");
            // Only W (debit 6100, any company through '*') and /401 (credit u+TX) are mapped, so a
            // debit of 10,000,000 faces a credit of 250,000 and posting fails with both totals in
            // the message.
            var unbalanced = new Cyrorio().UpdateHRTOFIN(u + "CO", u + "G", "", "", "", "202403", "", "", Token, "20240331");
            Assert.False(unbalanced.success);
            Assert.Contains("debit 10000000.00, credit 250000.00", unbalanced.message.text);

            // Mapping net pay /560 to credit u+NP brings the credit to 250,000 + 9,750,000 =
            // 10,000,000.
            TestDb.Sql($"INSERT INTO PHRPYGLACCOUNT VALUES ('/560','{u}CO','20000101','99991231','{u}NP','C')");
            // The call filtered on area A1, the cost center and E1 posts a single JV document with
            // status 2 on 31 March.
            Assert.True(new Logistic().UpdateHRTOFIN(u + "CO", u + "G", "A1", u + "CC", u + "E1", "202403", "", "", Token, "20240331").success);
            var head = TestDb.Sql($"SELECT * FROM PTRFINANCEHEAD WHERE CompanyID = '{u}CO'").Single();
            Assert.Equal("JV 2 20240331", head["DocType"] + " " + head["DocStatus"] + " " + head["PostingDate"]);
            var lines = TestDb.Sql($"SELECT GLAccountID, AmountDebet, AmountCredit FROM PTRFINANCEITEM WHERE DocNo = '{head["DocNo"]}' ORDER BY GLAccountID")
                .Select(r => string.Join(" ", r.Values).Replace(u, ""));
            // The lines are sorted by account; the 10,000,000 debit equals the two credits.
            Assert.Equal(new[] { "6100 10000000.00 0.00", "NP 0.00 9750000.00", "TX 0.00 250000.00" }, lines);
            // February has no results for this group, so posting it fails.
            Assert.False(new Finance().UpdateHRTOFIN(u + "CO", u + "G", "", "", "", "202402", "", "", Token, "20240229").success);
        }
    }
}

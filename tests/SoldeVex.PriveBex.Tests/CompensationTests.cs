using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class CompensationTests
    {
        /// <summary>
        /// Scenario S, group G of company C with employees A (hired 2020) and B (hired 3 months
        /// before the payroll date), both paid 1000 of wage type W; guides: fixed +10 % +50 of W,
        /// variable 2 x cumulation K (= W) + 100 into V, both prorated by months / 12.
        /// </summary>
        private static (string S, string G, string A, string B, string W, string Menu) Setup(bool ranges = false)
        {
            string s = TestDb.Unique("S"), g = TestDb.Unique("G"), c = TestDb.Unique("C"), e = TestDb.Unique("E");
            string w = TestDb.Unique("W"), k = TestDb.Unique("K"), v = TestDb.Unique("V"), menu = TestDb.Unique("M");
            string a = e + "A", b = e + "B";
            TestDb.Sql("INSERT INTO PCMEPGENPARAM VALUES ('DATE_SPESIFICATION_HIRING_DATE_CODE', 'HIRE'), ('PHRPYDEFAULTCURRENCY', 'IDR') ON DUPLICATE KEY UPDATE Value1 = VALUES(Value1)");
            foreach (var (id, hired) in new[] { (a, "20200101"), (b, "20231001") })
            {
                TestDb.Sql("INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, CompanyID, EmployeeType, EmployeeSubType, PayrollGroup) VALUES ('" + id + "', '20200101', '99991231', '" + c + "', 'T', 'ST', 'PG')");
                TestDb.Sql("INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollType, PayrollArea, PayrollClass, PayrollGrade) VALUES ('" + id + "', '20200101', '99991231', 'PT', 'PA', 'PC', '05')");
                TestDb.Sql("INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount, Number) VALUES ('" + id + "', '" + w + "', '20200101', '99991231', '1000', 1)");
                TestDb.Sql("INSERT INTO PHRPA0039 VALUES ('" + id + "', 'HIRE', '" + hired + "')");
            }
            TestDb.Sql("INSERT INTO PHRPA0029 VALUES ('" + a + "', 'AT', '2023', 80, 70, 60)");
            TestDb.Sql("INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, Valuation, Overwrite) VALUES ('" + w + "', '20000101', '99991231', 'D', '1'), ('" + k + "', '20000101', '99991231', 'D', '1'), ('" + v + "', '20000101', '99991231', 'D', '0')");
            TestDb.Sql("INSERT INTO PHRPYCU0305 VALUES ('" + k + "', '" + w + "', '20000101', '99991231')");
            TestDb.Sql("INSERT INTO PHRCMEMPGROUP (EmployeeGroup, EmployeeGroupDesc, CompanyID) VALUES ('" + g + "', 'Staff', '" + c + "')");
            TestDb.Sql("INSERT INTO PHRCMSCENARIO VALUES ('" + s + "', 'Plan 2024')");
            TestDb.Sql("INSERT INTO SMENU VALUES ('" + menu + "', '')");
            string perf = ranges ? "'50', '100'" : "'*', '*'";
            TestDb.Sql("INSERT INTO PHRCMFIXEDGUIDE (Scenario, EmployeeGroup, StartDate, EndDate, WageTypeTarget, PerformanceScoreStart, PerformanceScoreEnd, PercentageIncrease, AmountIncrease, ProrateType, ProrateConstanta) VALUES ('" + s + "', '" + g + "', '20240101', '20241231', '" + w + "', " + perf + ", 10, 50, 'M', 12)");
            TestDb.Sql("INSERT INTO PHRCMVARIABLEGUIDE (Scenario, EmployeeGroup, StartDate, EndDate, WageTypeTarget, WageTypeBase, Number, DirectAmount, PerformanceScoreStart, PerformanceScoreEnd, ProrateType, ProrateConstanta) VALUES ('" + s + "', '" + g + "', '20240101', '20241231', '" + v + "', '" + k + "', 2, 100, " + perf + ", 'M', 12)");
            return (s, g, a, b, w, menu);
        }

        private static string Param(string s, string from, string to)
        {
            return JsonConvert.SerializeObject(new { Scenario = s, EmployeeFrom = from, EmployeeEnd = to, PayrolDate = "20240131", AppraisalType = "AT", PerfPeriod = "2023" });
        }

        private static Dictionary<string, Dictionary<string, object>> Rows(object data)
        {
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)data).ToDictionary(r => r["EmployeeID"].ToString());
        }

        private static decimal Total(Dictionary<string, object> row)
        {
            return decimal.Parse(row["AmountTotal"].ToString(), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void CalculateCompensationFixed_RaisesPayAndProratesNewcomers_AndStoresTheRows()
        {
            var d = Setup();
            var result = new Compensation().CalculateCompensationFixed(Param(d.S, d.A, d.B), d.Menu, AuthenticationTests.Login());
            Assert.True(result.success);
            var rows = Rows(result.data);
            Assert.Equal(1150m, Total(rows[d.A]));
            Assert.Equal(1037.5m, Total(rows[d.B]));
            Assert.Equal("M", rows[d.B]["Prorate"]);
            Assert.Equal(1037.5m, TestDb.Sql("SELECT AmountTotal FROM PHRCMTRFIXEDCAL WHERE Scenario = '" + d.S + "' AND EmployeeID = '" + d.B + "'").Single()["AmountTotal"]);
            Assert.Equal("Hello World", new Compensation().HelloWorld());
        }

        [Fact]
        public void CalculateCompensationVariable_PaysNumberTimesTheCumulationPlusDirectAmount()
        {
            var d = Setup();
            var rows = Rows(new Compensation().CalculateCompensationVariable(Param(d.S, d.A, d.B), d.Menu, AuthenticationTests.Login()).data);
            Assert.Equal(2100m, Total(rows[d.A]));
            Assert.Equal(525m, Total(rows[d.B]));
            Assert.Equal(2, TestDb.Sql("SELECT * FROM PHRCMTRVARIABLECAL WHERE Scenario = '" + d.S + "'").Count);
        }

        [Fact]
        public void ScoreRanges_PayOnlyAppraisedEmployeesInRange_AndAMissingGuideFails()
        {
            var d = Setup(ranges: true);
            string token = AuthenticationTests.Login();
            var rows = Rows(new Compensation().CalculateCompensationFixed(Param(d.S, d.A, d.B), d.Menu, token).data);
            Assert.Equal(1150m, Total(rows[d.A]));
            Assert.Equal(0m, Total(rows[d.B]));
            Assert.Equal(0m, Total(Rows(new Compensation().CalculateCompensationVariable(Param(d.S, d.A, d.B), d.Menu, token).data)[d.B]));

            var none = new Compensation().CalculateCompensationVariable(Param(TestDb.Unique("S"), "", ""), d.Menu, token);
            Assert.False(none.success);
            Assert.Equal("The process failed:  - 1 - Scenario Guide Not Found", none.message.text);
        }

        [Fact]
        public void GuardedMenu_CalculatesOnlyEmployeesInTheUsersOrRolesRanges()
        {
            var d = Setup();
            string token = AuthenticationTests.Login(), role = TestDb.Unique("R");
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            TestDb.Sql("UPDATE SMENU SET AuthorizationObject = 'COMP' WHERE MenuId = '" + d.Menu + "'");
            TestDb.Sql("INSERT INTO SUSERAUTH VALUES ('" + user + "', 'COMP', 'E', '" + d.A + "', '" + d.A + "')");
            Func<string, IEnumerable<string>> calculate = t => Rows(new Compensation().CalculateCompensationFixed(Param(d.S, d.A, d.B), d.Menu, t).data).Keys;

            Assert.Empty(calculate(AuthenticationTests.Login()));
            Assert.Equal(new[] { d.A }, calculate(token));
            TestDb.Sql("INSERT INTO SUSERROLE VALUES ('" + user + "', '" + role + "')");
            TestDb.Sql("INSERT INTO SUSERAUTH VALUES ('" + role + "', '" + d.Menu + "', 'E', '" + d.B + "', '" + d.B + "')");
            Assert.Equal(new[] { d.A, d.B }, calculate(token));
        }

        [Fact]
        public void SaveAdjusment_ReplacesTheRows_AndSavetoMDPayroll_WritesTheAdjustedAmount()
        {
            var d = Setup();
            string row = "{\"Scenario\":\"" + d.S + "\",\"EmpoyeeGroup\":\"" + d.G + "\",\"EmployeeID\":\"" + d.A + "\",\"StartDate\":\"20240101\",\"EndDate\":\"20241231\",\"PayrollDate\":\"20240131\",\"WageTypeTarget\":\"" + d.W + "\",\"AmountTotal\":\"1150\",\"AmountAdjustment\":";
            var c = new Compensation();
            Assert.True(c.SaveAdjusment(d.S, "PHRCMTRFIXEDCAL", "[" + row + "0}]").success);
            Assert.True(c.SaveAdjusment(d.S, "PHRCMTRFIXEDCAL", "[" + row + "1200}]").success);
            Assert.Equal(1200m, TestDb.Sql("SELECT AmountAdjustment FROM PHRCMTRFIXEDCAL WHERE Scenario = '" + d.S + "'").Single()["AmountAdjustment"]);

            Assert.True(c.SavetoMDPayroll("[" + row + "1200}]", "PHRPA0004", AuthenticationTests.Login()).success);
            var pay = TestDb.Sql("SELECT * FROM PHRPA0004 WHERE EmployeeID = '" + d.A + "' AND StartDate = '20240131'").Single();
            Assert.Equal("1200", pay["Amount"]);
            Assert.Equal("99991231", pay["EndDate"]);
            Assert.Equal("IDR", pay["Currency"]);
        }

        [Fact]
        public void ExportCompensation_WritesTheStoredRowsIntoAWorkbook()
        {
            var d = Setup();
            new Compensation().CalculateCompensationFixed(Param(d.S, d.A, d.B), d.Menu, AuthenticationTests.Login());
            var result = new Compensation().ExportCompensation("0", d.S + "," + d.A + "," + d.B + ",20240131");
            Assert.True(result.success);
            using (var book = new XLWorkbook(new MemoryStream(File.ReadAllBytes((string)result.data))))
            {
                var sheet = book.Worksheet(1);
                Assert.Equal("StartDate", sheet.Cell(1, 1).GetString());
                Assert.Equal(3, sheet.LastRowUsed().RowNumber());
                Assert.Equal("01/01/2024", sheet.Cell(2, 1).GetString());
                Assert.Equal("Plan 2024", sheet.Cell(2, 4).GetString());
            }
        }
    }
}

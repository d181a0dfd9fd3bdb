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
        // Scenario @S, group @G of company @C: employees @EA (hired 2020) and @EB (3 months before the
        // payroll date) earn 1000 of @W. Fixed: +10 % +50 of @W; variable: 2 x cumulation @K (= @W)
        // + 100 into @V; both prorated by months / 12. With ranges only performance 50-100 qualifies.
        private const string Data = @"INSERT INTO PCMEPGENPARAM VALUES ('DATE_SPESIFICATION_HIRING_DATE_CODE', 'HIRE'), ('PHRPYDEFAULTCURRENCY', 'IDR') ON DUPLICATE KEY UPDATE Value1 = VALUES(Value1);
INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, CompanyID) VALUES ('@EA', '20200101', '99991231', '@C'), ('@EB', '20200101', '99991231', '@C');
INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollGrade) VALUES ('@EA', '20200101', '99991231', '05'), ('@EB', '20200101', '99991231', '05');
INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount, Number) VALUES ('@EA', '@W', '20200101', '99991231', '1000', 1), ('@EB', '@W', '20200101', '99991231', '1000', 1);
INSERT INTO PHRPA0039 VALUES ('@EA', 'HIRE', '20200101'), ('@EB', 'HIRE', '20231001');
INSERT INTO PHRPA0029 (EmployeeID, AppraisalType, Period, FinalScore, KPIScore, QualScore) VALUES ('@EA', 'AT', '2023', 80, 70, 60);
INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, Valuation, Overwrite) VALUES ('@W', '20000101', '99991231', 'D', '1'), ('@K', '20000101', '99991231', 'D', '1'), ('@V', '20000101', '99991231', 'D', '0');
INSERT INTO PHRPYCU0305 VALUES ('@K', '@W', '20000101', '99991231');
INSERT INTO PHRCMEMPGROUP (EmployeeGroup, CompanyID) VALUES ('@G', '@C');
INSERT INTO PHRCMSCENARIO VALUES ('@S', 'Plan 2024');
INSERT INTO SMENU (MenuId, AuthorizationObject) VALUES ('@M', '');
INSERT INTO PHRCMFIXEDGUIDE (Scenario, EmployeeGroup, StartDate, EndDate, WageTypeTarget, PerformanceScoreStart, PerformanceScoreEnd, PercentageIncrease, AmountIncrease, ProrateType, ProrateConstanta) VALUES ('@S', '@G', '20240101', '20241231', '@W', @R, 10, 50, 'M', 12);
INSERT INTO PHRCMVARIABLEGUIDE (Scenario, EmployeeGroup, StartDate, EndDate, WageTypeTarget, WageTypeBase, Number, DirectAmount, PerformanceScoreStart, PerformanceScoreEnd, ProrateType, ProrateConstanta) VALUES ('@S', '@G', '20240101', '20241231', '@V', '@K', 2, 100, @R, 'M', 12)";

        private static Dictionary<string, string> Setup(bool ranges = false)
        {
            var d = new[] { "S", "G", "C", "E", "W", "K", "V", "M" }.ToDictionary(k => k, k => TestDb.Unique(k));
            d["EA"] = d["E"] + "A";
            d["EB"] = d["E"] + "B";
            d["R"] = ranges ? "'50', '100'" : "'*', '*'";
            TestDb.Sql(d.OrderByDescending(p => p.Key.Length).Aggregate(Data, (sql, p) => sql.Replace("@" + p.Key, p.Value)));
            return d;
        }

        private static Dictionary<string, decimal> Calculate(Dictionary<string, string> d, bool fixedPay, string token = null)
        {
            string param = JsonConvert.SerializeObject(new { Scenario = d["S"], EmployeeFrom = d["EA"], EmployeeEnd = d["EB"], PayrolDate = "20240131", AppraisalType = "AT", PerfPeriod = "2023" });
            var c = new Compensation();
            var result = fixedPay ? c.CalculateCompensationFixed(param, d["M"], token ?? AuthenticationTests.Login()) : c.CalculateCompensationVariable(param, d["M"], token ?? AuthenticationTests.Login());
            Assert.True(result.success);
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)result.data)
                .ToDictionary(r => r["EmployeeID"].ToString(), r => decimal.Parse(r["AmountTotal"].ToString(), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void CalculateCompensationFixed_RaisesPayAndProratesNewcomers_AndStoresTheRows()
        {
            var d = Setup();
            var total = Calculate(d, true);
            Assert.Equal(1150m, total[d["EA"]]);
            Assert.Equal(1037.5m, total[d["EB"]]);
            Assert.Equal(1037.5m, TestDb.Sql("SELECT AmountTotal FROM PHRCMTRFIXEDCAL WHERE EmployeeID = '" + d["EB"] + "'").Single()["AmountTotal"]);
            Assert.Equal("Hello World", new Compensation().HelloWorld());
        }

        [Fact]
        public void CalculateCompensationVariable_PaysNumberTimesTheCumulationPlusDirectAmount()
        {
            var d = Setup();
            var total = Calculate(d, false);
            Assert.Equal(2100m, total[d["EA"]]);
            Assert.Equal(525m, total[d["EB"]]);
            Assert.Equal(2, TestDb.Sql("SELECT * FROM PHRCMTRVARIABLECAL WHERE Scenario = '" + d["S"] + "'").Count);
        }

        [Fact]
        public void ScoreRanges_PayOnlyAppraisedEmployeesInRange_AndAMissingGuideFails()
        {
            var d = Setup(ranges: true);
            Assert.Equal(new[] { 1150m, 0m }, Calculate(d, true).Values);
            Assert.Equal(new[] { 2100m, 0m }, Calculate(d, false).Values);

            var result = new Compensation().CalculateCompensationFixed("{'Scenario':'NONE','EmployeeFrom':'','EmployeeEnd':'','PayrolDate':'20240131','AppraisalType':'','PerfPeriod':''}", d["M"], AuthenticationTests.Login());
            Assert.False(result.success);
            Assert.Equal("The process failed:  - 1 - Scenario Guide Not Found", result.message.text);
        }

        [Fact]
        public void GuardedMenu_CalculatesOnlyEmployeesInTheUsersOrRolesRanges()
        {
            var d = Setup();
            string token = AuthenticationTests.Login(), role = TestDb.Unique("R");
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            TestDb.Sql("UPDATE SMENU SET AuthorizationObject = 'COMP' WHERE MenuId = '" + d["M"] + "'; INSERT INTO SUSERAUTH VALUES ('" + user + "', 'COMP', 'E', '" + d["EA"] + "', '" + d["EA"] + "')");

            Assert.Empty(Calculate(d, true));
            Assert.Equal(new[] { d["EA"] }, Calculate(d, true, token).Keys);
            TestDb.Sql("INSERT INTO SUSERROLE VALUES ('" + user + "', '" + role + "'); INSERT INTO SUSERAUTH VALUES ('" + role + "', '" + d["M"] + "', 'E', '" + d["EB"] + "', '" + d["EB"] + "')");
            Assert.Equal(new[] { d["EA"], d["EB"] }, Calculate(d, true, token).Keys);
        }

        [Fact]
        public void SaveAdjusment_ReplacesTheRows_AndSavetoMDPayroll_WritesTheAdjustedAmount()
        {
            var d = Setup();
            string row = "[{'Scenario':'" + d["S"] + "','EmpoyeeGroup':'" + d["G"] + "','EmployeeID':'" + d["EA"] + "','StartDate':'20240101','EndDate':'20241231','PayrollDate':'20240131','WageTypeTarget':'" + d["W"] + "','AmountTotal':'1150','AmountAdjustment':";
            var c = new Compensation();
            Assert.True(c.SaveAdjusment(d["S"], "PHRCMTRFIXEDCAL", row + "0}]").success);
            Assert.True(c.SaveAdjusment(d["S"], "PHRCMTRFIXEDCAL", row + "1200}]").success);
            Assert.Equal(1200m, TestDb.Sql("SELECT AmountAdjustment FROM PHRCMTRFIXEDCAL WHERE Scenario = '" + d["S"] + "'").Single()["AmountAdjustment"]);

            Assert.True(c.SavetoMDPayroll(row + "1200}]", "PHRPA0004", AuthenticationTests.Login()).success);
            var pay = TestDb.Sql("SELECT * FROM PHRPA0004 WHERE EmployeeID = '" + d["EA"] + "' AND StartDate = '20240131'").Single();
            Assert.Equal(new object[] { "1200", "99991231", "IDR" }, new[] { pay["Amount"], pay["EndDate"], pay["Currency"] });
        }

        [Fact]
        public void ExportCompensation_WritesTheStoredRowsIntoAWorkbook()
        {
            var d = Setup();
            Calculate(d, true);
            var result = new Compensation().ExportCompensation("0", d["S"] + "," + d["EA"] + "," + d["EB"] + ",20240131");
            Assert.True(result.success);
            using (var book = new XLWorkbook(new MemoryStream(File.ReadAllBytes((string)result.data))))
            {
                var sheet = book.Worksheet(1);
                Assert.Equal(3, sheet.LastRowUsed().RowNumber());
                Assert.Equal(new[] { "StartDate", "01/01/2024", "Plan 2024" }, new[] { sheet.Cell(1, 1).GetString(), sheet.Cell(2, 1).GetString(), sheet.Cell(2, 4).GetString() });
            }
        }
    }
}

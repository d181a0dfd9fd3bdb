/*
 * Checks the Compensation web methods for fixed and variable pay. Setup writes one scenario's
 * master data under new keys, and Calculate runs a calculation for the employee range EA to EB and
 * maps each employee to AmountTotal. Tests compare those totals with the rows kept in
 * PHRCMTRFIXEDCAL and PHRCMTRVARIABLECAL, and also cover adjustments, writing back to payroll,
 * authorization ranges and the Excel export. The Data and MoreData scripts hold @ placeholders
 * that Setup replaces, so each test works on its own keys.
 */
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

        // Group @G2 (company @C2, or grade 06 and up) holds @EC (sorted between @EA and @EB) and gives +100 of @W;
        // @G has a second fixed guide row for salary ratios 200-300; @EA also has @I (I1, 300) and 2 x @J (I2, 200) in @K.
        private const string MoreData = @";INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, CompanyID) VALUES ('@EC', '20200101', '99991231', '@C2');
INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollGrade) VALUES ('@EC', '20200101', '99991231', '05');
INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount, Number) VALUES ('@EC', '@W', '20200101', '99991231', '1000', 1), ('@EA', '@I', '20200101', '99991231', '0', 1), ('@EA', '@J', '20200101', '99991231', '0', 2);
INSERT INTO PHRPA0039 VALUES ('@EC', 'HIRE', '20200101');
INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, Valuation) VALUES ('@I', '20000101', '99991231', 'I1'), ('@J', '20000101', '99991231', 'I2');
INSERT INTO PHRPYCU0305 VALUES ('@K', '@I', '20000101', '99991231'), ('@K', '@J', '20000101', '99991231');
INSERT INTO PHRPYCU0303 (WageType, StartDate, EndDate, Amount) VALUES ('@I', '20000101', '99991231', 300);
INSERT INTO PHRPYCU0304 (WageType, PayrollType, PayrollArea, PayrollClass, PayrollGrade, StartDate, EndDate, Amount) VALUES ('@J', '*', '*', '*', '*', '20000101', '99991231', 200);
INSERT INTO PHRCMEMPGROUP (EmployeeGroup, Sequence, CompanyID, PayrollGradeStart) VALUES ('@G2', 1, '@C2', ''), ('@G2', 2, '', '06');
INSERT INTO PHRCMFIXEDGUIDE (Scenario, EmployeeGroup, StartDate, EndDate, Sequence, WageTypeTarget, PerformanceScoreStart, PerformanceScoreEnd, SalaryRatioStart, SalaryRatioEnd, PercentageIncrease, AmountIncrease, ProrateType, ProrateConstanta) VALUES ('@S', '@G', '20240101', '20241231', 2, '@W', '50', '100', '200', '300', 20, 0, 'M', 12), ('@S', '@G2', '20240101', '20241231', 1, '@W', '*', '*', '*', '*', 0, 100, 'M', 12)";

        private static Dictionary<string, string> Setup(bool ranges = false, string more = "")
        {
            // Each base key gets its own TestDb.Unique value; the employee keys below reuse E's
            // value as a prefix.
            var d = new[] { "S", "G", "C", "E", "W", "K", "V", "M", "G2", "C2", "I", "J" }.ToDictionary(k => k, k => TestDb.Unique(k));
            d["EA"] = d["E"] + "A";
            d["EB"] = d["E"] + "B";
            // EC is E's value plus "AC", which sorts after EA and before EB, so it falls inside
            // the EA-to-EB range that Calculate uses.
            d["EC"] = d["E"] + "AC";
            d["R"] = ranges ? "'50', '100'" : "'*', '*'";
            // Longer keys are replaced first. Otherwise @EA would become E's value followed by A,
            // and @G2 would become G's value followed by 2, breaking the keys EA, G2 and C2.
            TestDb.Sql(d.OrderByDescending(p => p.Key.Length).Aggregate(Data + more, (sql, p) => sql.Replace("@" + p.Key, p.Value)));
            return d;
        }

        private static Dictionary<string, decimal> Calculate(Dictionary<string, string> d, bool fixedPay, string token = null)
        {
            // EmployeeFrom, PayrolDate and PerfPeriod keep the spelling the service reads;
            // AppraisalType and PerfPeriod select the appraisal row used for score ranges.
            string param = JsonConvert.SerializeObject(new { Scenario = d["S"], EmployeeFrom = d["EA"], EmployeeEnd = d["EB"], PayrolDate = "20240131", AppraisalType = "AT", PerfPeriod = "2023" });
            var c = new Compensation();
            // A null token logs in afresh, so a test can pass its own session to check
            // authorization.
            var result = fixedPay ? c.CalculateCompensationFixed(param, d["M"], token ?? AuthenticationTests.Login()) : c.CalculateCompensationVariable(param, d["M"], token ?? AuthenticationTests.Login());
            Assert.True(result.success);
            // Totals are parsed with the invariant culture so values such as 1037.5 read the same
            // under any machine culture.
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)result.data)
                .ToDictionary(r => r["EmployeeID"].ToString(), r => decimal.Parse(r["AmountTotal"].ToString(), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void CalculateCompensationFixed_RaisesPayAndProratesNewcomers_AndStoresTheRows()
        {
            var d = Setup();
            var total = Calculate(d, true);
            // EA: 1000 + 10 % + 50 = 1150.
            Assert.Equal(1150m, total[d["EA"]]);
            // EB was hired three months before the payroll date, so the raise of 150 is prorated
            // 3/12: 1000 + 37.5 = 1037.5.
            Assert.Equal(1037.5m, total[d["EB"]]);
            // The returned total is also the stored one.
            Assert.Equal(1037.5m, TestDb.Sql("SELECT AmountTotal FROM PHRCMTRFIXEDCAL WHERE EmployeeID = '" + d["EB"] + "'").Single()["AmountTotal"]);
            Assert.Equal("Hello World", new Compensation().HelloWorld());
        }

        [Fact]
        public void CalculateCompensationVariable_PaysNumberTimesTheCumulationPlusDirectAmount()
        {
            var d = Setup();
            var total = Calculate(d, false);
            // EA: 2 × the cumulation K, which sums W's 1000, plus 100 = 2100. EB gets 3/12 of 2100
            // = 525.
            Assert.Equal(2100m, total[d["EA"]]);
            Assert.Equal(525m, total[d["EB"]]);
            // One row is stored per employee of the scenario.
            Assert.Equal(2, TestDb.Sql("SELECT * FROM PHRCMTRVARIABLECAL WHERE Scenario = '" + d["S"] + "'").Count);
        }

        [Fact]
        public void ScoreRanges_PayOnlyAppraisedEmployeesInRange_AndAMissingGuideFails()
        {
            var d = Setup(ranges: true);
            // Only EA has an appraisal, with final score 80 inside 50-100; EB has none and gets 0
            // in both calculations.
            Assert.Equal(new[] { 1150m, 0m }, Calculate(d, true).Values);
            Assert.Equal(new[] { 2100m, 0m }, Calculate(d, false).Values);

            // Scenario NONE has no guide rows, so the fixed calculation fails with exactly this
            // text, including its double space.
            var result = new Compensation().CalculateCompensationFixed("{'Scenario':'NONE','EmployeeFrom':'','EmployeeEnd':'','PayrolDate':'20240131','AppraisalType':'','PerfPeriod':''}", d["M"], AuthenticationTests.Login());
            Assert.False(result.success);
            Assert.Equal("The process failed:  - 1 - Scenario Guide Not Found", result.message.text);
        }

        [Fact]
        public void SeveralGroupsAndGuideRows_EachGroupTakesItsEmployeesAndGuide_AndIndirectWageTypesCount()
        {
            var d = Setup(ranges: true, more: MoreData);
            var total = Calculate(d, true);
            // EC falls into G2 through company C2 and gets 1000 + 100 = 1100; EA still gets 1150
            // and EB 0.
            Assert.Equal(new[] { 1150m, 1100m, 0m }, new[] { total[d["EA"]], total[d["EC"]], total[d["EB"]] });
            Assert.Equal(new[] { 3500m, 0m }, Calculate(d, false).Values);
        }

        [Fact]
        public void AFailingCalculationOrAdjustment_FailsAndKeepsTheStoredRows()
        {
            var d = Setup();
            Calculate(d, true);
            // The adjustment "1.200.000" cannot be read as a number, so the save throws.
            string row = "[{'Scenario':'" + d["S"] + "','EmpoyeeGroup':'" + d["G"] + "','EmployeeID':'" + d["EA"] + "','StartDate':'20240101','EndDate':'20241231','AmountAdjustment':'1.200.000'}]";
            Assert.ThrowsAny<Exception>(() => new Compensation().SaveAdjusment(d["S"], "PHRCMTRFIXEDCAL", row));
            // EB's grade row now starts after the payroll date, so the next fixed calculation
            // throws.
            TestDb.Sql("UPDATE PHRPA0003 SET StartDate = '20240201' WHERE EmployeeID = '" + d["EB"] + "'");
            Assert.ThrowsAny<Exception>(() => Calculate(d, true));
            // Neither failure changed the rows stored by the first calculation.
            Assert.Equal(new object[] { 1150m, 1037.5m }, TestDb.Sql("SELECT AmountTotal FROM PHRCMTRFIXEDCAL WHERE Scenario = '" + d["S"] + "' ORDER BY EmployeeID").Select(r => r["AmountTotal"]));
        }

        [Fact]
        public void GuardedMenu_CalculatesOnlyEmployeesInTheUsersOrRolesRanges()
        {
            var d = Setup();
            string token = AuthenticationTests.Login(), role = TestDb.Unique("R");
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            // Menu M is guarded with object COMP, and the user gets a range that covers only EA.
            TestDb.Sql("UPDATE SMENU SET AuthorizationObject = 'COMP' WHERE MenuId = '" + d["M"] + "'; INSERT INTO SUSERAUTH VALUES ('" + user + "', 'COMP', 'E', '" + d["EA"] + "', '" + d["EA"] + "')");

            // A call under a fresh login returns no rows, while the token whose user owns the
            // range returns only EA.
            Assert.Empty(Calculate(d, true));
            Assert.Equal(new[] { d["EA"] }, Calculate(d, true, token).Keys);
            // A role linked to the user, holding a range for EB under the menu ID, adds EB to the
            // result.
            TestDb.Sql("INSERT INTO SUSERROLE VALUES ('" + user + "', '" + role + "'); INSERT INTO SUSERAUTH VALUES ('" + role + "', '" + d["M"] + "', 'E', '" + d["EB"] + "', '" + d["EB"] + "')");
            Assert.Equal(new[] { d["EA"], d["EB"] }, Calculate(d, true, token).Keys);
        }

        [Fact]
        public void SaveAdjusment_ReplacesTheRows_AndSavetoMDPayroll_WritesTheAdjustedAmount()
        {
            var d = Setup();
            // row stops after AmountAdjustment so each call appends its value and the closing
            // brackets; EmpoyeeGroup keeps the spelling the service reads.
            string row = "[{'Scenario':'" + d["S"] + "','EmpoyeeGroup':'" + d["G"] + "','EmployeeID':'" + d["EA"] + "','StartDate':'20240101','EndDate':'20241231','PayrollDate':'20240131','WageTypeTarget':'" + d["W"] + "','AmountTotal':'1150','AmountAdjustment':";
            var c = new Compensation();
            Assert.True(c.SaveAdjusment(d["S"], "PHRCMTRFIXEDCAL", row + "0}]").success);
            // The second save replaces the first, leaving one row with adjustment 1200.
            Assert.True(c.SaveAdjusment(d["S"], "PHRCMTRFIXEDCAL", row + "1200}]").success);
            Assert.Equal(1200m, TestDb.Sql("SELECT AmountAdjustment FROM PHRCMTRFIXEDCAL WHERE Scenario = '" + d["S"] + "'").Single()["AmountAdjustment"]);

            // Writing to PHRPA0004 adds a row for EA that starts on the payroll date, with the
            // adjusted amount, an open end date and the default currency from PCMEPGENPARAM.
            Assert.True(c.SavetoMDPayroll(row + "1200}]", "PHRPA0004", AuthenticationTests.Login()).success);
            var pay = TestDb.Sql("SELECT * FROM PHRPA0004 WHERE EmployeeID = '" + d["EA"] + "' AND StartDate = '20240131'").Single();
            Assert.Equal(new object[] { "1200", "99991231", "IDR" }, new[] { pay["Amount"], pay["EndDate"], pay["Currency"] });
        }

        [Fact]
        public void ExportCompensation_WritesTheStoredRowsIntoAWorkbook()
        {
            var d = Setup();
            Calculate(d, true);
            // The second argument lists the scenario, the first and last employee, and the payroll
            // date, separated by commas; the result data is the path of the written file.
            var result = new Compensation().ExportCompensation("0", d["S"] + "," + d["EA"] + "," + d["EB"] + ",20240131");
            Assert.True(result.success);
            using (var book = new XLWorkbook(new MemoryStream(File.ReadAllBytes((string)result.data))))
            {
                var sheet = book.Worksheet(1);
                // The sheet holds one header row plus one row each for EA and EB; column 4 shows
                // the scenario's description from PHRCMSCENARIO.
                Assert.Equal(3, sheet.LastRowUsed().RowNumber());
                Assert.Equal(new[] { "StartDate", "01/01/2024", "Plan 2024" }, new[] { sheet.Cell(1, 1).GetString(), sheet.Cell(2, 1).GetString(), sheet.Cell(2, 4).GetString() });
            }
        }
    }
}

/*
 * Exercises the time management and statistic services against the test database. Setup gives each
 * test a random prefix and logs in an employee under it. It then grants that user the employee
 * range prefix 0 to prefix 9 through a new menu row in SUSERAUTH, and runs the test's SQL with @P
 * and @M swapped for the prefix and menu. Tests call TM or Statistic with the returned menu and
 * token. They check either the JSON string in data or the rows written, read back through TestDb.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class TimeManagementTests
    {
        /// <summary>SQL with @P (a unique prefix: employees @P1.., units @PA..) and @M (a menu granting @P0 to @P9 to the user of the token) put in.</summary>
        private static string Setup(string sql, out string token, out string p)
        {
            // The same prefix is handed back through p so tests can build their IDs from it.
            p = TestDb.Unique("T");
            token = AuthenticationTests.Login(p + "1");
            // The login's user name is read from its session row so the authorisation row names
            // the right user.
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            // Grants the range p0 to p9 under menu pM; @P is replaced before @M, and the test SQL
            // runs in the same batch.
            TestDb.Sql("INSERT INTO SUSERAUTH VALUES ('" + user + "', '" + p + "M', 'E', '" + p + "0', '" + p + "9');" + sql.Replace("@P", p).Replace("@M", p + "M"));
            // The services need this menu ID to apply the grant.
            return p + "M";
        }

        private static JArray Rows(object data)
        {
            // These services return their rows as a JSON array string in data.
            return JArray.Parse((string)data);
        }

        [Fact]
        public void PersonalWorkSchedule_FollowsTheRuleCycle_HolidaysAndDaysOffAreNoWorkDays()
        {
            // Rule @PR: Monday 20240101 is day 1, five work days and two days off; 20240103 a holiday.
            string menu = Setup(@"INSERT INTO PTMWSRULE VALUES ('@PR', '20000101', '99991231', 'Office', '@PH', '20240101');
INSERT INTO PTMWSRULEDAY VALUES ('@PR', 1, 'W', '0800', '1700', 8), ('@PR', 2, 'W', '0800', '1700', 8), ('@PR', 3, 'W', '0800', '1700', 8), ('@PR', 4, 'W', '0800', '1700', 8), ('@PR', 5, 'W', '0800', '1700', 8), ('@PR', 6, 'O', '', '', 0), ('@PR', 7, 'O', '', '', 0);
INSERT INTO PTMHOLIDAY VALUES ('@PH', '20240103', 'Holiday');
INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate) VALUES ('@P1', '20000101', '99991231'), ('@PZ', '20000101', '99991231');
INSERT INTO PHRPA0007 (EmployeeID, StartDate, EndDate, WorkScheduleRule) VALUES ('@P1', '20000101', '99991231', '@PR'), ('@PZ', '20000101', '99991231', '@PR')", out string token, out string p);
            var web = new TM();
            // The range p to pZ covers both employees, but the test expects only @P1, as @PZ lies
            // outside the granted range p0 to p9. Over 14 days from Monday 20240101, the rule
            // gives 10 work days, less the holiday on 20240103, which leaves 9.
            var made = web.GeneratePersonalWSPeriod(p, p + "Z", "20240101", "20240114", token, menu);
            Assert.Equal("[{\"EmployeeID\":\"" + p + "1\",\"Days\":14,\"WorkDays\":9,\"Holidays\":1}]", made.data);
            // Days 1 to 7 of the period hold five work days less the holiday.
            Assert.Equal(4, web.GetDateWorkDays(p + "1", "20240101", "20240107").data);
            var days = Rows(web.GetPersonalWS(p + "1", "2024").data);
            // Index 0 is 20240101, so index 1 is a work day and index 2 the holiday with 0 hours.
            // Index 13 is Sunday 20240114, day 7 of the cycle, which is a day off.
            Assert.Equal("W H O 0", days[1]["DayType"] + " " + days[2]["DayType"] + " " + days[13]["DayType"] + " " + days[2]["Hours"]);

            // Generating the whole of 2024 creates 366 days.
            Assert.Contains("366", (string)web.GeneratePersonalWS(p + "1", p + "1", "2024", token, menu).data);
            // 2024 is 52 weeks plus a Monday and a Tuesday, so it has 52 * 5 + 2 = 262 weekdays;
            // minus the holiday that gives 261.
            Assert.Equal(261, web.GetDateWorkDays(p + "1", "20240101", "20241231").data);
            // @PZ is outside the granted range, so generating for it fails.
            Assert.False(web.GeneratePersonalWS(p + "Z", p + "Z", "2024", token, menu).success);
        }

        [Fact]
        public void ClockInAndOut_OneClockInADay_ClockOutNeedsIt()
        {
            // A freshly made employee starts with no attendance.
            string token = AuthenticationTests.Login(TestDb.Unique("E"));
            var web = new TM();
            // Clocking out needs a clock-in on the same day.
            Assert.Equal("You have not clocked in today.", web.ClockOut(token, "WFO").message.text);
            // Before any clock-in getatttype returns an empty string; afterwards it returns the
            // clock-in type, not the one passed in.
            Assert.Equal("", web.getatttype(token, "WFH").data);
            Assert.True(web.ClockIn(token, "WFO").success);
            // A second clock-in on the same day is refused, whatever its type.
            Assert.Contains("already clocked in", web.ClockIn(token, "WFH").message.text);
            Assert.Equal("WFO", web.getatttype(token, "WFH").data);
            Assert.True(web.ClockOut(token, "WFH").success);
            var row = TestDb.Sql("SELECT a.* FROM PTMATTENDANCE a JOIN SSESSION s ON s.EmployeeID = a.EmployeeID WHERE s.Token = '" + token + "'").Single();
            // The row keeps both types separately; ClockOut is only checked to hold a 14-character
            // value.
            Assert.Equal("WFO WFH 14", row["ClockInType"] + " " + row["ClockOutType"] + " " + row["ClockOut"].ToString().Length);
            Assert.Equal("Hello World Hello World", web.HelloWorld() + " " + new Statistic().HelloWorld());
        }

        [Fact]
        public void AbsenceQuota_KeepsYearsOfServiceBounds_ProratesAndSaves()
        {
            // Each employee tests one bound. By 20240101 P1 has 9 years, P2 has 4, P3 has 1 and P4
            // has less than 1. P5 has status 03.
            string menu = Setup(@"INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, EmployeeStatus) VALUES ('@P1', '20150101', '99991231', '01'), ('@P2', '20200101', '99991231', '01'), ('@P3', '20230101', '99991231', '01'), ('@P4', '20230601', '99991231', '01'), ('@P5', '20230101', '99991231', '03')", out string token, out string p);
            var web = new TM();
            // Only the type and the years-of-service bounds vary; 12 is passed as the quota, and
            // the range p0 to p9 selects the employees.
            JArray Generate(string type, string min, string max) =>
                Rows(web.GenerateAbsenceQuota(type, "20240101", "20241231", "20230101", "20231231", min, max, "20240101", "20250331", "AL", "12", "", "", "", "", p + "0", p + "9", menu, token).data);
            // Bounds 1 to 4 keep P2 and P3. They drop P1 with 9 years, P4 with 0, and P5 with
            // status 03. P2 gets the full 12.
            var quota = Generate("1", "1", "4");
            Assert.Equal(p + "2 4 12 " + p + "3 1", string.Join(" ", quota[0]["EmployeeID"], quota[0]["YearOfService"], quota[0]["Quota"], quota[1]["EmployeeID"], quota[1]["YearOfService"]));
            Assert.Equal(2, quota.Count);
            // An upper bound of 0 leaves only P4. The expected 7.04 fits 12 * 214 / 365 rounded to
            // two places, where 214 is the number of days from 20230601 to 20231231.
            var prorated = Generate("2", "", "0").Single();
            Assert.Equal(p + "4 7.04", prorated["EmployeeID"] + " " + prorated["Quota"]);

            Assert.True(web.SaveAbsenQuota("PHRPA2006", quota.ToString(), token).success);
            foreach (var q in quota) q["Quota"] = 15;
            // Saving the same two rows again with quota 15 must leave two rows of 15, so a second
            // save overwrites rather than duplicates.
            Assert.True(web.SaveAbsenQuota("PHRPA2006", quota.ToString(), token).success);
            Assert.Equal(new object[] { 15m, 15m }, TestDb.Sql("SELECT Quota FROM PHRPA2006 WHERE EmployeeID LIKE '" + p + "%'").Select(r => r["Quota"]));
            // A row carrying only an EmployeeID is rejected.
            Assert.False(web.SaveAbsenQuota("PHRPA2006", "[{'EmployeeID':'x'}]", token).success);
        }

        [Fact]
        public void TimeDataToPayroll_ViewSaveMarkDeleteAndExecute()
        {
            // P1 belongs to company pC and P2 to OTHER, and the overtime rows fall both inside and
            // outside January. The mapping turns overtime into wage type pW at rate 50 and the
            // absence into pX at rate 0.
            Setup(@"INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, EmployeeStatus, CompanyID) VALUES ('@P1', '20000101', '99991231', '01', '@PC'), ('@P2', '20000101', '99991231', '01', 'OTHER');
INSERT INTO PHRPA2005 (EmployeeID, OvertimeType, StartDate, EndDate, Number) VALUES ('@P1', '@PO', '20240105', '20240105', 2), ('@P1', '@PO', '20240110', '20240110', 3), ('@P1', '@PO', '20240201', '20240201', 9), ('@P2', '@PO', '20240105', '20240105', 4);
INSERT INTO PHRPA2001 (EmployeeID, AbsenceType, StartDate, EndDate, Number) VALUES ('@P1', '@PS', '20240115', '20240115', 1);
INSERT INTO PTMTOPYWAGETYPE VALUES ('PHRPA2005', '@PO', '@PW', 50), ('PHRPA2001', '@PS', '@PX', 0)", out string token, out string p);
            // Every filter is an empty string except the January period, company pC and payroll
            // date 20240125.
            string param = JsonConvert.SerializeObject(new[] { "EmployeeArea", "EmployeeOffice", "EmployeeType", "EmployeeSubType", "EmployeeStatus", "EmployeeIDFrom", "EmployeeIDTo", "PayrollGroup", "PayrollType", "PayrollArea", "PayrollClass", "PayrollGrade", "WorkScheduleType", "Variant", "Payroll", "AbsenceneQuota" }
                .ToDictionary(k => k, k => "").Concat(new Dictionary<string, string> { { "FromDate", "20240101" }, { "ToDate", "20240131" }, { "CompanyID", p + "C" }, { "PayrollDate", "20240125" } }).ToDictionary(k => k.Key, k => k.Value));
            var web = new TM();
            var view = Rows(web.Get_View_MD_to_Payroll(param, token).data);
            // January overtime of 2 + 3 = 5 at 50 gives 250, leaving out the February row and P2
            // from the other company. The absence gives 1 at 0.
            Assert.Equal(p + "W 5 250 " + p + "X 1 0", string.Join(" ", view.SelectMany(r => new object[] { r["WageType"], (decimal)r["Number"], (decimal)r["Amount"] })));
            // A subtype filter that matches nobody returns an empty array.
            Assert.Equal("[]", web.Get_View_MD_to_Payroll(param.Replace("\"EmployeeSubType\":\"\"", "\"EmployeeSubType\":\"" + p + "\""), token).data);

            TestDb.Sql("INSERT INTO PHRPA2010 (EmployeeID, AllowanceType, StartDate, EndDate, Number) VALUES ('" + p + "1', '" + p + "A', '20240120', '20240120', 3)");
            // An allowance type with no wage type mapping stops the save, and the message names
            // the type.
            Assert.Contains(p + "A", web.SaveToPayroll(param, token).message.text);
            TestDb.Sql("INSERT INTO PTMTOPYWAGETYPE VALUES ('PHRPA2010', '" + p + "A', '" + p + "W', 10)");
            // With the allowance mapped to pW at 10, the save returns a transaction ID.
            string id = (string)web.SaveToPayroll(param, token).data;
            string rows = "SELECT * FROM PHRPA0015 WHERE EmployeeID LIKE '" + p + "%' AND TransactionID = ";
            // pW adds overtime 250 and allowance 3 * 10 = 30 into 280.00, and pX stays 0.00; both
            // start on the payroll date.
            Assert.Equal(new object[] { "280.00", "0.00" }, TestDb.Sql(rows + id + " AND StartDate = '20240125' ORDER BY WageType").Select(r => r["Amount"]));
            // Once saved, the view is empty and executing reports no time data.
            Assert.Equal("[]", web.Get_View_MD_to_Payroll(param, token).data);
            Assert.Contains("no time data", web.Get_Execute_MD_To_Payroll(param, token).message.text);

            // Update needs a valid session; with one, it marks the source rows Transferred.
            Assert.False(web.UpdateMDToPayroll(param, "nosession").success);
            Assert.True(web.UpdateMDToPayroll(param, token).success);
            string marked = " WHERE Transferred = '1' AND EmployeeID LIKE '" + p + "%'";
            // Four rows are marked: P1's two January overtime rows, its absence and its allowance.
            // The February row and P2's row are not marked.
            Assert.Equal(4, TestDb.Sql("SELECT EmployeeID FROM PHRPA2005" + marked + " UNION ALL SELECT EmployeeID FROM PHRPA2001" + marked + " UNION ALL SELECT EmployeeID FROM PHRPA2010" + marked).Count);
            // Delete also needs a valid session, and the transaction's rows are still there before
            // a valid delete.
            Assert.Contains("session", web.DeleteRecordMdToPayroll(param, "nosession").message.text);
            Assert.NotEmpty(TestDb.Sql(rows + id));
            Assert.True(web.DeleteRecordMdToPayroll(param, token).success);
            // A valid delete removes every row of that transaction.
            Assert.Empty(TestDb.Sql(rows + id));
            Assert.True(web.Get_Execute_MD_To_Payroll(param, token).success);
            // After the delete, execute writes two new rows under a higher transaction ID.
            Assert.Equal(2, TestDb.Sql("SELECT * FROM PHRPA0015 WHERE EmployeeID LIKE '" + p + "%' AND TransactionID > " + id).Count);
        }

        [Fact]
        public void Statistic_HeadcountTurnoverAndAbsenceRateOfAUnit()
        {
            // Unit pA holds P1 throughout, P2 until it takes status 03 from 20240316, and P3 from
            // 20240310. In March P1 has four work days and P3 has one, and P1 is absent on one of
            // them.
            Setup(@"INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate) VALUES ('@PA', 'O', '20000101', '99991231');
INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, EmployeeStatus, Organization) VALUES ('@P1', '20200101', '99991231', '01', '@PA'), ('@P2', '20200101', '20240315', '01', '@PA'), ('@P2', '20240316', '99991231', '03', '@PA'), ('@P3', '20240310', '99991231', '01', '@PA');
INSERT INTO PTMPERSONALWS (EmployeeID, WorkDate, DayType) VALUES ('@P1', '20240301', 'W'), ('@P1', '20240304', 'W'), ('@P1', '20240305', 'W'), ('@P1', '20240306', 'W'), ('@P1', '20240307', 'O'), ('@P3', '20240311', 'W');
INSERT INTO PHRPA2001 (EmployeeID, AbsenceType, StartDate, EndDate, Number) VALUES ('@P1', 'SICK', '20240304', '20240304', 1)", out string token, out string p);
            // Runs one calculation for units pA to pB in month 3 of 2024 and reads its single
            // value.
            string Value(string type) => (string)Rows(new Statistic().RunningCalculation(type, p + "A", p + "B", "3", "2024", token).data).Single()["Value"].ToString();
            // AR is 1 absence day out of 5 work days, which is 20 percent.
            Assert.Equal("2 50 20", Value("HC") + " " + Value("TO") + " " + Value("AR"));
            // The run stores its value, with month 3 saved as 03.
            Assert.Equal(20m, TestDb.Sql("SELECT Value FROM PHRSTATISTIC WHERE RunType = 'AR' AND ObjectID = '" + p + "A' AND PeriodMonth = '03'").Single()["Value"]);
            // An unknown run type fails.
            Assert.False(new Statistic().RunningCalculation("XX", p + "A", p + "B", "3", "2024", token).success);
        }
    }
}

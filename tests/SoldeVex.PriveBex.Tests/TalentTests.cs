/*
 * Exercises the talent services end to end against the test database. Each test calls Setup to
 * insert three employees, their ratings and two jobs' requirements under a fresh suffix. It then
 * calls Talent or EmployeeReview and reads the JSON string in each result through Data. Because
 * every key carries the suffix, tests can share one database and run in any order without meeting
 * each other's rows. The fit of 81.25 for A against job J recurs in the calculation, succession,
 * career, review and dashboard checks.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class TalentTests
    {
        /// <summary>
        /// Start and end dates spliced into the INSERTs, running from 20000101 to 99991231 so the
        /// rows cover every date the tests use.
        /// </summary>
        private const string Open = "'20000101', '99991231'";
        /// <summary>
        /// xUnit builds a new class instance for each test, so these service objects are not shared
        /// between tests.
        /// </summary>
        private readonly Talent talent = new Talent();
        private readonly EmployeeReview review = new EmployeeReview();

        /// <summary>
        /// Fails the test with the service's own message when success is false; otherwise parses
        /// data, which these services return as a JSON string.
        /// </summary>
        private static JToken Data(SolreraResult r)
        {
            Assert.True(r.success, r.message.text);
            return JToken.Parse((string)r.data);
        }

        /// <summary>
        /// Company C+s: A+s (job J+s, grade 05) rated Q1 2 then 3 and Q2 3, Q3 1; B+s (job K+s,
        /// grade 09) rated Q2 1; C+s unrated. J+s requires Q1 level 4 weight 3 and Q2 level 2 weight 1
        /// (family F+s); K+s requires Q1 level 2.
        /// </summary>
        private static string Setup()
        {
            // An empty prefix leaves only the random suffix, so the IDs read A{s}, J{s}, C{s} and
            // so on.
            string s = TestDb.Unique("");
            TestDb.Sql($@"INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, EmployeeStatus, CompanyID, Organization, Job, Position) VALUES
                ('A{s}', {Open}, '01', 'C{s}', 'O{s}', 'J{s}', 'P{s}'), ('B{s}', {Open}, '01', 'C{s}', 'O{s}', 'K{s}', ''), ('C{s}', {Open}, '01', 'C{s}', 'O{s}', 'K{s}', '');
                INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('A{s}', {Open}, 'Ann');
                INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollGrade) VALUES ('A{s}', {Open}, '05'), ('B{s}', {Open}, '09');
                INSERT INTO PHRPA0051 (EmployeeID, AppraisalType, HeaderSequence, QualSequence, EndDate, Qualification, Proficiency) VALUES
                ('A{s}', 'Y', 2, 1, '20241231', 'Q1', 3), ('A{s}', 'Y', 1, 1, '20231231', 'Q1', 2), ('A{s}', 'Y', 1, 2, '20231231', 'Q2', 3),
                ('A{s}', 'Y', 1, 3, '20231231', 'Q3', 1), ('B{s}', 'Y', 1, 1, '20231231', 'Q2', 1);
                INSERT INTO PHROMQUAL (ObjectClass, ObjectID, Qualification, StartDate, EndDate, RequiredLevel, Weight) VALUES
                ('J', 'J{s}', 'Q1', {Open}, 4, 3), ('J', 'J{s}', 'Q2', {Open}, 2, 1), ('J', 'K{s}', 'Q1', {Open}, 2, NULL);
                INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, ObjectDescription) VALUES ('J{s}', 'J', {Open}, 'Job J'), ('K{s}', 'J', {Open}, 'Job K');
                INSERT INTO PHROMJOB (ObjectID, StartDate, EndDate, JobFamily, PayrollGrade) VALUES ('J{s}', {Open}, 'F{s}', '07'), ('K{s}', {Open}, 'G{s}', '05')");
            // Callers rebuild every ID from this suffix.
            return s;
        }

        [Fact]
        public void TalentCalculation_WeighsTheLatestRatingsAgainstTheJob_AndRespectsTheMenu()
        {
            // The first calls pass an empty menu and succeed; the menu row is inserted only for
            // the final authorisation check.
            string s = Setup(), token = AuthenticationTests.Login(), menu = TestDb.Unique("M");
            Assert.All(new[] { talent.HelloWorld(), review.HelloWorld() }, h => Assert.Equal("Hello World", h));
            // Only the newest rating per qualification counts: Q1 was rated 2 under header 1 and 3
            // under header 2, and the expected 75 is 3 of the required 4. Q3 is rated but J does
            // not require it, so it is absent from Items.
            SolreraResult mr = talent.TalentCalculation($"A{s}", $"J{s}", token, "");
            var fit = Data(mr);
            Assert.Equal(81.25m, (decimal)fit["Percentage"]); // (75 * 3 + 100 capped * 1) / 4
            // Met is true only where the rating reaches the required level: 3 against 2 for Q2,
            // but 3 against 4 for Q1.
            Assert.Equal(new[] { "Q1:3:75:False", "Q2:3:100:True" }, fit["Items"].Select(i => $"{i["Qualification"]}:{i["Proficiency"]}:{i["Score"]}:{i["Met"]}"));
            // C has no ratings at all, so it scores 0 rather than failing.
            Assert.Equal(0m, (decimal)Data(talent.TalentCalculation($"C{s}", $"J{s}", token, ""))["Percentage"]);
            // An unknown job is an error, not a zero score.
            Assert.False(talent.TalentCalculation($"A{s}", "NOJOB", token, "").success);
            TestDb.Sql($"INSERT INTO SMENU (MenuId, AuthorizationObject) VALUES ('{menu}', 'TAL')");
            // Once a menu with authorization object TAL exists, the same call that succeeded above
            // is refused, so the test login is expected not to hold TAL.
            Assert.Contains("not authorised", talent.TalentCalculation($"A{s}", $"J{s}", token, menu).message.text);
        }

        [Fact]
        public void SuccesionPlanning_RanksTheFilteredEmployees()
        {
            string s = Setup(), token = AuthenticationTests.Login();
            // Only the grade upper bound, job and family vary; every other filter is fixed, and
            // each employee is measured against J{s} in company C{s}.
            System.Func<string, string, string, JToken> plan = (gradeTo, job, family) => Data(talent.SuccesionPlanning($"J{s}", $"C{s}", "", "", "01", "", "", "", "", gradeTo, "", "", "", "", job, "", family, "", token, ""));
            // Sorted by fit, highest first. B's 12.5 comes from Q2 rated 1 of required 2, which is
            // 50 times weight 1, plus nothing for unrated Q1 at weight 3, all over a total weight
            // of 4.
            Assert.Equal(new[] { $"A{s}:81.25", $"B{s}:12.5", $"C{s}:0" }, plan("", "", "").Select(e => $"{e["EmployeeID"]}:{e["Percentage"]}"));
            // Grade bound 06 keeps A, at grade 05, and drops B, at grade 09; C has no grade row
            // and is dropped too.
            Assert.Equal(new[] { $"A{s}" }, plan("06", "", "").Select(e => (string)e["EmployeeID"]));
            // Job K{s} and family G{s} leave the two K employees, still ordered by fit, with 12.5
            // before 0.
            Assert.Equal(new[] { $"B{s}", $"C{s}" }, plan("", $"K{s}", $"G{s}").Select(e => (string)e["EmployeeID"]));
        }

        [Fact]
        public void CareerPlanning_RanksTheFilteredJobs()
        {
            string s = Setup(), token = AuthenticationTests.Login();
            // Three searches are concatenated. Family F{s} finds J{s}. Grades from 06 in family
            // G{s} find nothing, since K{s} is grade 05. Grades 05 to 05 in G{s} find K{s}.
            var jobs = Data(talent.CareerPlanning($"A{s}", "", "", "", "", "", "", $"F{s}", "", "", token, "")).Concat(
                Data(talent.CareerPlanning($"A{s}", "06", "", "", "", "", "", $"G{s}", "", "", token, ""))).Concat(
                Data(talent.CareerPlanning($"A{s}", "05", "05", "", "", "", "", $"G{s}", "", "", token, "")));
            // K{s} scores 100 because A's Q1 rating of 3 exceeds the required 2 and is capped; its
            // NULL weight does not stop the calculation.
            Assert.Equal(new[] { $"J{s}:Job J:81.25", $"K{s}:Job K:100" }, jobs.Select(j => $"{j["Job"]}:{j["JobDescription"]}:{j["Percentage"]}"));
            // An invalid token makes the call fail.
            Assert.False(talent.CareerPlanning($"A{s}", "", "", "", "", "", "", "", "", "", "bad", "").success);
        }

        [Fact]
        public void Reviews_ReadTheEmployeesQualificationsSalaryKpisJobAndCompensation()
        {
            // The extra rows give A two salary periods, two appraisal headers with KPIs only under
            // the second, two final scores, a KPI on position P{s}, and one fixed compensation
            // row.
            string s = Setup(), a = $"A{s}";
            TestDb.Sql($@"INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount) VALUES ('{a}', 'BS', '20000101', '20191231', '1000'), ('{a}', 'BS', '20200101', '99991231', '1100');
                INSERT INTO PHRPA0048 (EmployeeID, AppraisalType, HeaderSequence, StartDate, EndDate) VALUES ('{a}', 'Y', 1, '20230101', '20231231'), ('{a}', 'Y', 2, '20240101', '20241231');
                INSERT INTO PHRPA0049 (EmployeeID, AppraisalType, HeaderSequence, KPISequence, KPIID, Score) VALUES ('{a}', 'Y', 2, 1, 'K1', 100), ('{a}', 'Y', 2, 2, 'K2', 90);
                INSERT INTO PHRPA0029 (EmployeeID, AppraisalType, Period, FinalScore) VALUES ('{a}', 'Y', '2023', 70), ('{a}', 'Y', '2024', 80);
                INSERT INTO PHROMKPI (ObjectClass, ObjectID, KPIID, StartDate, EndDate) VALUES ('P', 'P{s}', 'KP', {Open});
                INSERT INTO PHRCMTRFIXEDCAL (Scenario, EmpoyeeGroup, EmployeeID, StartDate, EndDate, AmountTotal) VALUES ('S', 'G', '{a}', '20240101', '20241231', 1210)");
            var qual = Data(review.GetQualificationReview(a));
            // Other lists the qualifications A holds that J{s} does not require, here only Q3.
            Assert.Equal($"J{s}:81.25:Q3", $"{qual["Job"]}:{qual["Percentage"]}:{qual["Other"].Single()["Qualification"]}");
            // Each salary row is compared with the one before it. 1000 has no predecessor, so it
            // shows 0 and 0. 1100 is 100 more, which is 10 percent of 1000.
            Assert.Equal(new[] { "1000:0:0", "1100:100:10" }, Data(review.GetSalaryReview(a)).Select(r => $"{r["Amount"]}:{r["Increase"]}:{r["IncreasePercentage"]}"));
            // Headers come newest first; header 1 has no KPI rows, so its list is empty.
            Assert.Equal(new[] { "2:K1,K2", "1:" }, Data(review.GetKPIReview(a)).Select(h => $"{h["HeaderSequence"]}:{string.Join(",", h["KPI"].Select(k => k["KPIID"]))}"));
            var job = Data(review.GetJobResponsibilities(a));
            // The KPI comes from A's position P{s} and the qualifications from job J{s}; the
            // qualifications are sorted here because their order is not asserted.
            Assert.Equal("Job J:KP:Q1,Q2", $"{job["JobDescription"]}:{job["KPI"].Single()["KPIID"]}:{string.Join(",", job["Qualification"].Select(q => q["Qualification"]).OrderBy(q => q))}");
            var dash = Data(review.GetDashboardReview(a));
            // AverageFinalScore is (70 + 80) / 2 and LastAppraisal is the 2024 score. KPICount
            // counts K1 and K2 of the latest header, while Fit and Salary repeat the job fit and
            // the current wage.
            Assert.Equal("75:80:2:1:81.25:1100", $"{dash["AverageFinalScore"]}:{dash["LastAppraisal"]["FinalScore"]}:{dash["KPICount"]}:{dash["KPIMet"]}:{dash["Fit"]}:{dash["Salary"]}");
            Assert.Equal(1210m, (decimal)Data(review.GetCompensation(a))["Fixed"].Single()["AmountTotal"]);
            // An employee with no records makes the job lookup fail.
            Assert.False(review.GetJobResponsibilities("NOBODY").success);
        }

        [Fact]
        public void SaveEmployeeReview_AddsThenChangesTheReview_ShownInTheSummary()
        {
            // Logging in as REVIEWER lets the summary check that the reviewer is taken from the
            // session.
            string s = Setup(), token = AuthenticationTests.Login("REVIEWER");
            Data(review.SaveEmployeeReview($"[{{\"EmployeeID\":\"A{s}\",\"ReviewDate\":\"20240301\",\"Potential\":70}}]", token));
            // Same employee and date as the first save; the summary expects 85 and Promote, so
            // this save changes the existing review.
            Data(review.SaveEmployeeReview($"[{{\"EmployeeID\":\"A{s}\",\"ReviewDate\":\"20240301\",\"Potential\":85,\"Recommendation\":\"Promote\"}}]", token));
            var summary = Data(review.GetEmployeeReviewSummary($"A{s}"));
            Assert.Equal("Ann:Job J:05:85:Promote:REVIEWER", $"{summary["FullName"]}:{summary["JobDescription"]}:{summary["PayrollGrade"]}:{summary["LastReview"]["Potential"]}:{summary["LastReview"]["Recommendation"]}:{summary["LastReview"]["Reviewer"]}");
            // A review without EmployeeID is rejected.
            Assert.False(review.SaveEmployeeReview("[{\"ReviewDate\":\"20240301\"}]", token).success);
        }

        [Fact]
        public void CreateMatrix_PlacesByTheBoundaries_AndListsAQuadrant()
        {
            // Both axes use boundaries 60 and 90, and the Y boundaries given as strings are still
            // used as numbers; the employee filter limits the matrix to company C{s}.
            string s = Setup(), ma = "{\"ScoreX\":\"Performance\",\"ScoreY\":\"Potential\",\"LowX\":60,\"HighX\":90,\"LowY\":\"60\",\"HighY\":\"90\"}", e = $"{{\"CompanyID\":\"C{s}\"}}";
            // The values sit on and just below the boundaries. A has exactly 60 and, from its
            // later review, 90. B has 59.99 and 89.99. C has a score but no review.
            TestDb.Sql($@"INSERT INTO PHRPA0029 (EmployeeID, AppraisalType, Period, FinalScore) VALUES ('A{s}', 'Y', '2024', 60), ('B{s}', 'Y', '2024', 59.99), ('C{s}', 'Y', '2024', 90);
                INSERT INTO PHRTLREVIEW (EmployeeID, ReviewDate, Potential) VALUES ('A{s}', '20230101', 10), ('A{s}', '20240101', 90), ('B{s}', '20240101', 89.99)");
            var matrix = Data(review.CreateMatrix(ma, e));
            // C has no Y value and cannot be placed, so two employees are placed and one is not.
            Assert.Equal("2:1", $"{matrix["Total"]}:{matrix["Unplaced"]}");
            // There are nine cells, and the expected counts fit the cell number (LevelY - 1) * 3 +
            // LevelX. B at levels 1 and 2 lands in cell 4; A at levels 2 and 3 lands in cell 8. A
            // value equal to a boundary moves up a level, while one just below it does not.
            Assert.Equal("0,0,0,1,0,0,0,1,0", string.Join(",", matrix["Matrix"].Select(q => q["Count"])));
            // Cell 8 lists A alone, with LevelX 2 and LevelY 3.
            Assert.Equal(new[] { $"A{s}:2:3" }, Data(review.GetDetailEmployeeQuadrant(ma, e, "8")).Select(r => $"{r["EmployeeID"]}:{r["LevelX"]}:{r["LevelY"]}"));
            // A request without the boundaries fails.
            Assert.False(review.CreateMatrix("{\"ScoreX\":\"Performance\"}", e).success);
            // An unknown score name fails too.
            Assert.False(review.CreateMatrix(ma.Replace("Potential", "Luck"), e).success);
        }
    }
}

/*
 * Tests for the performance appraisal service, run against the test database. Each test builds its
 * own appraisal headers (PHRPA0048), KPI rows (PHRPA0049), sub-KPI rows (PHRPA0049A) or
 * qualification rows (PHRPA0051) under a unique employee ID, calls one Performance method, and
 * checks the returned JSON or the stored rows. Org builds a small organization of positions, a job
 * and units, with KPI and qualification targets, for the default-appraiser and default-KPI tests.
 * KpiRows seeds one appraisal with KPIs and sub-KPIs, and Calculate wraps the scoring call with a
 * 70/30 weight row.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class PerformanceTests
    {
        /// <summary>
        /// SQL fragment holding the 2024 start and end dates, spliced into VALUES lists as two
        /// columns.
        /// </summary>
        private const string Year = "'20240101', '20241231'";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own service
        /// object.
        /// </summary>
        private readonly Performance web = new Performance();

        private static JToken Data(Core.Application.Message.SolreraResult r)
        {
            Assert.True(r.success, r.message.text);
            return JToken.Parse((string)r.data);
        }

        /// <summary>
        /// Returns the first column of a query that must return exactly one row; Single throws
        /// otherwise.
        /// </summary>
        private static object One(string sql) => TestDb.Sql(sql).Single().Values.First();

        /// <summary>
        /// Adds a type Y appraisal header for 2024 with the given sequence.
        /// </summary>
        private static void Header(string emp, int seq = 1) =>
            TestDb.Sql($"INSERT INTO PHRPA0048 (EmployeeID, AppraisalType, HeaderSequence, StartDate, EndDate) VALUES ('{emp}', 'Y', {seq}, {Year})");

        /// <summary>E+s holds P+s (job J+s) in unit U+s, headed by H+s held by B+s; U+s reports to T+s headed by G+s held by C+s.</summary>
        private static string Org()
        {
            string s = TestDb.Unique("");
            // Each spec reads object class, object, relationship class, related object; a fifth
            // field sets direction B, otherwise A. For example, "P H E B" links position H to
            // employee B, making B its holder.
            foreach (var r in new[] { "P P E E", "P P J J", "P P O U B", "P H O U B", "P H E B", "O U O T B", "P G O T B", "P G E C" }.Select(x => x.Split(' ')))
                TestDb.Sql($"INSERT INTO PHROM0002 (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate, EndDate) VALUES ('{r[1]}{s}', '{r[0]}', '001', '{(r.Length > 4 ? "B" : "A")}', '{r[2]}', '{r[3]}{s}', '20000101', '99991231')");
            // H and G are flagged as unit heads with PositionHead 1.
            TestDb.Sql($"INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, PositionHead) VALUES ('H{s}', 'P', {Year}, '1'), ('G{s}', 'P', {Year}, '1')");
            // Only B gets a name, which GetDefaultAppraiser returns as AppraiserName.
            TestDb.Sql($"INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('B{s}', {Year}, 'Boss')");
            // Position P targets K1 at 50, and job J targets K1 at 40 and K2 at 8. K3 lies in 2020
            // and falls outside every 2024 query.
            TestDb.Sql($"INSERT INTO PHROMKPI (ObjectClass, ObjectID, KPIID, StartDate, EndDate, Target) VALUES ('P', 'P{s}', 'K1', {Year}, 50), ('J', 'J{s}', 'K1', {Year}, 40), ('J', 'J{s}', 'K2', {Year}, 8), ('J', 'J{s}', 'K3', '20200101', '20201231', 1)");
            TestDb.Sql($"INSERT INTO PHROMQUAL (ObjectClass, ObjectID, Qualification, StartDate, EndDate) VALUES ('J', 'J{s}', 'Q1', {Year})");
            return s;
        }

        [Fact]
        public void HelloWorld_AndGetAllField()
        {
            Assert.Equal("Hello World", web.HelloWorld());
            // Takes a comma-separated table list and returns an object keyed by table name, each
            // entry holding that table's fields with their key flags.
            var fields = Data(web.getAllField("PHRPA0048, PHRPA0049A"));
            Assert.Contains(fields["PHRPA0049A"], f => (string)f["FieldName"] == "SubKPISequence" && (bool)f["IsKey"]);
            Assert.Contains(fields["PHRPA0048"], f => (string)f["FieldName"] == "FinalScore" && !(bool)f["IsKey"]);
            Assert.False(web.getAllField("NOSUCHTABLE").success);
        }

        [Fact]
        public void SavePerformance_NumbersANewAppraisal_UpdatesItsHeader_AndReplacesItsRows()
        {
            string emp = TestDb.Unique("E"), token = AuthenticationTests.Login();
            string header = $"{{\"EmployeeID\":\"{emp}\",\"AppraisalType\":\"Y\",\"StartDate\":\"20240101\",\"EndDate\":\"20241231\"}}";
            // Arguments are header, weights, KPIs, sub-KPIs and qualifications. A header without
            // HeaderSequence is numbered 1, and the two KPIs become sequences 1 and 2. The
            // sub-KPIs are numbered within their KPISequence, giving 1:1, 1:2 and 2:1.
            var saved = Data(web.savePerformance(header, "[{\"KPIWeight\":70}]", "[{\"KPIID\":\"K1\"},{\"KPIID\":\"K2\"}]", "[{\"KPISequence\":1},{\"KPISequence\":1},{\"KPISequence\":2}]", "[{\"Qualification\":\"Q1\"}]", token));
            Assert.Equal(1, (int)saved["PHRPA0048"][0]["HeaderSequence"]);
            Assert.Equal("1,2", One($"SELECT GROUP_CONCAT(KPISequence) FROM PHRPA0049 WHERE EmployeeID = '{emp}' AND EndDate = '20241231'"));
            Assert.Equal("1:1,1:2,2:1", One($"SELECT GROUP_CONCAT(KPISequence, ':', SubKPISequence ORDER BY KPISequence, SubKPISequence) FROM PHRPA0049A WHERE EmployeeID = '{emp}'"));

            // Set outside the service so the next save shows whether it is kept.
            TestDb.Sql($"UPDATE PHRPA0048 SET Appraiser = 'A1' WHERE EmployeeID = '{emp}'");
            // Saving with HeaderSequence 1 updates that header. The appraiser and the 70 weight
            // survive an empty weight list, while the KPI and sub-KPI rows are replaced by the
            // new, shorter lists.
            Data(web.savePerformance(header.Replace("}", ",\"HeaderSequence\":1}"), "[]", "[{\"KPISequence\":2,\"KPIID\":\"K2\"}]", "[]", "[]", token));
            Assert.Equal("A1|70.00", One($"SELECT CONCAT(Appraiser, '|', KPIWeight) FROM PHRPA0048 WHERE EmployeeID = '{emp}'"));
            Assert.Equal("K2", One($"SELECT GROUP_CONCAT(KPIID) FROM PHRPA0049 WHERE EmployeeID = '{emp}'"));
            Assert.Equal(0L, One($"SELECT COUNT(*) FROM PHRPA0049A WHERE EmployeeID = '{emp}'"));
            // A header sent again without a sequence becomes number 2.
            Assert.Equal(2, (int)Data(web.savePerformance(header, "[]", "[]", "[]", "[]", token))["PHRPA0048"][0]["HeaderSequence"]);
            Assert.False(web.savePerformance(header, "[]", "[]", "[]", "[]", "bad token").success);
        }

        [Fact]
        public void GetListTableRef_ListsTheEmployeesAppraisalsOfTheType()
        {
            string emp = TestDb.Unique("E");
            Header(emp, 1); Header(emp, 2);
            // Newest sequence first.
            Assert.Equal(new[] { 2, 1 }, Data(web.getListTableRef("Y", emp)).Select(r => (int)r["HeaderSequence"]));
            Assert.Empty(Data(web.getListTableRef("M", emp)));
        }

        [Fact]
        public void DeletePerformanceData_DeletesTheAppraisalAndItsRows()
        {
            string emp = KpiRows();
            // The end date must match the header's, so a half-year range deletes nothing and
            // fails.
            Assert.False(web.deletePerformanceData(emp, "1", "Y", "20240101", "20240630").success);
            Assert.True(web.deletePerformanceData(emp, "1", "Y", "20240101", "20241231").success);
            // Both the header and its sub-KPI rows are gone.
            Assert.Equal(0L, One($"SELECT (SELECT COUNT(*) FROM PHRPA0048 WHERE EmployeeID = '{emp}') + (SELECT COUNT(*) FROM PHRPA0049A WHERE EmployeeID = '{emp}')"));
        }

        private static string KpiRows()
        {
            string emp = TestDb.Unique("E");
            Header(emp);
            // K2 is inserted before K1 so that ordering by KPISequence can be checked.
            TestDb.Sql($"INSERT INTO PHRPA0049 (EmployeeID, AppraisalType, HeaderSequence, KPISequence, KPIID) VALUES ('{emp}', 'Y', 1, 2, 'K2'), ('{emp}', 'Y', 1, 1, 'K1')");
            // Two sub-KPIs under KPI 1 and one under KPI 2.
            TestDb.Sql($"INSERT INTO PHRPA0049A (EmployeeID, AppraisalType, HeaderSequence, KPISequence, SubKPISequence) VALUES ('{emp}', 'Y', 1, 1, 1), ('{emp}', 'Y', 1, 1, 2), ('{emp}', 'Y', 1, 2, 1)");
            return emp;
        }

        [Fact]
        public void GetKPI_GetSubKPI_DeleteSubKPI()
        {
            string emp = KpiRows(), token = AuthenticationTests.Login();
            // KPIs come back ordered by sequence.
            Assert.Equal(new[] { "K1", "K2" }, Data(web.getKPI(emp, "1", "Y", token)).Select(r => (string)r["KPIID"]));
            // Arguments are employee, header sequence, type, KPI ID and KPI sequence; KPI 1 has
            // two sub-KPIs.
            Assert.Equal(2, Data(web.getSubKPI(emp, "1", "Y", "K1", "1", token)).Count());
            Assert.False(web.getKPI(emp, "1", "Y", "ended").success);
            Assert.False(web.getSubKPI(emp, "1", "Y", "K1", "1", "ended").success);
            // Deletes sub-KPI 2 of KPI 1; deleting it again fails.
            Assert.True(web.deleteSubKPI(emp, "1", "Y", "1", "2").success);
            Assert.Single(Data(web.getSubKPI(emp, "1", "Y", "K1", "1", token)));
            Assert.False(web.deleteSubKPI(emp, "1", "Y", "1", "2").success);
        }

        /// <summary>
        /// The header JSON is the given prefix fields plus type and end date. Weights in the prefix
        /// win over the 70/30 row, as the 1/0 case below shows.
        /// </summary>
        private JToken Calculate(string type, string header, string kpis, string quals) =>
            Data(web.CalculatePerformance("{" + header + "\"AppraisalType\":\"" + type + "\",\"EndDate\":\"20241231\"}", "[{\"KPIWeight\":70,\"QualWeight\":30}]", kpis, quals, ""));

        [Fact]
        public void CalculatePerformance_ScoresAgainstTargets_WeighsAndGrades()
        {
            string type = TestDb.Unique("T");
            // Grade bands by lower bound: A from 90, B from 70, C from 0.
            TestDb.Sql($"INSERT INTO PHRPMSGRADE (AppraisalType, Grade, StartDate, EndDate, ScoreFrom, GradeDescription) VALUES ('{type}', 'A', {Year}, 90, ''), ('{type}', 'B', {Year}, 70, ''), ('{type}', 'C', {Year}, 0, '')");
            // over target, and lower-is-better missed by 20 %; qualifications 3 of 4 and 2 of 2
            var r = Calculate(type, "", "[{\"Target\":100,\"Achievement\":120,\"Weight\":60},{\"Target\":10,\"Achievement\":12,\"Weight\":40,\"Polarity\":\"-\"}]",
                "[{\"RequiredLevel\":4,\"Proficiency\":3,\"Weight\":1},{\"RequiredLevel\":2,\"Proficiency\":2,\"Weight\":1}]");
            // 120 against 100 scores 120, which weighted by 60% gives 72. Lower-is-better 12
            // against 10 scores 80, which weighted by 40% gives 32.
            Assert.Equal("120,80|72,32", string.Join(",", r["PA0049"].Select(k => (decimal)k["Score"])) + "|" + string.Join(",", r["PA0049"].Select(k => (decimal)k["WeightedScore"])));
            // The KPI score is 72 + 32 = 104. Qualifications 75 and 100, equally weighted, give
            // 87.5. The final score is 104 × 0.7 + 87.5 × 0.3 = 99.05, grade A.
            Assert.Equal("104|87.5|99.05|A", string.Join("|", new[] { "KPIScore", "QualScore", "FinalScore" }.Select(f => (decimal)r["header"][f])) + "|" + r["header"]["Grade"]);

            // under target; lower-is-better beaten and missed by over 100 %; no target; no row weights
            r = Calculate(type, "\"KPIWeight\":1,\"QualWeight\":0,", "[{\"Target\":80,\"Achievement\":60},{\"Target\":10,\"Achievement\":5,\"Polarity\":\"-\"},{\"Target\":10,\"Achievement\":25,\"Polarity\":\"-\"},{\"Target\":0,\"Achievement\":5}]", "[]");
            // 60 against 80 scores 75. The lower-is-better scores fit (2 − achievement / target) ×
            // 100 floored at 0: 5 against 10 gives 150, and 25 against 10 gives 0. A zero target
            // scores 0.
            Assert.Equal(new[] { 75m, 150m, 0m, 0m }, r["PA0049"].Select(k => (decimal)k["Score"]));
            // With no row weights the four scores count equally, so 225 / 4 = 56.25. QualWeight 0
            // makes that the final score, grade C.
            Assert.Equal("56.25|C", (decimal)r["header"]["FinalScore"] + "|" + r["header"]["Grade"]);
            // exactly a band's lower bound
            r = Calculate(type, "\"KPIWeight\":1,\"QualWeight\":1,", "[{\"Target\":100,\"Achievement\":100}]", "[{\"RequiredLevel\":5,\"Proficiency\":2}]");
            // KPI 100 and qualification 2/5 = 40 at 1:1 average 70, exactly B's bound, so the
            // grade is B.
            Assert.Equal("70|B", (decimal)r["header"]["FinalScore"] + "|" + r["header"]["Grade"]);
            // A type with no grade bands leaves the grade empty.
            Assert.Equal("", (string)Calculate(TestDb.Unique("T"), "", "[]", "[]")["header"]["Grade"]);
        }

        [Fact]
        public void DefaultAppraiser_IsTheHolderOfTheUnitsHeadPosition_OrOfTheUnitAbove()
        {
            string s = Org();
            // E holds P in U, whose head position H is held by B.
            var boss = Data(web.GetDefaultAppraiser("E" + s, "20240101", "20241231", "Y"));
            Assert.Equal("B" + s + "|Boss", boss["Appraiser"] + "|" + boss["AppraiserName"]);
            // B heads U, so the appraiser moves up to T, whose head G is held by C.
            Assert.Equal("C" + s, (string)Data(web.GetDefaultAppraiser("B" + s, "20240101", "20241231", "Y"))["Appraiser"]);
            // T has no unit above it, so C gets no appraiser.
            Assert.False(web.GetDefaultAppraiser("C" + s, "20240101", "20241231", "Y").success);

            // Without an appraisal header there is nothing to set.
            Assert.False(web.SetDefaultAppraiser("E" + s, "20240101", "20241231").success);
            Header("E" + s);
            // Ends B's holding of H before 2024, leaving U's head vacant, so the appraiser comes
            // from the unit above.
            TestDb.Sql($"UPDATE PHROM0002 SET EndDate = '20231231' WHERE ObjectID = 'H{s}' AND RelationshipClass = 'E'");
            Assert.True(web.SetDefaultAppraiser("E" + s, "20240101", "20241231").success);
            Assert.Equal("C" + s, One($"SELECT Appraiser FROM PHRPA0048 WHERE EmployeeID = 'E{s}'"));
        }

        [Fact]
        public void GetKPIDefaulORM_AndGetQualificationDefaulORM_ReturnThePositionsThenTheJobsItems()
        {
            string s = Org();
            var kpis = Data(web.GetKPIDefaulORM("E" + s, "1", "Y", "20240101", "20241231"));
            // The position's K1 target of 50 wins over the job's 40, K2 comes from the job, and K3
            // lies outside the range. Sequences count up from 1.
            Assert.Equal(new[] { "K1|50|1", "K2|8|2" }, kpis.Select(r => r["KPIID"] + "|" + (decimal)r["Target"] + "|" + r["KPISequence"]));
            Assert.Equal("Q1|E" + s, string.Join(",", Data(web.GetQualificationDefaulORM("E" + s, "1", "Y", "20240101", "20241231")).Select(r => r["Qualification"] + "|" + r["EmployeeID"])));
        }

        [Fact]
        public void SetDefaultKPI_AddsTheMissingKPIsToTheAppraisals()
        {
            string s = Org();
            // No header exists yet, so there is nothing to add to.
            Assert.False(web.SetDefaultKPI("E" + s, "20240101", "20241231").success);
            Header("E" + s);
            TestDb.Sql($"INSERT INTO PHRPA0049 (EmployeeID, AppraisalType, HeaderSequence, KPISequence, KPIID) VALUES ('E{s}', 'Y', 1, 1, 'K2')");
            // K2 is already there, so only K1 is added, numbered after the highest existing
            // sequence.
            Assert.Equal(1, web.SetDefaultKPI("E" + s, "20240101", "20241231").totalRecords);
            Assert.Equal("K1", One($"SELECT KPIID FROM PHRPA0049 WHERE EmployeeID = 'E{s}' AND KPISequence = 2"));
        }

        [Fact]
        public void SetQualification_ReturnsTheRowsKeyOrTheNextOne()
        {
            string emp = TestDb.Unique("E"), data = $"{{\"EmployeeID\":\"{emp}\",\"AppraisalType\":\"Y\",\"HeaderSequence\":1}}";
            TestDb.Sql($"INSERT INTO PHRPA0051 (EmployeeID, AppraisalType, HeaderSequence, QualSequence, Qualification) VALUES ('{emp}', 'Y', 1, 4, 'Q1')");
            // An existing qualification returns its own sequence, and a new one gets the highest
            // plus one.
            Assert.Equal(4, (int)Data(web.SetQualification("PHRPA0051", "Q1", data))["QualSequence"]);
            Assert.Equal(5, (int)Data(web.SetQualification("PHRPA0051", "Q2", data))["QualSequence"]);
        }

        [Fact]
        public void SaveAssessment_SavesAndDeletesAsActionSays()
        {
            string emp = TestDb.Unique("E"), token = AuthenticationTests.Login(), header = $"{{\"EmployeeID\":\"{emp}\",\"AppraisalType\":\"Y\",\"HeaderSequence\":1}}";
            // Action 1 saves both rows, numbered 1 and 2.
            Assert.True(web.SaveAssessment(header, "[{\"Qualification\":\"Q1\",\"Proficiency\":3},{\"Qualification\":\"Q2\"}]", "1", token).success);
            // Action 3 deletes the row with sequence 1.
            Assert.True(web.SaveAssessment(header, "[{\"QualSequence\":1}]", "3", token).success);
            Assert.Equal("2:Q2", One($"SELECT GROUP_CONCAT(QualSequence, ':', Qualification) FROM PHRPA0051 WHERE EmployeeID = '{emp}'"));
            Assert.False(web.SaveAssessment(header, "[{\"QualSequence\":2}]", "1", token).success);
        }

        [Fact]
        public void CalculateAssessment_ScoresTheRowsWeighted()
        {
            // 2 of 4 is 50, times a weight of 3 out of a total of 4, giving 37.5. 4 of 4 is 100,
            // times 1 of 4, giving 25.
            var r = Data(web.CalculateAssessment("{\"KPIScore\":100,\"KPIWeight\":50,\"QualWeight\":50}", "[{\"RequiredLevel\":4,\"Proficiency\":2,\"Weight\":3},{\"RequiredLevel\":4,\"Proficiency\":4,\"Weight\":1}]"));
            Assert.Equal(new[] { 37.5m, 25m }, r["detail"].Select(d => (decimal)d["WeightedScore"]));
            // The qualification score is 37.5 + 25 = 62.5, and the final score is 100 × 0.5 + 62.5
            // × 0.5 = 81.25.
            Assert.Equal("62.5|81.25", (decimal)r["header"]["QualScore"] + "|" + (decimal)r["header"]["FinalScore"]);
        }

        [Fact]
        public void SaveToMD_WritesTheAppraisalsResultsIntoTheTable()
        {
            string emp = TestDb.Unique("E"), token = AuthenticationTests.Login();
            string row = $"[{{\"EmployeeID\":\"{emp}\",\"AppraisalType\":\"Y\",\"HeaderSequence\":1,\"Period\":\"2024\"}}]";
            Header(emp);
            TestDb.Sql($"UPDATE PHRPA0048 SET FinalScore = 88.5, Grade = 'B' WHERE EmployeeID = '{emp}'");
            // Copies the header's final score and grade into PHRPA0029.
            Assert.True(web.SaveToMD("PHRPA0029", row, token).success);
            TestDb.Sql($"UPDATE PHRPA0048 SET FinalScore = 90 WHERE EmployeeID = '{emp}'");
            // A second save updates the same row, since One requires a single row, which now shows
            // 90 and the header's end date.
            Assert.True(web.SaveToMD("PHRPA0029", row, token).success);
            Assert.Equal("90.00|B|20241231", One($"SELECT CONCAT(FinalScore, '|', Grade, '|', EndDate) FROM PHRPA0029 WHERE EmployeeID = '{emp}'"));
            // An unknown target table fails.
            Assert.False(web.SaveToMD("NOSUCHTABLE", row, token).success);
        }
    }
}

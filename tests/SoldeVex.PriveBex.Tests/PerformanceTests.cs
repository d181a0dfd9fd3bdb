using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class PerformanceTests
    {
        private const string Period = "'20240101', '20241231'";

        private static void Rel(string cls, string id, string relCls, string rel, string dir = "A")
        {
            TestDb.Sql("INSERT INTO PHROM0002 (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate, EndDate) VALUES ('"
                + id + "', '" + cls + "', '001', '" + dir + "', '" + relCls + "', '" + rel + "', '20000101', '99991231')");
        }

        /// <summary>
        /// Employee E holds position P (job J) in unit U, whose head position H is held by B; U
        /// reports to unit T with head position G held by C. Returns the suffix s of E+s, P+s, ...
        /// </summary>
        private static string Org()
        {
            string s = TestDb.Unique("");
            Rel("P", "P" + s, "E", "E" + s); Rel("P", "P" + s, "J", "J" + s); Rel("P", "P" + s, "O", "U" + s, "B");
            Rel("P", "H" + s, "O", "U" + s, "B"); Rel("P", "H" + s, "E", "B" + s); Rel("O", "U" + s, "O", "T" + s, "B");
            Rel("P", "G" + s, "O", "T" + s, "B"); Rel("P", "G" + s, "E", "C" + s);
            TestDb.Sql("INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, PositionHead) VALUES ('H" + s + "', 'P', '20000101', '99991231', '1'), ('G" + s + "', 'P', '20000101', '99991231', '1')");
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('B" + s + "', '20000101', '99991231', 'Boss')");
            return s;
        }

        private static void Header(string emp, string type, int seq = 1)
        {
            TestDb.Sql("INSERT INTO PHRPA0048 (EmployeeID, AppraisalType, HeaderSequence, StartDate, EndDate) VALUES ('" + emp + "', '" + type + "', " + seq + ", " + Period + ")");
        }

        private static JToken Data(Core.Application.Message.SolreraResult r)
        {
            Assert.True(r.success, r.message.text);
            return JToken.Parse((string)r.data);
        }

        [Fact]
        public void HelloWorld_AndGetAllField()
        {
            var web = new Performance();
            Assert.Equal("Hello World", web.HelloWorld());
            var fields = Data(web.getAllField("PHRPA0048, PHRPA0049A"));
            Assert.Contains(fields["PHRPA0049A"], f => (string)f["FieldName"] == "SubKPISequence" && (bool)f["IsKey"]);
            Assert.Contains(fields["PHRPA0048"], f => (string)f["FieldName"] == "FinalScore" && !(bool)f["IsKey"]);
            Assert.False(web.getAllField("NOSUCHTABLE").success);
        }

        [Fact]
        public void SavePerformance_NumbersANewAppraisal_AndReplacesItsRows()
        {
            string emp = TestDb.Unique("E"), token = AuthenticationTests.Login();
            var web = new Performance();
            string header = "{\"EmployeeID\":\"" + emp + "\",\"AppraisalType\":\"Y\",\"StartDate\":\"20240101\",\"EndDate\":\"20241231\"}";
            var saved = Data(web.savePerformance(header, "[{\"KPIWeight\":70,\"QualWeight\":30}]", "[{\"KPIID\":\"K1\",\"Target\":10},{\"KPIID\":\"K2\",\"Target\":5}]",
                "[{\"KPISequence\":1,\"SubKPIID\":\"S1\"},{\"KPISequence\":1,\"SubKPIID\":\"S2\"}]", "[{\"Qualification\":\"Q1\"}]", token));
            Assert.Equal(1, (int)saved["PHRPA0048"][0]["HeaderSequence"]);
            Assert.Equal("70.00", TestDb.Sql("SELECT KPIWeight FROM PHRPA0048 WHERE EmployeeID = '" + emp + "'").Single()["KPIWeight"].ToString());
            Assert.Equal("1,2", TestDb.Sql("SELECT GROUP_CONCAT(KPISequence ORDER BY KPISequence) AS s FROM PHRPA0049 WHERE EmployeeID = '" + emp + "' AND StartDate = '20240101'").Single()["s"]);
            Assert.Equal("2", TestDb.Sql("SELECT MAX(SubKPISequence) AS m FROM PHRPA0049A WHERE EmployeeID = '" + emp + "'").Single()["m"].ToString());

            Data(web.savePerformance(header.Replace("}", ",\"HeaderSequence\":1}"), "[]", "[{\"KPISequence\":2,\"KPIID\":\"K2\"}]", "[]", "[]", token));
            Assert.Equal("K2", TestDb.Sql("SELECT KPIID FROM PHRPA0049 WHERE EmployeeID = '" + emp + "'").Single()["KPIID"]);
            Assert.Empty(TestDb.Sql("SELECT * FROM PHRPA0049A WHERE EmployeeID = '" + emp + "'"));
            Assert.Equal(2, (int)Data(web.savePerformance(header, "[]", "[]", "[]", "[]", token))["PHRPA0048"][0]["HeaderSequence"]);
            Assert.False(web.savePerformance(header, "[]", "[]", "[]", "[]", "bad token").success);
        }

        [Fact]
        public void GetListTableRef_ListsTheEmployeesAppraisalsOfTheType()
        {
            string emp = TestDb.Unique("E");
            Header(emp, "Y", 1); Header(emp, "Y", 2); Header(emp, "M", 1);
            var list = Data(new Performance().getListTableRef("Y", emp));
            Assert.Equal(new[] { 2, 1 }, list.Select(r => (int)r["HeaderSequence"]));
        }

        [Fact]
        public void DeletePerformanceData_DeletesTheAppraisalAndItsRows()
        {
            string emp = TestDb.Unique("E");
            Header(emp, "Y");
            TestDb.Sql("INSERT INTO PHRPA0049 (EmployeeID, AppraisalType, HeaderSequence, KPISequence) VALUES ('" + emp + "', 'Y', 1, 1)");
            TestDb.Sql("INSERT INTO PHRPA0051 (EmployeeID, AppraisalType, HeaderSequence, QualSequence) VALUES ('" + emp + "', 'Y', 1, 1)");
            var web = new Performance();
            Assert.False(web.deletePerformanceData(emp, "1", "Y", "20240101", "20240630").success);
            Assert.True(web.deletePerformanceData(emp, "1", "Y", "20240101", "20241231").success);
            Assert.Empty(TestDb.Sql("SELECT EmployeeID FROM PHRPA0048 WHERE EmployeeID = '" + emp + "' UNION SELECT EmployeeID FROM PHRPA0049 WHERE EmployeeID = '" + emp + "' UNION SELECT EmployeeID FROM PHRPA0051 WHERE EmployeeID = '" + emp + "'"));
        }

        private static string KpiRows(string emp)
        {
            TestDb.Sql("INSERT INTO PHRPA0049 (EmployeeID, AppraisalType, HeaderSequence, KPISequence, KPIID) VALUES ('" + emp + "', 'Y', 1, 2, 'K2'), ('" + emp + "', 'Y', 1, 1, 'K1')");
            TestDb.Sql("INSERT INTO PHRPA0049A (EmployeeID, AppraisalType, HeaderSequence, KPISequence, SubKPISequence, KPIID) VALUES ('" + emp + "', 'Y', 1, 1, 1, 'K1'), ('" + emp + "', 'Y', 1, 1, 2, 'K1'), ('" + emp + "', 'Y', 1, 2, 1, 'K2')");
            return emp;
        }

        [Fact]
        public void GetKPI_ReturnsTheAppraisalsKPIRows()
        {
            string emp = KpiRows(TestDb.Unique("E"));
            Assert.Equal(new[] { "K1", "K2" }, Data(new Performance().getKPI(emp, "1", "Y", "")).Select(r => (string)r["KPIID"]));
        }

        [Fact]
        public void GetSubKPI_ReturnsTheSubKPIRowsOfOneKPI()
        {
            string emp = KpiRows(TestDb.Unique("E"));
            Assert.Equal(2, Data(new Performance().getSubKPI(emp, "1", "Y", "K1", "1", "")).Count());
            Assert.Empty(Data(new Performance().getSubKPI(emp, "1", "Y", "K2", "1", "")));
        }

        [Fact]
        public void DeleteSubKPI_DeletesOneSubKPIRow()
        {
            string emp = KpiRows(TestDb.Unique("E"));
            var web = new Performance();
            Assert.True(web.deleteSubKPI(emp, "1", "Y", "1", "2").success);
            Assert.Equal(2, TestDb.Sql("SELECT * FROM PHRPA0049A WHERE EmployeeID = '" + emp + "'").Count);
            Assert.False(web.deleteSubKPI(emp, "1", "Y", "1", "2").success);
        }

        private static JToken Calculate(string type, string header, string kpis, string quals)
        {
            return Data(new Performance().CalculatePerformance("{" + header + "\"AppraisalType\":\"" + type + "\",\"EndDate\":\"20241231\"}", "[{\"KPIWeight\":70,\"QualWeight\":30}]", kpis, quals, ""));
        }

        [Fact]
        public void CalculatePerformance_ScoresKPIsAndQualifications_AndGradesTheFinalScore()
        {
            string type = TestDb.Unique("T");
            TestDb.Sql("INSERT INTO PHRPMSGRADE (AppraisalType, Grade, StartDate, EndDate, ScoreFrom) VALUES ('" + type + "', 'A', " + Period + ", 90), ('" + type + "', 'B', " + Period + ", 70), ('" + type + "', 'C', " + Period + ", 0)");
            var r = Calculate(type, "", "[{\"Target\":100,\"Achievement\":120,\"Weight\":60},{\"Target\":10,\"Achievement\":12,\"Weight\":40,\"Polarity\":\"-\"}]",
                "[{\"RequiredLevel\":4,\"Proficiency\":3,\"Weight\":1},{\"RequiredLevel\":2,\"Proficiency\":2,\"Weight\":1}]");
            Assert.Equal(new[] { 120m, 80m }, r["PA0049"].Select(k => (decimal)k["Score"]));
            Assert.Equal(new[] { 72m, 32m }, r["PA0049"].Select(k => (decimal)k["WeightedScore"]));
            Assert.Equal(104m, (decimal)r["header"]["KPIScore"]);
            Assert.Equal(87.5m, (decimal)r["header"]["QualScore"]);
            Assert.Equal(99.05m, (decimal)r["header"]["FinalScore"]);
            Assert.Equal("A", (string)r["header"]["Grade"]);
        }

        [Fact]
        public void ScoringRules_UnderTarget_LowerIsBetter_MissingWeightsAndTargets_GradeBands()
        {
            string type = TestDb.Unique("T");
            TestDb.Sql("INSERT INTO PHRPMSGRADE (AppraisalType, Grade, StartDate, EndDate, ScoreFrom) VALUES ('" + type + "', 'B', " + Period + ", 70), ('" + type + "', 'C', " + Period + ", 0)");
            // under target; lower-is-better beaten (half the limit) and missed by more than double; no target
            var r = Calculate(type, "\"KPIWeight\":1,\"QualWeight\":0,", "[{\"Target\":80,\"Achievement\":60},{\"Target\":10,\"Achievement\":5,\"Polarity\":\"-\"},{\"Target\":10,\"Achievement\":25,\"Polarity\":\"-\"},{\"Target\":0,\"Achievement\":5}]", "[]");
            Assert.Equal(new[] { 75m, 150m, 0m, 0m }, r["PA0049"].Select(k => (decimal)k["Score"]));
            Assert.Equal(56.25m, (decimal)r["header"]["KPIScore"]);
            Assert.Equal(56.25m, (decimal)r["header"]["FinalScore"]);
            Assert.Equal("C", (string)r["header"]["Grade"]);
            // exactly on a band's lower bound; the header's weights win over PA0048's
            r = Calculate(type, "\"KPIWeight\":1,\"QualWeight\":1,", "[{\"Target\":100,\"Achievement\":100}]", "[{\"RequiredLevel\":5,\"Proficiency\":2}]");
            Assert.Equal(70m, (decimal)r["header"]["FinalScore"]);
            Assert.Equal("B", (string)r["header"]["Grade"]);
            Assert.Equal("", (string)Calculate(TestDb.Unique("T"), "", "[]", "[]")["header"]["Grade"]);
        }

        [Fact]
        public void DefaultAppraiser_IsTheHolderOfTheUnitsHeadPosition_OrOfTheUnitAbove()
        {
            string s = Org();
            var web = new Performance();
            var boss = Data(web.GetDefaultAppraiser("E" + s, "20240101", "20241231", "Y"));
            Assert.Equal("B" + s, (string)boss["Appraiser"]);
            Assert.Equal("Boss", (string)boss["AppraiserName"]);
            Assert.Equal("C" + s, (string)Data(web.GetDefaultAppraiser("B" + s, "20240101", "20241231", "Y"))["Appraiser"]);
            Assert.False(web.GetDefaultAppraiser("C" + s, "20240101", "20241231", "Y").success);

            Assert.False(web.SetDefaultAppraiser("E" + s, "20240101", "20241231").success);
            Header("E" + s, "Y");
            TestDb.Sql("UPDATE PHROM0002 SET EndDate = '20231231' WHERE ObjectID = 'H" + s + "' AND RelationshipClass = 'E'");
            Assert.True(web.SetDefaultAppraiser("E" + s, "20240101", "20241231").success);
            Assert.Equal("C" + s, TestDb.Sql("SELECT Appraiser FROM PHRPA0048 WHERE EmployeeID = 'E" + s + "'").Single()["Appraiser"]);
        }

        private static string Attachments()
        {
            string s = Org();
            TestDb.Sql("INSERT INTO PHROMKPI (ObjectClass, ObjectID, KPIID, StartDate, EndDate, Target, Weight) VALUES ('P', 'P" + s + "', 'K1', " + Period + ", 50, 60), ('J', 'J" + s + "', 'K1', " + Period + ", 40, 10), ('J', 'J" + s + "', 'K2', " + Period + ", 8, 40), ('J', 'J" + s + "', 'K3', '20200101', '20201231', 1, 1)");
            TestDb.Sql("INSERT INTO PHROMQUAL (ObjectClass, ObjectID, Qualification, StartDate, EndDate, RequiredLevel, Weight) VALUES ('J', 'J" + s + "', 'Q1', " + Period + ", 3, 1)");
            return s;
        }

        [Fact]
        public void GetKPIDefaulORM_ReturnsThePositionsThenTheJobsKPIs()
        {
            string s = Attachments();
            var rows = Data(new Performance().GetKPIDefaulORM("E" + s, "1", "Y", "20240101", "20241231"));
            Assert.Equal(new[] { "K1|50|1", "K2|8|2" }, rows.Select(r => (string)r["KPIID"] + "|" + (decimal)r["Target"] + "|" + (int)r["KPISequence"]));
        }

        [Fact]
        public void GetQualificationDefaulORM_ReturnsTheJobsQualifications()
        {
            string s = Attachments();
            var row = Data(new Performance().GetQualificationDefaulORM("E" + s, "1", "Y", "20240101", "20241231")).Single();
            Assert.Equal("Q1", (string)row["Qualification"]);
            Assert.Equal("E" + s, (string)row["EmployeeID"]);
        }

        [Fact]
        public void SetDefaultKPI_AddsTheMissingKPIsToTheAppraisals()
        {
            string s = Attachments();
            var web = new Performance();
            Assert.False(web.SetDefaultKPI("E" + s, "20240101", "20241231").success);
            Header("E" + s, "Y");
            TestDb.Sql("INSERT INTO PHRPA0049 (EmployeeID, AppraisalType, HeaderSequence, KPISequence, KPIID) VALUES ('E" + s + "', 'Y', 1, 1, 'K2')");
            Assert.Equal(1, web.SetDefaultKPI("E" + s, "20240101", "20241231").totalRecords);
            Assert.Equal("K1", TestDb.Sql("SELECT KPIID FROM PHRPA0049 WHERE EmployeeID = 'E" + s + "' AND KPISequence = 2").Single()["KPIID"]);
        }

        [Fact]
        public void SetQualification_ReturnsTheRowsKeyOrTheNextOne()
        {
            string emp = TestDb.Unique("E");
            TestDb.Sql("INSERT INTO PHRPA0051 (EmployeeID, AppraisalType, HeaderSequence, QualSequence, Qualification) VALUES ('" + emp + "', 'Y', 1, 4, 'Q1')");
            var web = new Performance();
            string data = "{\"EmployeeID\":\"" + emp + "\",\"AppraisalType\":\"Y\",\"HeaderSequence\":1}";
            Assert.Equal(4, (int)Data(web.SetQualification("PHRPA0051", "Q1", data))["QualSequence"]);
            Assert.Equal(5, (int)Data(web.SetQualification("PHRPA0051", "Q2", data))["QualSequence"]);
        }

        [Fact]
        public void SaveAssessment_SavesAndDeletesAsActionSays()
        {
            string emp = TestDb.Unique("E"), token = AuthenticationTests.Login();
            var web = new Performance();
            string header = "{\"EmployeeID\":\"" + emp + "\",\"AppraisalType\":\"Y\",\"HeaderSequence\":1}";
            Assert.True(web.SaveAssessment(header, "[{\"Qualification\":\"Q1\",\"Proficiency\":3},{\"Qualification\":\"Q2\"}]", "1", token).success);
            Assert.Equal("3.00", TestDb.Sql("SELECT Proficiency FROM PHRPA0051 WHERE EmployeeID = '" + emp + "' AND QualSequence = 1").Single()["Proficiency"].ToString());
            Assert.True(web.SaveAssessment(header, "[{\"QualSequence\":1}]", "3", token).success);
            Assert.Equal("Q2", TestDb.Sql("SELECT Qualification FROM PHRPA0051 WHERE EmployeeID = '" + emp + "'").Single()["Qualification"]);
            Assert.False(web.SaveAssessment(header, "[{\"QualSequence\":2}]", "1", token).success);
        }

        [Fact]
        public void CalculateAssessment_ScoresTheRowsWeighted()
        {
            var r = Data(new Performance().CalculateAssessment("{\"KPIScore\":100,\"KPIWeight\":50,\"QualWeight\":50}", "[{\"RequiredLevel\":4,\"Proficiency\":2,\"Weight\":3},{\"RequiredLevel\":4,\"Proficiency\":4,\"Weight\":1}]"));
            Assert.Equal(new[] { 37.5m, 25m }, r["detail"].Select(d => (decimal)d["WeightedScore"]));
            Assert.Equal(62.5m, (decimal)r["header"]["QualScore"]);
            Assert.Equal(81.25m, (decimal)r["header"]["FinalScore"]);
        }

        [Fact]
        public void SaveToMD_WritesTheAppraisalsResultsIntoTheTable()
        {
            string emp = TestDb.Unique("E"), token = AuthenticationTests.Login();
            Header(emp, "Y");
            TestDb.Sql("UPDATE PHRPA0048 SET FinalScore = 88.5, Grade = 'B' WHERE EmployeeID = '" + emp + "'");
            var web = new Performance();
            string row = "[{\"EmployeeID\":\"" + emp + "\",\"AppraisalType\":\"Y\",\"HeaderSequence\":1,\"Period\":\"2024\"}]";
            Assert.True(web.SaveToMD("PHRPA0029", row, token).success);
            TestDb.Sql("UPDATE PHRPA0048 SET FinalScore = 90 WHERE EmployeeID = '" + emp + "'");
            Assert.True(web.SaveToMD("PHRPA0029", row, token).success);
            var md = TestDb.Sql("SELECT * FROM PHRPA0029 WHERE EmployeeID = '" + emp + "'").Single();
            Assert.Equal("90.00|B|20241231", md["FinalScore"] + "|" + md["Grade"] + "|" + md["EndDate"]);
            Assert.False(web.SaveToMD("NOSUCHTABLE", row, token).success);
        }
    }
}

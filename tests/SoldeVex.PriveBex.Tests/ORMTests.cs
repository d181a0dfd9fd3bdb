/*
 * Tests the organisation API on a small unit tree built by Tree. It covers the chart as JSON and
 * Excel, cost center lookup up the tree, authorisation ranges, searching with paging, uploads and
 * exports of object rows, and checks before removing relations. The web ORM class and the business
 * ORM class are both called, and the tests expect them to agree.
 */
using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ORMTests
    {
        /// <summary>Units T > C > G, position P heading T held by E, position Q in G; T has a cost center.</summary>
        private static string Tree()
        {
            // d closes the ID and class values and appends the validity 20240101–99991231 shared
            // by every seeded row.
            string u = TestDb.Unique("O"), d = "','20240101','99991231'";
            // Only P is flagged as PositionHead 1.
            TestDb.Sql("INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, ObjectDescription, PositionHead) VALUES ('" + u + "T','O" + d + ",'Top " + u + "','0'), ('"
                + u + "C','O" + d + ",'C','0'), ('" + u + "G','O" + d + ",'G','0'), ('" + u + "P','P" + d + ",'Head','1'), ('" + u + "Q','P" + d + ",'Q','0')");
            // C and G point up (B) to their parent units, T points (A) to its head position P, P
            // points to employee E, and Q points up to G.
            TestDb.Sql("INSERT INTO PHROM0002 (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate, EndDate) VALUES ('"
                + u + "C','O','001','B','O','" + u + "T" + d + "), ('" + u + "G','O','001','B','O','" + u + "C" + d + "), ('" + u + "T','O','001','A','P','" + u + "P" + d + "), ('"
                + u + "P','P','001','A','E','" + u + "E" + d + "), ('" + u + "Q','P','001','B','O','" + u + "G" + d + ")");
            // T carries cost center CCT for the whole period.
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('" + u + "E" + d + ",'Ann'); INSERT INTO PHROM0004 (ObjectID, StartDate, EndDate, CostCenter) VALUES ('" + u + "T" + d + ",'CCT')");
            return u;
        }

        [Fact]
        public void Chart_ListsUnitsDownToTheLayers_WithHolders_AsJsonAndExcel()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            // From root T the chart lists T, C and G, each with its parent ID, and T has none. T's
            // row carries its head position, its holder and the holder's name, plus the template
            // passed in.
            var all = JArray.Parse((string)new ORM().GenerateItemChart("20240101", "20241231", u + "T", "box", token, "", "1").data);
            Assert.Equal(new[] { u + "T|", u + "C|" + u + "T", u + "G|" + u + "C" }, all.Select(i => i["ObjectID"] + "|" + i["ParentID"]));
            Assert.Equal(new[] { u + "P", u + "E", "Ann", "box" }, new[] { "PositionID", "EmployeeID", "EmployeeName", "Template" }.Select(k => (string)all[0][k]));
            // With sixth argument "1" and seventh "0" the test expects only two units.
            Assert.Equal(2, JArray.Parse((string)new ORM().GenerateItemChart("20240101", "20241231", u + "T", "", token, "1", "0").data).Count);
            // No seeded row is valid in 2020, so the chart fails.
            Assert.False(new ORM().GenerateItemChart("20200101", "20201231", u + "T", "", token, "", "").success);
            // In the Excel variant the header row comes before T, C and G, which puts G on row 4.
            using (var book = new XLWorkbook((string)new ORM().downloadChart("20240101", "20241231", u + "T", "", token, "", "1").data))
                Assert.Equal(u + "G", book.Worksheet(1).Cell(4, 1).GetString());
        }

        [Fact]
        public void GetCostCenter_TakesTheObjectsOwn_ElseTheNearestUnitAbove()
        {
            string u = Tree();
            var orm = new Business.ORM.ORM();
            // C gets its own CCC for 2024 only, and P gets CCP from PHROM0006.
            TestDb.Sql("INSERT INTO PHROM0004 (ObjectID, StartDate, EndDate, CostCenter) VALUES ('" + u + "C','20240101','20241231','CCC'); INSERT INTO PHROM0006 (ObjectID, StartDate, EndDate, CostCenter) VALUES ('" + u + "P','20240101','99991231','CCP')");
            // Q and G hold none, so in June 2024 the nearest unit above with one, C, gives CCC.
            // For G in June 2025, C's entry has ended, so the lookup falls to T's CCT. P takes its
            // own CCP.
            var found = new[] { orm.GetCostCenter(u + "Q", "P", "20240601"), orm.GetCostCenter(u + "G", "O", "20250601"), orm.GetCostCenter(u + "P", "P", "20240601") }
                .Select(r => (string)JObject.Parse((string)r.data)["CostCenter"]).ToArray();
            Assert.Equal(new[] { "CCC", "CCT", "CCP" }, found);
            // In 2023 nothing is valid yet, so no cost center is found.
            Assert.False(orm.GetCostCenter(u + "Q", "P", "20230601").success);
            Assert.Equal("CCC", (string)JObject.Parse((string)new ORM().GetCostCenter(u + "Q", "P", "20240601").data)["CostCenter"]);
        }

        [Fact]
        public void GetORMAuth_AndSearchByObject_FilterAndPage()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            // Grants the session user, on auth object M+u and class O, the range C to G. The
            // result lists exactly C and G, and asking for class P gives null data.
            TestDb.Sql("INSERT INTO SUSERAUTH VALUES ('" + user + "', 'M" + u + "', 'O', '" + u + "C', '" + u + "G')");
            Assert.Equal(new[] { u + "C", u + "G" }, JArray.Parse((string)new ORM().GetORMAuth("O", "M" + u, token).data).Select(o => (string)o["ObjectID"]));
            Assert.Null(new ORM().GetORMAuth("P", "M" + u, token).data);

            System.Func<string, string, string, string, string, SoldeVex.PriveBex.Core.Application.Message.SolreraResult> search = (cls, target, text, start, limit) =>
                new ORM().SearchByObject("20240101", "20241231", "", cls, target, text, "", "", "", "", start, limit, token);
            // Among the tree's class O objects only T's description contains part of u, so the
            // search finds T alone.
            Assert.Equal(u + "T", (string)JArray.Parse((string)search("O", "", u.Substring(2), "0", "10").data).Single()["ObjectID"]);
            // Start 1 and limit 1 return one row, while totalRecords still counts every match,
            // including at least the five tree objects.
            var page = search("", "", "", "1", "1");
            Assert.True(JArray.Parse((string)page.data).Count == 1 && page.totalRecords >= 5);
            // Class P with target E returns positions held by employees: P is held, Q is not.
            var held = JArray.Parse((string)search("P", "E", "", "", "").data).Select(o => (string)o["ObjectID"]).ToList();
            Assert.True(held.Contains(u + "P") && !held.Contains(u + "Q"));
        }

        [Fact]
        public void UploadAndExportORMTables()
        {
            string u = TestDb.Unique("O"), token = AuthenticationTests.Login();
            object[] header = { "ObjectID", "ObjectClass", "StartDate", "EndDate", "ObjectDescription" };
            var orm = new ORM();
            // The first upload inserts a class O row with description A. UploadORMMDType then
            // updates it to B and inserts a class P row with the same ID, so rows are told apart
            // by class as well: one insert, one update.
            ElementTests.Result(orm.UploadORMMasterData("PHROM0001", "", ElementTests.Xlsx(("S", new[] { header, new object[] { u, "O", "20240101", "99991231", "A" } })), token, false, false, "JSON"));
            var up = ElementTests.Result(orm.UploadORMMDType("PHROM0001", "", ElementTests.Xlsx(("S", new[] { header, new object[] { u, "O", "20240101", "99991231", "B" }, new object[] { u, "P", "20240101", "99991231", "P" } })), token, false, false, "JSON"));
            Assert.Equal(new[] { 1, 1 }, new[] { up.InsertedRows, up.UpdatedRows });

            // Both rows are valid on 20240601 and come back as O, then P.
            var rows = JArray.Parse((string)orm.ExportORMMDType("PHROM0001", "20240601", "20240601", u, u, "", "", "", "", "", "", true, "JSON", token).data);
            Assert.Equal(new[] { "B", "P" }, rows.Select(r => (string)r["ObjectDescription"]));
            // With class filter P only the P row is exported: row 2 column 2 holds P and row 3 is
            // empty.
            using (var book = new XLWorkbook((string)orm.ExportORMMDTypeNew("P", "PHROM0001", "", "", u, u, "", "", "", "", "", "", true, "", token).data))
                Assert.Equal(new[] { "P", "" }, new[] { 2, 3 }.Select(r => book.Worksheet(1).Cell(r, 2).GetString()));
        }

        [Fact]
        public void ValidasiRelation_RefusesWhileObjectsBelowAreRelated_TreeOnlyForOtherClasses()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            var orm = new ORM();
            // Q has nothing related below it, so validation passes.
            Assert.True(orm.ValidasiRelation(u + "Q", "P", token).success);
            // C has G related beneath it, reported as class and ID. The tree variant also reports
            // position Q under G, and once Q's relation is deleted the tree check passes.
            Assert.Contains("O " + u + "G", orm.ValidasiRelation(u + "C", "O", token).message.text);
            Assert.Contains("P " + u + "Q", orm.ValidasiRelationTree(u + "C", "O", token).message.text);
            TestDb.Sql("DELETE FROM PHROM0002 WHERE ObjectID = '" + u + "Q'");
            Assert.True(orm.ValidasiRelationTree(u + "C", "O", token).success);
        }
    }
}

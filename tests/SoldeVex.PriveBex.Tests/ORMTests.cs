using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ORMTests
    {
        /// <summary>
        /// Units T > C > G (relations B up, from 2024), position P heading T held by employee E,
        /// position Q in G; T has cost center CC.
        /// </summary>
        private static string Tree()
        {
            string u = TestDb.Unique("O");
            TestDb.Sql("INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, ObjectDescription, Abbreviation, PositionHead) VALUES "
                + "('" + u + "T','O','20240101','99991231','Top " + u + "','TOP',NULL), ('" + u + "C','O','20240101','99991231','Child','CH',NULL), "
                + "('" + u + "G','O','20240101','99991231','Grandchild','GC',NULL), ('" + u + "P','P','20240101','99991231','Head','HD','1'), ('" + u + "Q','P','20240101','99991231','Clerk','CL','0')");
            TestDb.Sql("INSERT INTO PHROM0002 (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate, EndDate) VALUES "
                + "('" + u + "C','O','001','B','O','" + u + "T','20240101','99991231'), ('" + u + "G','O','001','B','O','" + u + "C','20240101','99991231'), "
                + "('" + u + "T','O','001','A','P','" + u + "P','20240101','99991231'), ('" + u + "P','P','001','A','E','" + u + "E','20240101','99991231'), "
                + "('" + u + "Q','P','001','B','O','" + u + "G','20240101','99991231')");
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('" + u + "E','20240101','99991231','Ann Head')");
            TestDb.Sql("INSERT INTO PHROM0004 (ObjectID, StartDate, EndDate, CostCenter) VALUES ('" + u + "T','20240101','99991231','CC" + u + "')");
            return u;
        }

        [Fact]
        public void GenerateItemChart_ListsUnitsDownToTheLayers_WithHolders_AndDownloadWritesThem()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            var orm = new ORM();
            var all = JArray.Parse((string)orm.GenerateItemChart("20240101", "20241231", u + "T", "box", token, "", "1").data);
            Assert.Equal(new[] { u + "T|", u + "C|" + u + "T", u + "G|" + u + "C" }, all.Select(i => i["ObjectID"] + "|" + i["ParentID"]));
            Assert.Equal(new[] { u + "P", u + "E", "Ann Head", "box" }, new[] { "PositionID", "EmployeeID", "EmployeeName", "Template" }.Select(k => (string)all[0][k]));
            var one = JArray.Parse((string)orm.GenerateItemChart("20240101", "20241231", u + "T", "box", token, "1", "0").data);
            Assert.Equal(2, one.Count);
            Assert.Null(one[0]["EmployeeID"]);
            Assert.False(orm.GenerateItemChart("20200101", "20201231", u + "T", "", token, "", "").success);

            var file = orm.downloadChart("20240101", "20241231", u + "T", "box", token, "", "1");
            using (var book = new XLWorkbook((string)file.data))
                Assert.Equal(u + "G", book.Worksheet(1).Cell(4, 1).GetString());
        }

        [Fact]
        public void GetCostCenter_TakesTheObjectsOwn_ElseTheNearestUnitAbove()
        {
            string u = Tree();
            var orm = new Business.ORM.ORM();
            Assert.Equal(u + "T", (string)JObject.Parse((string)orm.GetCostCenter(u + "Q", "P", "20240601").data)["AssignedTo"]);
            TestDb.Sql("INSERT INTO PHROM0004 (ObjectID, StartDate, EndDate, CostCenter) VALUES ('" + u + "C','20240101','20241231','CCC')");
            TestDb.Sql("INSERT INTO PHROM0006 (ObjectID, StartDate, EndDate, CostCenter) VALUES ('" + u + "P','20240101','99991231','CCP')");
            Assert.Equal("CCC", (string)JObject.Parse((string)orm.GetCostCenter(u + "G", "O", "20240601").data)["CostCenter"]);
            Assert.Equal("CC" + u, (string)JObject.Parse((string)orm.GetCostCenter(u + "G", "O", "20250601").data)["CostCenter"]);
            Assert.Equal("CCP", (string)JObject.Parse((string)orm.GetCostCenter(u + "P", "P", "20240601").data)["CostCenter"]);
            Assert.False(orm.GetCostCenter(u + "Q", "P", "20230601").success);
            Assert.True(new ORM().GetCostCenter(u + "Q", "P", "20240601").success);
        }

        [Fact]
        public void GetORMAuth_GivesTheObjectsInTheUsersRangesForTheMenu()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            TestDb.Sql("INSERT INTO SUSERAUTH VALUES ('" + user + "', 'M" + u + "', 'O', '" + u + "C', '" + u + "G')");
            var objects = JArray.Parse((string)new ORM().GetORMAuth("O", "M" + u, token).data);
            Assert.Equal(new[] { u + "C", u + "G" }, objects.Select(o => (string)o["ObjectID"]));
            Assert.Null(new ORM().GetORMAuth("P", "M" + u, token).data);
        }

        [Fact]
        public void SearchByObject_FiltersByTextAndTargetClass_AndPages()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            var orm = new ORM();
            var page = orm.SearchByObject("20240101", "20241231", "", "O", "", u.Substring(2), "", "", "", "1", "0", "10", token);
            Assert.Equal(u + "T", (string)JArray.Parse((string)page.data).Single()["ObjectID"]);
            var second = orm.SearchByObject("20240101", "20241231", "", "", "", "", "", "", "", "2", "1", "1", token);
            Assert.Single(JArray.Parse((string)second.data));
            Assert.True(second.totalRecords >= 5);
            var held = orm.SearchByObject("20240101", "20241231", "", "P", "E", "", "", "", "", "", "", "", token);
            Assert.Contains(u + "P", JArray.Parse((string)held.data).Select(o => (string)o["ObjectID"]));
            Assert.DoesNotContain(u + "Q", JArray.Parse((string)held.data).Select(o => (string)o["ObjectID"]));
            Assert.Equal(0, orm.SearchByObject("20200101", "20201231", u + "T", "", "", "", "", "", "", "", "", "", token).totalRecords);
        }

        [Fact]
        public void UploadAndExportORMTables()
        {
            string u = TestDb.Unique("O"), token = AuthenticationTests.Login();
            object[] header = { "ObjectID", "ObjectClass", "StartDate", "EndDate", "ObjectDescription" };
            var orm = new ORM();
            ElementTests.Result(orm.UploadORMMasterData("PHROM0001", "OM", ElementTests.Xlsx(("S", new[] { header, new object[] { u, "O", "20240101", "99991231", "A" } })), token, false, false, "JSON"));
            var up = ElementTests.Result(orm.UploadORMMDType("PHROM0001", "OM", ElementTests.Xlsx(("S", new[] { header, new object[] { u, "O", "20240101", "99991231", "B" }, new object[] { u, "P", "20240101", "99991231", "P" } })), token, false, false, "JSON"));
            Assert.Equal(new[] { 1, 1 }, new[] { up.InsertedRows, up.UpdatedRows });

            var rows = JArray.Parse((string)orm.ExportORMMDType("PHROM0001", "20240601", "20240601", u, u, "", "", "", "", "", "", true, "JSON", token).data);
            Assert.Equal(new[] { "B", "P" }, rows.Select(r => (string)r["ObjectDescription"]));
            var file = orm.ExportORMMDTypeNew("P", "PHROM0001", "", "", u, u, "", "", "", "", "", "", true, "", token);
            using (var book = new XLWorkbook((string)file.data))
                Assert.Equal(new[] { "P", "" }, new[] { 2, 3 }.Select(r => book.Worksheet(1).Cell(r, 2).GetString()));
            Assert.False(orm.ExportORMMDTypeNew("", "NOSUCHTABLE", "", "", "", "", "", "", "", "", "", "", true, "", token).success);
        }

        [Fact]
        public void ValidasiRelation_RefusesWhileObjectsBelowAreRelated_TreeOnlyForOtherClasses()
        {
            string u = Tree(), token = AuthenticationTests.Login();
            var orm = new ORM();
            Assert.True(orm.ValidasiRelation(u + "Q", "P", token).success);
            var refused = orm.ValidasiRelation(u + "C", "O", token);
            Assert.False(refused.success);
            Assert.Contains("O " + u + "G", refused.message.text);
            Assert.False(orm.ValidasiRelation(u + "G", "O", token).success);
            var tree = orm.ValidasiRelationTree(u + "C", "O", token);
            Assert.Contains("P " + u + "Q", tree.message.text);
            TestDb.Sql("DELETE FROM PHROM0002 WHERE ObjectID = '" + u + "Q'");
            Assert.True(orm.ValidasiRelationTree(u + "C", "O", token).success);
        }
    }
}

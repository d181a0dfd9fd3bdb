/*
 * Checks the Dashboard web methods. Variants saved to SVARIANT are read back through GetData and
 * GetDataByTableName, named dataset queries run through the Query helper, and a saved variant is
 * added to a user's menu and read back with Development.GenerateMenu.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class DashboardTests
    {
        private static JArray Rows(string json)
        {
            // GetData and GetDataByTableName return JSON whose rows sit under the Table key.
            return (JArray)JObject.Parse(json)["Table"];
        }

        private static JArray Query(string name, string[] values, params string[] where)
        {
            // QuerParams is JSON text nested inside the outer object and keeps the spelling the
            // service reads; the values fill the named query's parameters, and the where strings
            // add filters.
            string p = JsonConvert.SerializeObject(new { QueryName = name, QuerParams = JsonConvert.SerializeObject(new { QueryValueParameters = values, whereConditions = where }) });
            var result = new Dashboard().GetData(p, "JSON");
            Assert.True(result.success);
            return Rows((string)result.data);
        }

        [Fact]
        public void SaveVariantData_ReplacesTheVariant_AndGetDataReadsTablesAndNamedQueries()
        {
            string page = TestDb.Unique("P");
            var d = new Dashboard();
            Assert.True(d.SaveVariantData("A", page, "1", "G", "{x:1}").success);
            // Saving variant A again replaces its data and reports OK; B is stored as a second
            // variant.
            Assert.Equal("OK", d.SaveVariantData("A", page, "1", "G", "{x:2}").message.text);
            Assert.True(d.SaveVariantData("B", page, "1", "G", "{x:3}").success);
            Assert.Equal("{x:2}", TestDb.Sql("SELECT Data FROM SVARIANT WHERE PageName = '" + page + "' AND VariantName = 'A'").Single()["Data"]);

            string table = JsonConvert.SerializeObject(new { TableName = "SVARIANT", fields = new[] { "VariantName" }, whereConditions = new[] { "PageName = '" + page + "'" }, sortFields = new[] { "VariantName DESC" } });
            // An empty QueryName makes GetData read the table described in QuerParams, with its
            // field list, filter and sort.
            var rows = Rows((string)d.GetData(JsonConvert.SerializeObject(new { QueryName = "", QuerParams = table }), "JSON").data);
            Assert.Equal(new[] { "B", "A" }, rows.Select(r => (string)r["VariantName"]));
            Assert.Equal(2, Rows(d.GetDataByTableName("WEB", "admin", table, "JSON")).Count);
            Assert.Contains("<VariantName>B</VariantName>", d.GetDataByTableName("WEB", "admin", table, "XML"));

            Assert.Contains(Query("Query_ListOfDataset", new[] { "SVARI" }), r => ((string)r["DatasetName"]).ToUpper() == "SVARIANT");
            Assert.Equal("varchar", (string)Query("Query_ListOfColumnsAttributes", new[] { "SVARIANT" }, "COLUMN_NAME = 'Version'").Single()["DataType"]);
            var stat = Query("Query_ListOfColumnsStatistic", new[] { "SVARIANT", "Data" }, "PageName = '" + page + "'").Single();
            // Both rows count, the two Data values differ, and the maximum is the larger string
            // {x:3}.
            Assert.Equal(new object[] { 2, 2, "{x:3}" }, new object[] { (int)stat["Records"], (int)stat["DistinctCount"], (string)stat["Maximum"] });
            // A filter that adds an OR branch is rejected with ArgumentException.
            Assert.Throws<System.ArgumentException>(() => Query("Query_ListOfColumnsStatistic", new[] { "SVARIANT", "Data" }, "PageName = '" + page + "' OR 1 = 1"));
        }

        [Fact]
        public void SaveVariantToMenu_AddsTheVariantToTheUsersMenuOnce()
        {
            string token = AuthenticationTests.Login(), name = TestDb.Unique("V"), type = TestDb.Unique("T");
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            var d = new Dashboard();
            Assert.True(d.SaveVariantToMenu(name, "My report", "{'MenuType':'" + type + "','Url':'/report?v=" + name + "'}", token).success);
            // GenerateMenu for the new type returns only the saved variant, with its ID, text and
            // URL; another user gets an empty list.
            var menu = JArray.Parse((string)new Development().GenerateMenu("", type, "EN", user, "JSON").data).Single();
            Assert.Equal(new[] { name, "My report", "/report?v=" + name }, new[] { (string)menu["MenuId"], (string)menu["Text"], (string)menu["Url"] });
            Assert.Equal("[]", new Development().GenerateMenu("", type, "EN", TestDb.Unique("U"), "JSON").data);
            // A second save under the same name fails, and so does a call with an unknown token.
            Assert.False(d.SaveVariantToMenu(name, "Again", "", token).success);
            Assert.False(d.SaveVariantToMenu(TestDb.Unique("V"), "x", "", "nosession").success);
        }
    }
}

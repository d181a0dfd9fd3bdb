using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ToolsTests
    {
        // Source table with employees @E1 (2023), @E2 (2024) and @E3 (2024), copied into PHRPA0001.
        private static string[] Setup()
        {
            string es = TestDb.Unique("ES"), e = TestDb.Unique("E");
            TestDb.Sql("CREATE TABLE " + es + " (EmployeeID VARCHAR(20), StartDate VARCHAR(8), EndDate VARCHAR(8), FullName VARCHAR(200), Legacy VARCHAR(10));"
                + "INSERT INTO " + es + " VALUES ('" + e + "1', '20230101', '20231231', 'One', 'x'), ('" + e + "2', '20240101', '99991231', 'Two', 'x'), ('" + e + "3', '20240101', '99991231', 'Three', 'x')");
            return new[] { es, e };
        }

        private static JObject Data(SoldeVex.PriveBex.Core.Application.Message.SolreraResult r)
        {
            return (JObject)JObject.Parse((string)r.data)["data"];
        }

        private static int Copied(string e)
        {
            return TestDb.Sql("SELECT * FROM PHRPA0001 WHERE EmployeeID LIKE '" + e + "%' AND CreateBy <> ''").Count;
        }

        [Fact]
        public void SaveToTables_CopyTheRowsOfTheRangePeriodOrAll_AndRefuseExistingRows()
        {
            var s = Setup();
            string token = AuthenticationTests.Login();
            var tools = new Tools();
            Assert.Equal("Hello World", tools.HelloWorld());
            var master = tools.SaveToTableMaster(s[0], "PHRPA0001", s[1] + "1", s[1] + "2", token);
            Assert.True(master.success);
            Assert.Equal(2, (int)Data(master)["Copied"]);
            Assert.Equal("One", TestDb.Sql("SELECT FullName FROM PHRPA0001 WHERE EmployeeID = '" + s[1] + "1'").Single()["FullName"]);

            var transaction = tools.SaveToTableTransaction(s[0], "PHRPA0001", "20240301", "20240331", token);
            Assert.Equal(1, (int)Data(transaction)["Copied"]);
            Assert.Equal(s[1] + "2", (string)Data(transaction)["Refused"].Single()["EmployeeID"]);

            var all = tools.SaveToTableCustomization(s[0], "PHRPA0001", "", "", token);
            Assert.Equal(new[] { 0, 3 }, new[] { (int)Data(all)["Copied"], Data(all)["Refused"].Count() });
            Assert.Equal(3, Copied(s[1]));
            Assert.False(tools.SaveToTableCustomization(s[0], "PHRPA0001", "", "", "nosession").success);
        }

        [Fact]
        public void MultipleTransfer_RunsEachTransferAndAddsUpTheCounts()
        {
            var s = Setup();
            string data = "[{'TableNameES':'" + s[0] + "','TableNameHR':'PHRPA0001','EmpIDFirst':'" + s[1] + "1','EmpIDEnd':'" + s[1] + "1'},"
                + "{'TableNameES':'" + s[0] + "','TableNameHR':'PHRPA0001','StartDate':'20240101','EndDate':'20241231'}]";
            var result = new Tools().MultipleTransfer(data, AuthenticationTests.Login());
            Assert.True(result.success);
            Assert.Equal(3, (int)Data(result)["Copied"]);
            Assert.Equal(3, Copied(s[1]));
            Assert.False(new Tools().MultipleTransfer("[{'TableNameES':'NOTABLE','TableNameHR':'PHRPA0001'}]", AuthenticationTests.Login()).success);
        }
    }
}

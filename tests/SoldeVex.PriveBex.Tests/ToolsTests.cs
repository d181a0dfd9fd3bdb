/*
 * Exercises the Tools services that copy rows from a source table into an HR table. Setup creates
 * a new source table holding three employees plus a Legacy column. Each test copies from it into
 * PHRPA0001 and reads, through Counts, how many rows were copied and how many refused because they
 * already exist.
 */
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ToolsTests
    {
        // A source table of employees E1 (2023), E2 and E3 (from 2024), copied into PHRPA0001.
        private static string[] Setup()
        {
            string es = TestDb.Unique("ES"), e = TestDb.Unique("E");
            TestDb.Sql(("CREATE TABLE @S (EmployeeID VARCHAR(20), StartDate VARCHAR(8), EndDate VARCHAR(8), FullName VARCHAR(200), Legacy VARCHAR(10));"
                + "INSERT INTO @S VALUES ('@E1', '20230101', '20231231', 'One', 'x'), ('@E2', '20240101', '99991231', 'Two', 'x'), ('@E3', '20240101', '99991231', 'Three', 'x')").Replace("@S", es).Replace("@E", e));
            // Returns the source table name and the employee ID prefix.
            return new[] { es, e };
        }

        private static int[] Counts(SolreraResult r)
        {
            // The counts sit under a data key inside the returned JSON string.
            var data = JObject.Parse((string)r.data)["data"];
            return new[] { (int)data["Copied"], ((JArray)data["Refused"]).Count };
        }

        [Fact]
        public void SaveToTables_CopyTheRowsOfTheRangePeriodOrAll_AndRefuseExistingRows()
        {
            var s = Setup();
            string token = AuthenticationTests.Login();
            var tools = new Tools();
            Assert.Equal("Hello World", tools.HelloWorld());
            // The ID range E1 to E2 copies two rows, and the copy gets a non-empty CreateBy.
            Assert.Equal(new[] { 2, 0 }, Counts(tools.SaveToTableMaster(s[0], "PHRPA0001", s[1] + "1", s[1] + "2", token)));
            Assert.Equal("One", TestDb.Sql("SELECT FullName FROM PHRPA0001 WHERE EmployeeID = '" + s[1] + "1' AND CreateBy <> ''")[0]["FullName"]);
            // March 2024 matches E2 and E3, since E1 ended in 2023. E2 was already copied, so one
            // row is copied and one refused.
            Assert.Equal(new[] { 1, 1 }, Counts(tools.SaveToTableTransaction(s[0], "PHRPA0001", "20240301", "20240331", token)));
            // Empty bounds take all three rows, and all three are already present.
            Assert.Equal(new[] { 0, 3 }, Counts(tools.SaveToTableCustomization(s[0], "PHRPA0001", "", "", token)));
            Assert.False(tools.SaveToTableCustomization(s[0], "PHRPA0001", "", "", "nosession").success);
        }

        [Fact]
        public void MultipleTransfer_RunsEachTransferAndAddsUpTheCounts()
        {
            var s = Setup();
            string data = "[{'TableNameES':'@S','TableNameHR':'PHRPA0001','EmpIDFirst':'@E1','EmpIDEnd':'@E1'},{'TableNameES':'@S','TableNameHR':'PHRPA0001','StartDate':'20240101','EndDate':'20241231'}]";
            var result = new Tools().MultipleTransfer(data.Replace("@S", s[0]).Replace("@E", s[1]), AuthenticationTests.Login());
            Assert.True(result.success);
            // E1 from the first transfer plus E2 and E3 from the 2024 period add up to 3 copied.
            Assert.Equal(new[] { 3, 0 }, Counts(result));
            Assert.Equal(3, TestDb.Sql("SELECT * FROM PHRPA0001 WHERE EmployeeID LIKE '" + s[1] + "%'").Count);
            // An unknown source table fails the whole call.
            Assert.False(new Tools().MultipleTransfer("[{'TableNameES':'NOTABLE','TableNameHR':'PHRPA0001'}]", AuthenticationTests.Login()).success);
        }
    }
}

/*
 * Checks that travel cost calculation prices each cost type from the allowance table by the
 * employee's grade. Three cost types are set up with different calculation types, along with
 * grade-specific and wildcard rates.
 */
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class TravelTests
    {
        [Fact]
        public void GetCalculatedCostTravel_RatesByRuleAndGrade()
        {
            string emp = TestDb.Unique("T"), grade = TestDb.Unique("G"), day = TestDb.Unique("D"), taxi = TestDb.Unique("Q"), air = TestDb.Unique("A");
            TestDb.Sql("INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollGrade) VALUES ('" + emp + "', '20000101', '99991231', '" + grade + "')");
            TestDb.Sql("INSERT INTO PHRTVCOSTYP (CostType, StartDate, EndDate, CalculationType) VALUES ('" + day + "', '20000101', '99991231', 'D'), ('" + taxi + "', '20000101', '99991231', 'Q'), ('" + air + "', '20000101', '99991231', 'A')");
            TestDb.Sql("INSERT INTO PHRTVALLOWANCE VALUES ('" + day + "', '" + grade + "', '20000101', '99991231', 100), ('" + day + "', '*', '20000101', '99991231', 50), ('" + taxi + "', '*', '20000101', '99991231', 20)");
            string Row(string type, string more) => "{'EmployeeID':'" + emp + "','CostType':'" + type + "','StartDate':'20240301'," + more + "}";
            // The day type covers 20240301 to 20240303: three days at the grade's 100 rather than
            // the wildcard 50 make 300. The taxi type takes 2 * 20 = 40. The air row keeps its
            // given 700, so the total is 1040.
            var result = JObject.Parse((string)new Travel().GetCalculatedCostTravel("[" + Row(day, "'EndDate':'20240303'") + "," + Row(taxi, "'Quantity':2") + "," + Row(air, "'Amount':700") + "]", "").data);
            Assert.Equal(300m, (decimal)result["CostData"][0]["Amount"]);
            Assert.Equal(40m, (decimal)result["CostData"][1]["Amount"]);
            Assert.Equal(1040m, (decimal)result["TotalAmount"]);
        }
    }
}

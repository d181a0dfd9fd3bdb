/*
 * Checks the loan simulation for a 10000 loan made of two parts, 6000 and 4000, over 12 months at
 * rate 12. Interest methods A, F and E are each run with and without an early repayment, and the
 * totals and schedule rows are checked against hand-computed values.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class HRLoanTests
    {
        private static JObject Simulate(string method, string repayment)
        {
            var result = new HRLoan().SimulateLoan("{'StartDate':'20240131','Tenor':12,'InterestRate':12,'InterestMethod':'" + method + "'}", "[{'Amount':6000},{'Amount':4000}]", repayment);
            Assert.True(result.success);
            return JObject.Parse((string)result.data);
        }

        [Fact]
        public void SimulateLoan_ScheduleSumsMatchTheLoan_ForEachMethodAndRepayment()
        {
            var annuity = (JArray)Simulate("A", "[]")["Schedule"];
            // At 1% a month the first interest is 10000 × 0.01 = 100, and the annuity is 10000 ×
            // 0.01 / (1 − 1.01^−12) ≈ 888.49. From start 20240131 the second row falls on month
            // end 20240229, and the twelfth row leaves balance 0.
            Assert.Equal("12 888.49 100 20240229 0", string.Join(" ", annuity.Count, annuity[0]["Instalment"], annuity[0]["Interest"], annuity[1]["Date"], annuity[11]["Balance"]));
            foreach (var method in new[] { "A", "F", "E" })
            {
                var loan = Simulate(method, "[{'Date':'20240315','Amount':2000}]");
                var schedule = (JArray)loan["Schedule"];
                // Principal still owed plus the early repayment must cover the whole 10000. The
                // 20240315 repayment must appear on the third schedule row.
                Assert.Equal(10000m, (decimal)loan["TotalPrincipal"] + (decimal)loan["TotalRepayment"]);
                Assert.Equal((decimal)loan["TotalPrincipal"] + (decimal)loan["TotalInterest"], (decimal)loan["TotalInstalment"]);
                Assert.Equal(2000m, (decimal)schedule[2]["Repayment"]);
                Assert.Equal(0m, (decimal)schedule.Last()["Balance"]);
            }
            // F charges 10000 × 12% × 1 year = 1200. E charges 1% a month on a balance falling by
            // 833.33: 10000 × (12+11+…+1)/12 × 1% = 650.
            Assert.Equal(1200m, (decimal)Simulate("F", "[]")["TotalInterest"]);
            Assert.Equal(650m, (decimal)Simulate("E", "[]")["TotalInterest"]);
        }
    }
}

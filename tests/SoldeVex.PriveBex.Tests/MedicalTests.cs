/*
 * Tests the medical benefit API: the yearly ceiling per treatment, the split of a claim between
 * plan and employee, the frequency limit of a cost type, and bulk claim status changes. Each test
 * seeds a fresh employee through Employee, and the expected values follow from that one approved
 * claim of 300.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class MedicalTests
    {
        /// <summary>Employee e[0] of a grade with a 2024 ceiling of 1000 for treatment e[1], an approved claim reimbursed 300 (cost type e[2]) and a rejected one.</summary>
        private static string[] Employee()
        {
            string emp = TestDb.Unique("M"), grade = TestDb.Unique("G"), t = TestDb.Unique("T"), cost = TestDb.Unique("C");
            TestDb.Sql("INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollGrade) VALUES ('" + emp + "', '20000101', '99991231', '" + grade + "')");
            // The treatment has two ceilings, 1000 for the employee's grade and 500 for the
            // wildcard grade '*'. GetPlafon must pick the grade-specific one.
            TestDb.Sql("INSERT INTO PHRBNMEDPLAFOND VALUES ('" + t + "', '" + grade + "', '20240101', '20241231', 1000), ('" + t + "', '*', '20240101', '20241231', 500)");
            // The claim with status '2' counts as used. The one with status '3', reimbursed 999,
            // must not.
            TestDb.Sql("INSERT INTO PHRBNMEDCLAIMH (EmployeeID, HeaderSequence, ClaimDate, TreatmentType, MedicalFamily, ClaimStatus) VALUES ('" + emp + "', 1, '20240201', '" + t + "', 'SELF', '2'), ('" + emp + "', 2, '20240301', '" + t + "', 'SELF', '3')");
            TestDb.Sql("INSERT INTO PHRBNMEDCLAIMD (EmployeeID, HeaderSequence, Sequence, CostType, ReimbursedAmount) VALUES ('" + emp + "', 1, 1, '" + cost + "', 300), ('" + emp + "', 2, 1, '" + cost + "', 999)");
            return new[] { emp, t, cost };
        }

        private static JToken Plafon(string[] e, string sequence)
        {
            // Asks for 2024 and keeps only this treatment's row. The sequence names a claim to
            // leave out of Used.
            var all = JArray.Parse((string)new Medical().GetPlafon("{'EmployeeID':'" + e[0] + "','StartDate':'20240101','EndDate':'20241231','HeaderSequence':'" + sequence + "'}").data);
            return all.Single(p => (string)p["TreatmentType"] == e[1]);
        }

        [Fact]
        public void GetPlafon_GivesCeilingUsedAndRemaining_WithoutRejectedOrEditedClaims()
        {
            var e = Employee();
            // Ceiling 1000, used 300 from the approved claim only, remaining 1000 − 300 = 700.
            Assert.Equal("1000 300 700", string.Join(" ", new[] { "Plafond", "Used", "Remaining" }.Select(f => (decimal)Plafon(e, "")[f])));
            // Passing header sequence 1, the claim being edited, drops its 300 from Used.
            Assert.Equal(0m, (decimal)Plafon(e, "1")["Used"]);
        }

        [Fact]
        public void CalculateClaim_PaysTheFamilyShareUpToTheRemainingCeiling()
        {
            var e = Employee();
            string family = TestDb.Unique("F");
            TestDb.Sql("INSERT INTO PHRBNMEDFAMCAT VALUES ('" + family + "', '20000101', '99991231', 80)");
            // The family category pays 80%. The first claim gets 80% of 500 = 400, the employee
            // pays 100, and the remaining ceiling drops from 700 to 300. The second would get 80%
            // of 400 = 320, but that exceeds 300, so 300 is reimbursed and the employee pays 100.
            var rows = JArray.Parse((string)new Medical().CalculateClaim("[{'ClaimAmount':500},{'ClaimAmount':400}]", e[0], e[1], family, "20240101", "20241231").data);
            Assert.Equal("80 400 100 300 100", string.Join(" ", (decimal)rows[0]["Percentage"], (decimal)rows[0]["ReimbursedAmount"], (decimal)rows[0]["EmployeeAmount"], (decimal)rows[1]["ReimbursedAmount"], (decimal)rows[1]["EmployeeAmount"]));
        }

        [Fact]
        public void CekCostTypeFrequency_TellsWhenACostTypeIsClaimedTooOften()
        {
            var e = Employee();
            // The cost type may be claimed once per 24 months, and the approved claim of 20240201
            // already used it.
            TestDb.Sql("INSERT INTO PHRBNMEDCOSTYP (CostType, StartDate, EndDate, Frequency, FrequencyPeriod) VALUES ('" + e[2] + "', '20000101', '99991231', 1, 24)");
            JObject Check(string date, string action) => JObject.Parse((string)new Medical().CekCostTypeFrequency(e[0], date, "SELF", e[1], "[{'CostType':'" + e[2] + "'},{'CostType':'OTHER'}]", "EN", action).data);
            // On 20250101 the check fails and names the cost type. On 20260301, more than 24
            // months after 20240201, it passes. With action "2" it passes even on 20250101.
            Assert.Contains(e[2], (string)Check("20250101", "1")["message"]["text"]);
            Assert.False((bool)Check("20250101", "1")["success"]);
            Assert.True((bool)Check("20260301", "1")["success"]);
            Assert.True((bool)Check("20250101", "2")["success"]);
        }

        [Fact]
        public void MassUpdateClaimStatus_SetsTheStatusOfTheClaims()
        {
            var e = Employee();
            // Only the listed claim, sequence 1, changes to 4; claim 2 keeps status 3.
            Assert.True(new Medical().MassUpdateClaimStatus("4", "[{'EmployeeID':'" + e[0] + "','HeaderSequence':1}]", AuthenticationTests.Login()).success);
            var rows = TestDb.Sql("SELECT ClaimStatus FROM PHRBNMEDCLAIMH WHERE EmployeeID = '" + e[0] + "' ORDER BY HeaderSequence");
            Assert.Equal("4 3", rows[0]["ClaimStatus"] + " " + rows[1]["ClaimStatus"]);
        }
    }
}

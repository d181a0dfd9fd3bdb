/*
 * Tests for the report service. The catalog and parameter lists come from SREPORTCATALOG and
 * SREPORTPARAM in the logged-in user's language, and GetPaySlipPassword reads PHRPYSLIPPASSWORD by
 * employee and code.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportCatalogAndParams_AreThoseOfTheUsersLanguage()
        {
            string token = AuthenticationTests.Login(), r = TestDb.Unique("R");
            // Rows are inserted out of sequence and with a second-language duplicate, so the test
            // checks both the language filter and the ordering by Sequence.
            TestDb.Sql("INSERT INTO SREPORTCATALOG (ReportID, LangId, ReportGroup, ReportName, Sequence) VALUES ('" + r + "2', 'EN', '" + r + "', 'Second', 2), ('" + r + "1', 'EN', '" + r + "', 'First', 1), ('" + r + "1', 'ID', '" + r + "', 'Pertama', 1)");
            TestDb.Sql("INSERT INTO SREPORTPARAM (ReportID, ParamID, LangId, Sequence, ParamLabel) VALUES ('" + r + "1', 'EmpID', 'EN', 1, 'Employee'), ('" + r + "1', 'EmpID', 'ID', 1, 'Karyawan')");
            var report = new Report();

            var catalog = report.GetReportCatalog(r, token);
            Assert.True(catalog.success);
            Assert.Equal(new[] { "First", "Second" }, JArray.Parse((string)catalog.data).Select(x => (string)x["ReportName"]));
            Assert.Equal("Employee", (string)JArray.Parse((string)report.GetReportParam(r + "1", token).data).Single()["ParamLabel"]);
            // An invalid session token makes the call fail.
            Assert.False(report.GetReportParam(r + "1", "nosession").success);
        }

        [Fact]
        public void GetPaySlipPassword_ReturnsTheRecordedPassword_OrError()
        {
            string e = TestDb.Unique("E");
            TestDb.Sql("INSERT INTO PHRPYSLIPPASSWORD (EmployeeID, Kode, Password) VALUES ('" + e + "', 'SLIP', 'secret1')");
            var report = new Report();
            var found = report.GetPaySlipPassword(e, "SLIP");
            Assert.True(found.success);
            // The password comes back in the data's Hasil field, and an unknown code fails.
            Assert.Equal("secret1", (string)JObject.Parse((string)found.data)["Hasil"]);
            Assert.False(report.GetPaySlipPassword(e, "OTHER").success);
        }
    }
}

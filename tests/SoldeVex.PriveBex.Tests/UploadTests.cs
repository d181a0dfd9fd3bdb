/*
 * Tests uploading spreadsheet files into the accounting balance and journal tables, using the Xlsx
 * and Result helpers from ElementTests. Each test works in a fresh company ID and reads the stored
 * rows back.
 */
using System.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;
using static SoldeVex.PriveBex.Tests.ElementTests;

namespace SoldeVex.PriveBex.Tests
{
    public class UploadTests
    {
        [Fact]
        public void UploadBalance_FillsThePeriod_AndClearsItFirstWhenAsked()
        {
            string token = AuthenticationTests.Login(), c = TestDb.Unique("C");
            // Before the upload, period 01 holds OLD and period 02 holds OTHER.
            TestDb.Sql("INSERT INTO PTRACCBALANCE (CompanyID, FiscalYear, FiscalPeriod, GLAccountID, AmountDebet) VALUES ('" + c + "', '2024', '01', 'OLD', 1), ('" + c + "', '2024', '02', 'OTHER', 1)");
            // The second row's credit is a string, and both rows still load.
            string file = Xlsx(("S", new[] { new object[] { "GLAccountID", "AmountDebet", "AmountCredit" }, new object[] { "1100", 250.75, 0 }, new object[] { "2100", 0, "250.75" } }));

            // Loading period 01 with a last argument of 1 removes OLD first and leaves period 02
            // untouched.
            Result(new Upload().UploadBalance("PTRACCBALANCE", file, token, false, false, "JSON", c, "2024", "01", "1"));
            var rows = TestDb.Sql("SELECT * FROM PTRACCBALANCE WHERE CompanyID = '" + c + "' ORDER BY FiscalPeriod, GLAccountID");
            Assert.Equal(new[] { "011100", "012100", "02OTHER" }, rows.Select(r => r["FiscalPeriod"] + "" + r["GLAccountID"]));
            Assert.Equal(250.75m, (decimal)rows[0]["AmountDebet"]);

            // Loading period 02 with 0 keeps OTHER and adds two rows, making five in all.
            string xml = (string)new Upload().UploadBalance("PTRACCBALANCE", file, token, false, false, "XML", c, "2024", "02", "0").data;
            Assert.Contains("<InsertedRows>2</InsertedRows>", xml);
            Assert.Equal(5, TestDb.Sql("SELECT * FROM PTRACCBALANCE WHERE CompanyID = '" + c + "'").Count);
        }

        [Fact]
        public void UploadJurnal_SavesBalancedJournals_AndReportsTheOthers()
        {
            string token = AuthenticationTests.Login(), c = TestDb.Unique("C");
            string file = Xlsx(("S", new[]
            {
                new object[] { "DocNo", "DocItemID", "GLAccountID", "AmountDebet", "AmountCredit" },
                new object[] { "J1", 1, "1100", 100, 0 }, new object[] { "J1", 2, "2100", 0, 100 },
                new object[] { "J2", 1, "1100", 100, 0 }, new object[] { "J2", 2, "2100", 0, 90 }
            }));
            // J2 has a debit of 100 but a credit of 90.
            var result = Result(new Upload().UploadJurnal("PTRACCJOURNAL", file, token, true, false, "JSON", c, "2024", "03"));
            Assert.Equal(new[] { 4, 2, 2 }, new[] { result.TotalRows, result.InsertedRows, result.ErrorRows });
            // Row 5 is J2's second line, counting the header as row 1. Both J2 lines count as
            // errors, and only J1's two lines are saved.
            Assert.Contains("PTRACCJOURNAL row 5: journal J2 does not balance (debit - credit = 10)", result.Errors);
            Assert.Equal(new[] { "J1", "J1" }, TestDb.Sql("SELECT DocNo FROM PTRACCJOURNAL WHERE CompanyID = '" + c + "' AND FiscalYear = '2024' AND FiscalPeriod = '03'").Select(r => r["DocNo"]));
        }
    }
}

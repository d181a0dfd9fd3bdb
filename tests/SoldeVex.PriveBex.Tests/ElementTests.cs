/*
 * Drives the master-data element API: Excel uploads into PHRPA tables, exports as JSON and Excel,
 * bulk picture upload, and delimiting or deleting an organisational object tree. Test workbooks
 * are built on the fly by Xlsx, and upload responses are decoded by Result. The ORM tests reuse
 * both helpers. Every test logs in for a token and works on rows keyed by TestDb.Unique values,
 * then checks the tables directly through TestDb.Sql.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ElementTests
    {
        /// <summary>An .xlsx file with one sheet per (name, rows); the first row holds the column names.</summary>
        public static string Xlsx(params (string Sheet, object[][] Rows)[] sheets)
        {
            // Each call writes a new temp file named from TestDb.Unique, so tests never share a
            // workbook; the caller receives its path.
            string path = Path.Combine(Path.GetTempPath(), TestDb.Unique("X") + ".xlsx");
            using (var book = new XLWorkbook())
            {
                foreach (var sheet in sheets)
                {
                    var ws = book.Worksheets.Add(sheet.Sheet);
                    // Indexes are shifted by one because worksheet cells are 1-based. Values keep
                    // their type, so numbers and dates reach the upload as real numeric and date
                    // cells.
                    for (int r = 0; r < sheet.Rows.Length; r++)
                        for (int c = 0; c < sheet.Rows[r].Length; c++)
                            ws.Cell(r + 1, c + 1).SetValue(sheet.Rows[r][c]);
                }
                book.SaveAs(path);
            }
            return path;
        }

        /// <summary>
        /// Shared with the ORM tests: asserts that the call succeeded, then reads its data string
        /// as the JSON form of UploadResult.
        /// </summary>
        public static UploadResult Result(SolreraResult result)
        {
            Assert.True(result.success);
            return JsonConvert.DeserializeObject<UploadResult>((string)result.data);
        }

        private static object[] Row(params object[] values) { return values; }

        /// <summary>
        /// The PHRPA0001 columns used by these uploads. StartDate counts as a key column, as the
        /// missing-key error below shows.
        /// </summary>
        private static readonly object[] Header = { "EmployeeID", "StartDate", "EndDate", "FullName" };

        [Fact]
        public void UploadMasterData_InsertsAndUpdates_ThenExportsAsJsonXmlAndExcel()
        {
            string token = AuthenticationTests.Login(), e = TestDb.Unique("E");
            // A pre-existing row for e gives the upload one row to update (FullName Old to New)
            // and one, e+"2", to insert. That yields totals 2 rows, 1 inserted, 1 updated, 0
            // errors.
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('" + e + "', '20240101', '99991231', 'Old')");
            // EndDate is given as a number and StartDate as a DateTime, so non-text cells must be
            // turned into yyyyMMdd strings; the second row has to land with StartDate 20240201.
            string file = Xlsx(("PHRPA0001", new[] { Header, Row(e, "20240101", 99991231, "New"), Row(e + "2", new DateTime(2024, 2, 1), "99991231", "Two") }));

            var up = Result(new Element().UploadMasterData("PHRPA0001", file, token, false, false, "JSON"));
            Assert.Equal(new[] { 2, 1, 1, 0 }, new[] { up.TotalRows, up.InsertedRows, up.UpdatedRows, up.ErrorRows });
            Assert.Equal("New", TestDb.Sql("SELECT FullName FROM PHRPA0001 WHERE EmployeeID = '" + e + "'")[0]["FullName"]);
            // Inserted rows must carry a non-empty CreateBy.
            Assert.Single(TestDb.Sql("SELECT * FROM PHRPA0001 WHERE EmployeeID = '" + e + "2' AND StartDate = '20240201' AND CreateBy <> ''"));

            var element = new Element();
            // Wraps ExportMasterData over employees e to e+"2" up to 20241231. Only the start
            // date, the seventh argument, the content flag and the output format vary.
            Func<string, string, bool, string, string> export = (from, createSt, content, output) => (string)element.ExportMasterData("PHRPA0001", from, "20241231", e, e + "2", "", createSt, "", "", "", "", content, output, token).data;
            // From 20240115 both rows are valid and come back in employee order: New, then Two.
            Assert.Equal(new[] { "New", "Two" }, JArray.Parse(export("20240115", "", true, "JSON")).Select(r => (string)r["FullName"]));
            // With content false the test expects one row with an empty FullName instead of the
            // data rows.
            Assert.Equal("", (string)JArray.Parse(export("", "", false, "JSON")).Single()["FullName"]);
            // A seventh argument of 99990101 matches nothing, and the export is the literal empty
            // JSON array.
            Assert.Equal("[]", export("", "99990101", true, "JSON"));
            // A token that is not a session ("ended") makes the export fail.
            Assert.False(element.ExportMasterData("PHRPA0001", "", "", e, e, "", "", "", "", "", "", true, "JSON", "ended").success);

            var excel = element.ExportMD("PHRPA0001", "", "", e, e + "2", "", "", "", "", "", "", true, "", token);
            Assert.True(excel.success);
            // ExportMD returns a workbook path. Row 1 holds headers, so e sits on row 2 and e+"2"
            // on row 3.
            using (var book = new XLWorkbook((string)excel.data))
                Assert.Equal(e + "2", book.Worksheet("PHRPA0001").Cell(3, 1).GetString());
            Assert.False(element.ExportMD("NOSUCHTABLE", "", "", "", "", "", "", "", "", "", "", true, "", token).success);
        }

        [Fact]
        public void Upload_RefusesBadColumnsKeysAndDates_AndSimulateWritesNothing()
        {
            string token = AuthenticationTests.Login(), e = TestDb.Unique("E");
            var element = new Element();
            // The third and fourth arguments are force and simulate, as the lambda below names
            // them. A column that the table lacks is reported as unknown, by name.
            var bad = Result(element.UploadMasterData("PHRPA0001", Xlsx(("S", new[] { new object[] { "EmployeeID", "Nonsense" }, Row(e, "x") })), token, true, false, "JSON"));
            Assert.Contains(bad.Errors, x => x.Contains("unknown column Nonsense"));

            // Row numbers in messages count the header as row 1. The missing StartDate of e+"2" is
            // therefore row 3, and the impossible end date of e+"3" is row 4.
            string file = Xlsx(("S", new[] { Header, Row(e, "20240101", "99991231", "ok"), Row(e + "2", "", "99991231", "no start"), Row(e + "3", "20240101", "20241340", "bad end") }));
            Func<bool, bool, UploadResult> upload = (force, simulate) => Result(element.UploadMasterData("PHRPA0001", file, token, force, simulate, "JSON"));
            Func<int> count = () => TestDb.Sql("SELECT * FROM PHRPA0001 WHERE EmployeeID LIKE '" + e + "%'").Count;

            // Without force, any bad row blocks the whole sheet: Saved is false and even the good
            // row is not written.
            var refused = upload(false, false);
            Assert.False(refused.Saved);
            Assert.Contains("PHRPA0001 row 3: missing key StartDate", refused.Errors);
            Assert.Contains("PHRPA0001 row 4: bad date 20241340 in EndDate", refused.Errors);
            Assert.Equal(0, count());

            // Force with simulate reports what would happen, one insert and two errors, but writes
            // nothing.
            var simulated = upload(true, true);
            Assert.Equal(new[] { 1, 2 }, new[] { simulated.InsertedRows, simulated.ErrorRows });
            Assert.Equal(0, count());

            // Force without simulate skips the bad rows and saves the single good one.
            Assert.True(upload(true, false).Saved);
            Assert.Equal(1, count());
        }

        [Fact]
        public void UploadMultiSheetAndInitPayCumm_FillTheTablesOfTheSheets()
        {
            string token = AuthenticationTests.Login(), e = TestDb.Unique("E");
            // Sheet names select the target tables, and the result lists them comma-joined in
            // sheet order.
            string file = Xlsx(("PHRPA0001", new[] { Header, Row(e, "20240101", "99991231", "A") }),
                ("PHRPA0002", new[] { new object[] { "EmployeeID", "StartDate", "EndDate", "CompanyID" }, Row(e, "20240101", "99991231", "C1") }));
            var multi = Result(new Element().UploadMultiSheetMasterData(file, token, false, false, "JSON"));
            Assert.Equal("PHRPA0001,PHRPA0002", multi.TableName);
            Assert.Single(TestDb.Sql("SELECT * FROM PHRPA0002 WHERE EmployeeID = '" + e + "' AND CompanyID = 'C1'"));

            object[] cumm = { "EmployeeID", "WageType", "FiscalYear", "FiscalPeriod", "Amount" };
            // Element's variant, given an empty table name, still fills PHRPYINITCUMM; Upload's
            // variant names the table explicitly. The amount arrives once as a number and once as
            // text, and both must be stored as the decimals 1500.5 and 7, read back here in
            // WageType order.
            Result(new Element().UploadInitPayCumm("", Xlsx(("S", new[] { cumm, Row(e, "1000", "2024", "06", 1500.5) })), token, false, false, "JSON"));
            Result(new Upload().UploadInitPayCumm("PHRPYINITCUMM", Xlsx(("S", new[] { cumm, Row(e, "2000", "2024", "06", "7") })), token, false, false, "JSON"));
            var amounts = TestDb.Sql("SELECT Amount FROM PHRPYINITCUMM WHERE EmployeeID = '" + e + "' ORDER BY WageType");
            Assert.Equal(new[] { 1500.5m, 7m }, amounts.Select(r => (decimal)r["Amount"]));
        }

        [Fact]
        public void UploadMassPicture_RecordsFilesOfKnownEmployees_AndGetMaxIdFileTellsTheLastId()
        {
            string token = AuthenticationTests.Login(), e = TestDb.Unique("E");
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate) VALUES ('" + e + "', '20240101', '99991231')");
            // Picture files are named by employee id. NOBODY.jpg matches no employee row and is
            // the one counted among the errors.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), TestDb.Unique("P"))).FullName;
            File.WriteAllText(Path.Combine(folder, e + ".jpg"), "jpg");
            File.WriteAllText(Path.Combine(folder, "NOBODY.jpg"), "jpg");

            var res = Result(new Element().UploadMassPicture(folder, "1", token, true, false));
            // The counts are compared in the order total, inserted, error.
            Assert.Equal(new[] { 2, 2, 1 }, new[] { res.TotalRows, res.InsertedRows, res.ErrorRows });
            // GetMaxIdFile must report the catalog id given to e's file, and that same id must be
            // stored as the employee's PictureID.
            var id = JObject.Parse((string)new Element().GetMaxIdFile("").data);
            Assert.Equal(TestDb.Sql("SELECT ID FROM PCMFILECATALOG WHERE EmployeeID = '" + e + "'")[0]["ID"].ToString(), (string)id["ID"]);
            Assert.Equal(id["ID"].ToString(), TestDb.Sql("SELECT PictureID FROM PHRPAPICTURE WHERE EmployeeID = '" + e + "'")[0]["PictureID"].ToString());
        }

        [Fact]
        public void DelimitObjectTree_DelimitsThenDeletesTheObjectAndItsChildren()
        {
            string token = AuthenticationTests.Login(), o = TestDb.Unique("O");
            // Each code is an ID suffix followed by a class, giving objects o0, o1 and o2 of class
            // O and oP of class P.
            TestDb.Sql("INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate) VALUES " + string.Join(",", new[] { "0O", "1O", "2O", "PP" }.Select(x => "('" + o + x[0] + "','" + x[1] + "','20240101','99991231')")));
            // Each code reads child, child class, parent, parent class. The result is o1 under o0,
            // o2 under o1 and oP under o2, all of relationship type 002.
            TestDb.Sql("INSERT INTO PHROM0002 (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate, EndDate) VALUES "
                + string.Join(",", new[] { "1O0O", "2O1O", "PP2O" }.Select(x => "('" + o + x[0] + "','" + x[1] + "','002','B','" + x[3] + "','" + o + x[2] + "','20240101','99991231')")));
            var element = new Element();
            Func<string, string> end = id => TestDb.Sql("SELECT EndDate FROM PHROM0001 WHERE ObjectID = '" + id + "'")[0]["EndDate"].ToString();

            // Delimiting o1 at 20240630 ends o1 and everything below it (o2, oP) on that date and
            // leaves the parent o0 open. It also ends every relation among them, including o1's
            // link up to o0.
            Assert.True(element.DelimitObjectTree(o + "1", "O", "20240101", "99991231", "20240630", "Delimit", token).success);
            Assert.Equal(new[] { "99991231", "20240630", "20240630", "20240630" }, new[] { "0", "1", "2", "P" }.Select(x => end(o + x)));
            Assert.Empty(TestDb.Sql("SELECT * FROM PHROM0002 WHERE ObjectID LIKE '" + o + "%' AND EndDate <> '20240630'"));

            // With action "3" the subtree from o2 is removed: o2 and oP go, o0 and o1 remain, and
            // only the o1-to-o0 relation is left.
            Assert.True(element.DelimitObjectTree(o + "2", "O", "20240101", "20240630", "", "3", token).success);
            Assert.Equal(2, TestDb.Sql("SELECT * FROM PHROM0001 WHERE ObjectID LIKE '" + o + "%'").Count);
            Assert.Single(TestDb.Sql("SELECT * FROM PHROM0002 WHERE ObjectID LIKE '" + o + "%'"));

            // An object that does not exist fails with an Error-type message.
            var missing = element.DelimitObjectTree(o + "9", "O", "20240101", "99991231", "20240630", "Delimit", token);
            Assert.False(missing.success);
            Assert.Equal(MessageType.Error, missing.message.type);
        }
    }
}

/*
 * Drives the Logistic, Cyrorio and Finance API classes and the Cyrorio SysCore class against the
 * test database. It checks document saving and numbering, rollback on failure, reference mapping
 * with tax lines, accounting period control, mass posting logs and document generation. Each test
 * seeds its transaction setup through Trans and its own rows with TestDb.Unique ids, calls the
 * API, then reads the tables back through Scalar or TestDb.Sql. Counters and the fixed SLS and FIN
 * types are shared across tests, so checks compare against values read first rather than fixed
 * numbers.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    /// <summary>Logistic, Cyrorio and Finance document jobs.</summary>
    public class DocumentTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test logs in once and passes this
        /// token to every save and posting call.
        /// </summary>
        private readonly string token = AuthenticationTests.Login();

        static DocumentTests()
        {
            // Runs once before the first test. INSERT IGNORE keeps any existing counter, so
            // numbering continues from the database's current value; that is why tests read
            // CurrentID before saving.
            TestDb.Sql("INSERT IGNORE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PTRSALESHEADER', 'DocNo', '00000000'), ('PCMBSPROCRUNDETAIL', 'ProcessID', '00000000')");
        }

        /// <summary>Trans type trans (new when null; FIN and SLS have rules of their own) with its tables.</summary>
        private static string Trans(string head, string items, string docType, string trans = null)
        {
            trans = trans ?? TestDb.Unique("T");
            // Links trans to its header table, registers it as a transaction type, and binds
            // docType to the item table. INSERT IGNORE lets later tests seed the fixed names SLS
            // and FIN again without a duplicate-key error.
            TestDb.Sql("INSERT IGNORE INTO PCMBSTRANSHEADER VALUES ('" + trans + "', '" + head + "'); INSERT IGNORE INTO PCMBSTRANSTYPE (TransType) VALUES ('" + trans + "'); INSERT IGNORE INTO PCMBSTRANSLIST VALUES ('" + trans + "', '" + docType + "', '" + items + "', 1)");
            return trans;
        }

        /// <summary>
        /// Single throws unless the query returns exactly one row. The first column of that row is
        /// returned as text.
        /// </summary>
        private static string Scalar(string sql) => TestDb.Sql(sql).Single().Values.First().ToString();

        /// <summary>
        /// Wraps each row in an object keyed by table name. For example, two rows give
        /// [{"PTRSALESITEMS":{...}},{"PTRSALESITEMS":{...}}], the item format SaveTableDoc and
        /// MassPosting take.
        /// </summary>
        private static string Items(string table, params object[] rows) => JsonConvert.SerializeObject(rows.Select(r => new Dictionary<string, object> { [table] = r }));

        /// <summary>
        /// Amounts are the quantity text with "00" appended, so quantity "10" gives Amount "1000"
        /// and "5" gives "500". A quantity of "x" gives "x00", which makes the save fail in the
        /// rollback test.
        /// </summary>
        private static object Item(string docNo, string id, string flag, string material, string qty) =>
            new { DocNo = docNo, DocItemID = id, FlagCrud = flag, Material = material, Quantity = qty, NetAmount = qty + "00", Amount = qty + "00", TaxType = "2" };

        private string SaveSales(string trans, string action, string docNo, params object[] items)
        {
            // An empty DocNo asks the save to number the document. The date 20240105 reappears in
            // the ExternalID and InternalID checks.
            string header = JsonConvert.SerializeObject(new[] { new { DocNo = docNo, DocType = "SO", DocDate = "20240105", DocStatus = "1", ExternalID = "", InternalID = "", ProcessID = "", IntDocRef = "", DocTypeRef = "" } });
            var result = new Logistic().SaveTableDoc(trans, "SO", header, Items("PTRSALESITEMS", items), action, token);
            // Returns the document number the save reports, or null when it fails, so failures can
            // be asserted with Assert.Null.
            return result.success ? (string)result.data : null;
        }

        [Fact]
        public void SaveTableDoc_NumbersTheDocument_ThenUpdatesAndDeletesIt()
        {
            Assert.All(new[] { new Logistic().HelloWorld(), new Cyrorio().HelloWorld(), new Finance().HelloWorld() }, h => Assert.Equal("Hello World", h));
            string trans = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            // Read before saving, because other tests also advance this shared counter.
            long before = long.Parse(Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'"));

            string docNo = SaveSales(trans, "1", "", Item("", "", "I", "M1", "2"), Item("", "", "I", "M2", "1"));
            // The new number is the counter plus one, padded to eight digits: a counter of 41
            // gives "00000042".
            Assert.Equal((before + 1).ToString("00000000"), docNo);
            var head = TestDb.Sql("SELECT * FROM PTRSALESHEADER WHERE DocNo = '" + docNo + "'").Single();
            Assert.StartsWith("SO/20240105/", head["ExternalID"].ToString());
            Assert.StartsWith("SO20240105", head["InternalID"].ToString());
            // The same number is written back as the transaction type's CurrentID and as the
            // document of step 1 in the process run created for the header.
            Assert.Equal(docNo, Scalar("SELECT CurrentID FROM PCMBSTRANSTYPE WHERE TransType = '" + trans + "'"));
            Assert.Equal(docNo, Scalar("SELECT DocumentID FROM PCMBSPROCRUNDETAIL WHERE ProcessID = '" + head["ProcessID"] + "' AND Sequence = 1"));

            // Action 2 updates: item 1 changes to quantity 7 and item 2 is deleted. The new row
            // with an empty id gets DocItemID 3, so ids are not reused after a delete.
            Assert.Equal(docNo, SaveSales(trans, "2", docNo, Item(docNo, "1", "U", "M1", "7"), Item(docNo, "2", "D", "M2", "1"), Item("", "", "I", "M3", "1")));
            // Quantities come back with three decimals, so 7 reads 7.000.
            Assert.Equal("1:7.000,3:1.000", Scalar("SELECT GROUP_CONCAT(DocItemID, ':', Quantity ORDER BY DocItemID) FROM PTRSALESITEMS WHERE DocNo = '" + docNo + "'"));

            // Action 3 deletes and reports an empty string as its data. The header and every item
            // must then be gone.
            Assert.Equal("", SaveSales(trans, "3", docNo, Item(docNo, "1", "D", "", ""), Item(docNo, "3", "D", "", "")));
            Assert.Empty(TestDb.Sql("SELECT DocNo FROM PTRSALESHEADER WHERE DocNo = '" + docNo + "' UNION ALL SELECT DocNo FROM PTRSALESITEMS WHERE DocNo = '" + docNo + "'"));
        }

        [Fact]
        public void SaveTableDoc_RollsBackTheDocumentWhenADetailRowFails()
        {
            string trans = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            string before = Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'");
            // A quantity of "x" makes the item insert fail. The counter must not advance, and no
            // header may exist under the number it would have given.
            Assert.Null(SaveSales(trans, "1", "", Item("", "", "I", "M1", "x")));
            Assert.Equal(before, Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'"));
            Assert.Empty(TestDb.Sql("SELECT * FROM PTRSALESHEADER WHERE DocNo = '" + (long.Parse(before) + 1).ToString("00000000") + "'"));
            // A transaction type with no setup rows also fails the save.
            Assert.Null(SaveSales(TestDb.Unique("T"), "1", "", Item("", "", "I", "M1", "1")));
        }

        [Fact]
        public void GetReferenceDoc_MapsTheReferenceOntoTheTarget_WithTaxLines()
        {
            // Fixed names SLS and FIN are used because the mapping and default account rows below
            // are keyed by those literal names.
            string sales = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO", "SLS"), fin = Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV", "FIN");
            string docNo = SaveSales(sales, "1", "", Item("", "", "I", "M1", "10"), Item("", "", "I", "M2", "5"));
            // Maps the finance journal onto the sales order: header IntDocRef from DocNo, item
            // Notes from Material, and AmountDebet from Amount. The TAX and AR default accounts
            // supply 2100 and 1100.
            TestDb.Sql("INSERT IGNORE INTO PCMBSDOCREFITEM VALUES ('FIN','JV','SLS','SO','PTRFINANCEHEAD','PTRSALESHEADER','IntDocRef','DocNo'), ('FIN','JV','SLS','SO','PTRFINANCEITEM','PTRSALESITEMS','Notes','Material'), ('FIN','JV','SLS','SO','PTRFINANCEITEM','PTRSALESITEMS','AmountDebet','Amount'), ('SLS','SO','SLS','SO','PTRSALESITEMS','PTRSALESITEMS','Material','Material'); INSERT IGNORE INTO PCMFILODEFAULTACCREF VALUES ('TAX', '2100', 'TX', 'K'), ('AR', '1100', 'AR', 'D')");

            var refDoc = JObject.Parse((string)new Cyrorio().GetReferenceDoc(fin, "JV", sales, "SO", docNo).data);
            Assert.Equal(docNo, (string)refDoc["Header"]["IntDocRef"]);
            // TotSalesRef sums the item amounts: 1000 + 500 = 1500.
            Assert.Equal(1500m, (decimal)refDoc["Header"]["TotSalesRef"]);
            var items = refDoc["Items"].ToList();
            // Each sales item yields a tax line crediting a tenth of its amount (100 for 1000, 50
            // for 500), followed by a line with no credit. Two items therefore give four lines.
            Assert.Equal(new decimal?[] { 100, 0, 50, 0 }, items.Select(i => (decimal?)i["AmountCredit"]));
            Assert.Equal("2100", (string)items[0]["GLAccountID"]);
            // The fourth line belongs to M2: debit 500 + 50 = 550, DocItemRef 2 and the AR account
            // 1100. The first line takes the TAX account 2100.
            Assert.Equal("M2/550/2/1100", items[3]["Notes"] + "/" + (decimal)items[3]["AmountDebet"] + "/" + items[3]["DocItemRef"] + "/" + items[3]["GLAccountID"]);

            var copy = JObject.Parse((string)new Finance().GetReferenceDocNew(sales, "SO", sales, "SO", docNo, "").data);
            // Copying a sales order onto itself leaves DocNo empty and fills DocItemRef with the
            // source item id.
            Assert.Equal(new[] { "M1::1", "M2::2" }, copy["Items"].Select(i => i["Material"] + ":" + i["DocNo"] + ":" + i["DocItemRef"]));
        }

        [Fact]
        public void MaintainAccountingPeriodControl_AddsChangesAndRemovesTheCompanyRow()
        {
            string company = TestDb.Unique("C");
            // Action 1 adds the company row, action 2 changes its period and status, and action 3
            // removes it.
            Assert.True(new Cyrorio().MaintainAccountingPeriodControl(company, "01", "2024", "1", "O", token).success);
            Assert.True(new Finance().MaintainAccountingPeriodControl(company, "02", "2024", "2", "C1", token).success);
            Assert.Equal("2024/02/C1", Scalar("SELECT CONCAT(FiscalYear, '/', FiscalPeriod, '/', Status) FROM PTRACCCONTROL WHERE CompanyID = '" + company + "'"));
            // Adding again for a company that already has a row fails, and so does an empty
            // action.
            Assert.False(new Cyrorio().MaintainAccountingPeriodControl(company, "02", "2024", "1", "O", token).success);
            Assert.False(new Cyrorio().MaintainAccountingPeriodControl(company, "02", "2024", "", "O", token).success);
            // Removal needs only the company and action 3; period, year and status may be empty.
            Assert.True(new Finance().MaintainAccountingPeriodControl(company, "", "", "3", "", token).success);
            Assert.Empty(TestDb.Sql("SELECT * FROM PTRACCCONTROL WHERE CompanyID = '" + company + "'"));
        }

        [Fact]
        public void MassPosting_PostsDocumentsOfTheOpenPeriod_AndLogsThePeriodAndStatusRefusals()
        {
            string fin = Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV"), company = TestDb.Unique("C"), open = TestDb.Unique("D"), other = TestDb.Unique("D");
            // Only period 2024/01 is open for the company, so the January document falls inside it
            // and the February one outside.
            TestDb.Sql("INSERT INTO PTRFINANCEHEAD (DocNo, DocType, DocStatus, CompanyID, PostingDate, IntDocRef, DocTypeRef) VALUES ('" + open + "', 'JV', '2', '" + company + "', '20240115', '', ''), ('" + other + "', 'JV', '2', '" + company + "', '20240215', '', ''); INSERT INTO PTRACCCONTROL (CompanyID, FiscalYear, FiscalPeriod, Status) VALUES ('" + company + "', '2024', '01', 'O')");
            string batch = JsonConvert.SerializeObject(new[] { new { DocNo = open, DocType = "JV" }, new { DocNo = other, DocType = "JV" } });
            // Reads the details of the latest finished run, listing the open-period document
            // first, joined to each document's current DocStatus.
            string log = "SELECT GROUP_CONCAT(d.Status, ':', d.Notes, ':', h.DocStatus ORDER BY d.DocNo = '" + open + "' DESC) FROM CFILOMASSPOSTLOGDETAIL d JOIN PTRFINANCEHEAD h ON h.DocNo = d.DocNo WHERE d.ID = (SELECT MAX(ID) FROM CFILOMASSPOSTLOGHEADER WHERE Status = 'Finish')";

            Assert.True(new Logistic().MassPosting("PTRFINANCEHEAD", fin, batch, "", "2", token).success);
            // The January document is logged with status 1, no note and DocStatus 9. The February
            // one gets status 2 with the period note and keeps DocStatus 2.
            Assert.Equal("1::9,2:The posting date is outside the open accounting period:2", Scalar(log));
            TestDb.Sql("UPDATE PTRACCCONTROL SET Status = 'C1' WHERE CompanyID = '" + company + "'");
            Assert.True(new Cyrorio().MassPosting("PTRFINANCEHEAD", fin, batch, "", "2", token).success);
            // After the period is closed, the January document, now at DocStatus 9, is refused
            // with the closed-period note. Only the first entry is checked.
            Assert.StartsWith("2:The accounting period is closed for posting:9,", Scalar(log));
            // Each of the three API classes gives the same refusal when the action is empty.
            Assert.All(new[] { new Logistic().MassPosting("PTRFINANCEHEAD", fin, batch, "", "", token), new Cyrorio().MassPosting("PTRFINANCEHEAD", fin, batch, "", "", token), new Finance().MassPosting("PTRFINANCEHEAD", fin, batch, "", "", token) },
                r => Assert.Equal("False Action not assign", r.success + " " + r.message.text));
        }

        [Fact]
        public void GenerateDoc_SavesTheTargetDocumentBuiltFromTheReference()
        {
            string sales = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            // Binds the DO document type of the same transaction to the sales item table, so the
            // generated document can hold items.
            TestDb.Sql("INSERT INTO PCMBSTRANSLIST VALUES ('" + sales + "', 'DO', 'PTRSALESITEMS', 1)");
            string docNo = SaveSales(sales, "1", "", Item("", "", "I", "M1", "3"));
            // Maps DO from SO: IntDocRef from DocNo, DocTypeRef from DocType, and item Material
            // from Material. Quantity has no mapping.
            TestDb.Sql("INSERT INTO PCMBSDOCREFITEM VALUES ('" + sales + "','DO','" + sales + "','SO','PTRSALESHEADER','PTRSALESHEADER','IntDocRef','DocNo'), ('" + sales + "','DO','" + sales + "','SO','PTRSALESHEADER','PTRSALESHEADER','DocTypeRef','DocType'), ('" + sales + "','DO','" + sales + "','SO','PTRSALESITEMS','PTRSALESITEMS','Material','Material'); INSERT IGNORE INTO SDATATABLEFIELD VALUES ('PTRSALESHEADER','DocNo','0'), ('PTRSALESHEADER','DocType','1'), ('PTRSALESHEADER','DocStatus','1'), ('PTRSALESHEADER','IntDocRef','0'), ('PTRSALESHEADER','DocTypeRef','0'), ('PTRSALESITEMS','DocNo','0'), ('PTRSALESITEMS','DocItemID','0'), ('PTRSALESITEMS','Material','0'), ('PTRSALESITEMS','Quantity','1')");

            Assert.True(new Logistic().GenerateDoc(sales, "DO", "", sales, "SO", docNo, token).success);
            // The generated DO carries the source number and type. Its item M1 has quantity 0.000
            // rather than 3 because Quantity is not mapped.
            Assert.Equal("1:SO:M1:0.000", Scalar("SELECT CONCAT(h.DocStatus, ':', h.DocTypeRef, ':', i.Material, ':', i.Quantity) FROM PTRSALESHEADER h JOIN PTRSALESITEMS i ON i.DocNo = h.DocNo WHERE h.IntDocRef = '" + docNo + "' AND h.DocType = 'DO'"));
        }

        // Cyrorio SysCore
        [Fact]
        public void CyrorioGetReferenceDoc_CopiesTheReferenceHeaderAndItemLines()
        {
            string jv = TestDb.Unique("J"), d = TestDb.Unique("D");
            // The fixed type FIN is shared, so the doc type is unique per run, and its list row is
            // removed at the end even if an assertion fails.
            Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", jv, "FIN");
            // Header fields IntDocRef and Notes come from DocNo and Notes; the six item fields map
            // to themselves.
            var map = new[] { "HEAD:IntDocRef:DocNo", "HEAD:Notes:Notes" }.Concat(new[] { "ItemStatus", "RefDocID", "DocItemRef", "AmountDebet", "AmountCredit", "Notes" }.Select(f => "ITEM:" + f + ":" + f));
            // Each map entry splits into table suffix, target field and source field. This builds
            // rows such as
            // ('FIN',jv,'FIN',jv,'PTRFINANCEHEAD','PTRFINANCEHEAD','IntDocRef','DocNo').
            TestDb.Sql("INSERT INTO PTRFINANCEHEAD (DocNo, DocType, Notes) VALUES ('" + d + "', '" + jv + "', 'H'); INSERT INTO PTRFINANCEITEM (DocNo, DocItemID, AmountDebet, AmountCredit, ItemStatus, Notes) VALUES ('" + d + "', 1, 500, 0, '0', 'L1'), ('" + d + "', 2, 0, 500, '0', 'L2'); INSERT INTO PCMBSDOCREFITEM VALUES "
                + string.Join(", ", map.Select(m => m.Split(':')).Select(m => "('FIN','" + jv + "','FIN','" + jv + "','PTRFINANCE" + m[0] + "','PTRFINANCE" + m[0] + "','" + m[1] + "','" + m[2] + "')")));

            var core = new Business.Cyrorio.SysCore();
            try
            {
                // Both lookups must give the same result.
                foreach (var refDoc in new[] { core.GetReferenceDoc("FIN", jv, "FIN", jv, d), core.GetReferenceDocNew("FIN", jv, "FIN", jv, d, "") })
                {
                    Assert.Equal(d + "/H", refDoc.Header["IntDocRef"] + "/" + refDoc.Header["Notes"]);
                    // Debits come back with two decimals. Every copied line gets ItemStatus 2,
                    // although the source lines hold 0.
                    Assert.Equal(new[] { "L1:500.00:2", "L2:0.00:2" }, refDoc.Items.Select(i => i["Notes"] + ":" + i["AmountDebet"] + ":" + i["ItemStatus"]));
                }
            }
            finally { TestDb.Sql("DELETE FROM PCMBSTRANSLIST WHERE TransType = 'FIN' AND DocType = '" + jv + "'"); }
        }

        [Fact]
        public void CyrorioSaveDocument_SavesNothingWhenAHookOrANumberFails_AndReportsThatError()
        {
            string trans = Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", "AR"), mark = TestDb.Unique("N");
            // The DISCOUNT counter is seeded at a ten-digit value that the first save expects to
            // be refused as being at its maximum.
            TestDb.Sql("INSERT IGNORE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PTRFINANCEHEAD', 'DocNo', '00000000'), ('DISCOUNT', 'DiscountNo', '1234567890')");
            var core = new Business.Cyrorio.SysCore();
            // Saves one header with no items as an insert and returns the message text, or an
            // empty string when none was set. Notes carries mark so that saved rows can be found
            // afterwards.
            System.Func<string, string, string, string> save = (docType, status, faktur) =>
            {
                string docNo = "";
                var msg = new Core.Application.Message.SolreraMessage();
                var header = new Dictionary<string, object> { ["DocNo"] = "", ["DocType"] = docType, ["DocStatus"] = status, ["FiscalYear"] = "2024", ["InvoiceNumber"] = "", ["FakturFlag"] = faktur, ["FakturNumber"] = "", ["DiscountNo"] = "", ["Notes"] = mark, ["IntDocRef"] = "", ["DocTypeRef"] = "" };
                core.SaveDocument(trans, docType, new[] { header }, new List<Dictionary<string, object>>(), Data.Access.ActionSave.Insert, false, false, token, ref docNo, ref msg);
                return msg.text ?? "";
            };

            Assert.Contains("the discount number has reached the maximum", save("DISCOUNT", "1", "0"));
            // An AR header with status 9, and one with FakturFlag 1, each fail with a message
            // naming a different step.
            Assert.Contains("PFILOGENERATEINVOICENO", save("AR", "9", "0"));
            Assert.Contains("PFILOGENERATEFAKTURNO", save("AR", "1", "1"));
            // Registers a pre-validation hook pointing to a DLL that does not exist, so the save
            // stops with "The process failed". The finally removes it so later saves are not
            // blocked.
            TestDb.Sql("INSERT INTO PCMEPSYSACTMETH (RegionExec, DllName, Namespace, ClassName, MethodName) VALUES ('PRE_CYRORIO_VALID', 'NoSuchHook', 'X', 'Y', 'Z')");
            try { Assert.StartsWith("The process failed", save("JV", "1", "0")); }
            finally { TestDb.Sql("DELETE FROM PCMEPSYSACTMETH WHERE DllName = 'NoSuchHook'"); }
            // Without the hook, the JV save succeeds with no message.
            Assert.Equal("", save("JV", "1", "0"));
            // Only the JV header carries mark, so none of the failed saves left a row behind.
            Assert.Equal("JV", Scalar("SELECT GROUP_CONCAT(DocType) FROM PTRFINANCEHEAD WHERE Notes = '" + mark + "'"));
        }

        // InitData
        [Fact]
        public void MassPosting_LogsEachDocumentOnItsOwn_AndFinishesTheRunPastMissingOnes()
        {
            string fin = Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV"), company = TestDb.Unique("C");
            string missing = TestDb.Unique("D"), bad = TestDb.Unique("D"), good = TestDb.Unique("D"), noControl = TestDb.Unique("D"), noDate = TestDb.Unique("D");
            // Five cases: missing has no header, bad is a JV document, good has type JW, noControl
            // belongs to a company with no period control, and noDate has no posting date.
            TestDb.Sql("INSERT INTO PTRFINANCEHEAD (DocNo, DocType, DocStatus, CompanyID, PostingDate, IntDocRef, DocTypeRef) VALUES ('" + bad + "', 'JV', '2', '" + company + "', '20240115', '', ''), ('" + good + "', 'JW', '2', '" + company + "', '20240115', '', ''), ('" + noControl + "', 'JV', '2', '" + TestDb.Unique("C") + "', '20240115', '', ''), ('" + noDate + "', 'JV', '2', '" + company + "', '', '', ''); INSERT INTO PTRACCCONTROL (CompanyID, FiscalYear, FiscalPeriod, Status) VALUES ('" + company + "', '2024', '01', 'O')");
            string batch = JsonConvert.SerializeObject(new[] { missing, bad, good, noControl, noDate }.Select(d => new { DocNo = d, DocType = d == good ? "JW" : "JV" }));

            // The JV item table takes the detail line, whose amount is no number; JW has no item table.
            Assert.False(new Finance().MassPosting("PTRFINANCEHEAD", fin, batch, Items("PTRFINANCEITEM", new { DocNo = "", DocItemID = "", FlagCrud = "I", AmountDebet = "x" }), "2", token).success);
            // Maps each document of the latest finished run to "Status:Notes".
            var log = TestDb.Sql("SELECT DocNo, CONCAT(Status, ':', Notes) AS Entry FROM CFILOMASSPOSTLOGDETAIL WHERE ID = (SELECT MAX(ID) FROM CFILOMASSPOSTLOGHEADER WHERE Status = 'Finish')").ToDictionary(r => r["DocNo"].ToString(), r => r["Entry"].ToString());
            // A document with no header is logged as a failure naming it, and the run carries on
            // to the rest.
            Assert.Equal("0:The process failed: Unknown document " + missing, log[missing]);
            Assert.StartsWith("0:The process failed: ", log[bad]);
            Assert.Equal("1:", log[good]);
            // A company with no period control gives the same outside-period refusal as an empty
            // posting date.
            Assert.Equal("2:The posting date is outside the open accounting period", log[noControl]);
            Assert.Equal(log[noControl], log[noDate]);
            // Only good advances, to DocStatus 9; bad keeps 2 after its failed item row.
            Assert.Equal("2/9", Scalar("SELECT GROUP_CONCAT(DocStatus ORDER BY DocNo = '" + bad + "' DESC SEPARATOR '/') FROM PTRFINANCEHEAD WHERE DocNo IN ('" + bad + "', '" + good + "')"));
        }

        // Logistic references

        [Fact]
        public void GetReferenceDoc_FinanceLinesCarryTheOpenRemainder_AndTheTaxedAmountAndAccount()
        {
            string fin = Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV", "FIN"), sales = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO", "SLS");
            string src = TestDb.Unique("F"), paid = TestDb.Unique("F"), inv = TestDb.Unique("I");
            // src has a credit line of 1000. paid has a line of 400 that points back to src item 1
            // through RefDocID and DocItemRef.
            TestDb.Sql("INSERT INTO PTRFINANCEHEAD (DocNo, DocType) VALUES ('" + src + "', 'JV'); INSERT INTO PTRFINANCEITEM (DocNo, DocItemID, AmountDebet, AmountCredit, ItemStatus, RefDocID, DocItemRef) VALUES ('" + src + "', 1, 0, 1000, '1', '', ''), ('" + paid + "', 1, 0, 400, '2', '" + src + "', '1'); INSERT IGNORE INTO PCMBSDOCREFITEM VALUES ('FIN','JV','FIN','JV','PTRFINANCEITEM','PTRFINANCEITEM','ItemStatus','ItemStatus'), ('FIN','JV','FIN','JV','PTRFINANCEITEM','PTRFINANCEITEM','RefDocID','DocNo'), ('FIN','JV','FIN','JV','PTRFINANCEITEM','PTRFINANCEITEM','DocItemRef','DocItemID'), ('FIN','JV','FIN','JV','PTRFINANCEITEM','PTRFINANCEITEM','AmountDebet','AmountDebet'), ('FIN','JV','FIN','JV','PTRFINANCEITEM','PTRFINANCEITEM','AmountCredit','AmountCredit')");
            foreach (var data in new[] { new Logistic().GetReferenceDoc(fin, "JV", fin, "JV", src).data, new Logistic().GetReferenceDocNew(fin, "JV", fin, "JV", src, "").data })
                Assert.Equal(new[] { "600:2" }, JObject.Parse((string)data)["Items"].Select(i => (decimal)i["AmountCredit"] + ":" + i["ItemStatus"]));

            string docNo = SaveSales(sales, "1", "", Item("", "", "I", "M1", "10"));
            // A unique target doc type under FIN takes the sales items as an item table and maps
            // AmountDebet from Amount.
            TestDb.Sql("INSERT INTO PCMBSTRANSLIST VALUES ('FIN', '" + inv + "', 'PTRSALESITEMS', 2); INSERT INTO PCMBSDOCREFITEM VALUES ('FIN','" + inv + "','SLS','SO','PTRSALESITEMS','PTRSALESITEMS','AmountDebet','Amount'); INSERT IGNORE INTO PCMFILODEFAULTACCREF VALUES ('TAX', '2100', 'TX', 'K'), ('AR', '1100', 'AR', 'D')");
            var items = JObject.Parse((string)new Logistic().GetReferenceDocNew(fin, inv, sales, "SO", docNo, "PTRSALESITEMS").data)["Items"];
            // Quantity 10 gives Amount 1000. The tax line credits 100 to 2100, and the AR line
            // debits 1000 + 100 = 1100 to 1100.
            Assert.Equal(new[] { "2100:0:100", "1100:1100:0" }, items.Select(i => i["GLAccountID"] + ":" + (decimal)i["AmountDebet"] + ":" + (decimal)i["AmountCredit"]));
        }

        [Fact]
        public void GetReferenceDoc_ReceiptFromProductionListsEachRowOnce_AndAnUnknownDocumentGivesNoRows()
        {
            string receipt = Trans("PTRMATMOVHEAD", "PTRMATMOVITEM", "RCSP"), prd = Trans("PTRMATMOVHEAD", "PTRPRODUCTIONITEM", "PROD", "PRD"), prod = TestDb.Unique("P");
            // The production row has Quantity 80 out of a ProductionQuantity of 100.
            TestDb.Sql("INSERT INTO PCMBSTRANSLIST VALUES ('" + receipt + "', 'RCSP', 'PTRPRODUCTIONITEM', 2); INSERT INTO PCMBSDOCREFITEM VALUES ('" + receipt + "','RCSP','PRD','PROD','PTRMATMOVHEAD','PTRMATMOVHEAD','IntDocRef','DocNo'), ('" + receipt + "','RCSP','PRD','PROD','PTRMATMOVITEM','PTRPRODUCTIONITEM','Quantity','Quantity'), ('" + receipt + "','RCSP','PRD','PROD','PTRPRODUCTIONITEM','PTRPRODUCTIONITEM','Quantity','Quantity'); INSERT INTO PTRMATMOVHEAD (DocNo, DocType) VALUES ('" + prod + "', 'PROD'); INSERT INTO PTRPRODUCTIONITEM (DocNo, DocItemID, MaterialID, Quantity, ProductionQuantity, FlowType, Status) VALUES ('" + prod + "', 1, 'M1', 80, 100, 'RCPT', '1')");
            foreach (var data in new[] { new Logistic().GetReferenceDoc(receipt, "RCSP", prd, "PROD", prod).data, new Logistic().GetReferenceDocNew(receipt, "RCSP", prd, "PROD", prod, "PTRPRODUCTIONITEM").data })
                Assert.Equal(new[] { "80:0004", "20:0001" }, JObject.Parse((string)data)["Items"].Select(i => i["Quantity"] + ":" + i["QualityInspectionResult"]));

            // An unknown production document gives an empty item list rather than an error.
            Assert.Empty(JObject.Parse((string)new Logistic().GetReferenceDocNew(receipt, "RCSP", prd, "PROD", TestDb.Unique("P"), "PTRPRODUCTIONITEM").data)["Items"]);
        }

        // Logistic save, stock and generation
        [Fact]
        public void SaveTableDoc_NumbersEachNewHeaderOfOneCall_InTheWidthOfTheCounter()
        {
            string trans = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            long before = long.Parse(Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'"));
            var head = new { DocNo = "", DocType = "SO", DocDate = "20240105", DocStatus = "1", IntDocRef = "", DocTypeRef = "" };

            // Two headers in one call with no items: the result is the last number given, which is
            // the counter plus two.
            Assert.Equal((before + 2).ToString("00000000"), (string)new Logistic().SaveTableDoc(trans, "SO", JsonConvert.SerializeObject(new[] { head, head }), "[]", "1", token).data);
            // The first header took the counter plus one. Comparing zero-padded text works because
            // all the numbers have the same width.
            Assert.Equal((before + 1).ToString("00000000"), Scalar("SELECT MIN(DocNo) FROM PTRSALESHEADER WHERE DocNo > '" + before.ToString("00000000") + "'"));
        }

        [Fact]
        public void SaveTableDoc_SalesOrderReservesStockOnlyWithTheSavedDocument_AndItsCancelReleasesIt()
        {
            string trans = Trans("PTRSALESHEADER", "PTRALLOCATION", "SORD"), mat = TestDb.Unique("M");
            // The material has MAP 2 and one stock row of 10 under status 0001.
            TestDb.Sql("INSERT INTO PMDMAT0001 (MaterialID, MAP) VALUES ('" + mat + "', 2); INSERT INTO PMDMAT0004 (MaterialID, SeqID, CompanyID, LogisticAreaID, Warehouse, Storage, Bin, StockStatus, Qty) VALUES ('" + mat + "', 1, '1000', 'A1', 'W1', 'S1', 'B1', '0001', 10)");
            object Alloc(string qty, string map) => new { DocNo = "", DocItemID = "", FlagCrud = "I", CompanyID = "1000", MaterialID = mat, LogisticAreaID = "A1", WareHouse = "W1", Storage = "S1", Bin = "B1", StockAllocation = qty, MAP = map, ItemStatus = "1" };
            string Save(string action, string docNo, string status, params object[] rows)
            {
                var result = new Logistic().SaveTableDoc(trans, "SORD", JsonConvert.SerializeObject(new[] { new { DocNo = docNo, DocType = "SORD", DocDate = "20240105", DocStatus = status, IntDocRef = "", DocTypeRef = "" } }), Items("PTRALLOCATION", rows), action, token);
                return result.success ? (string)result.data : null;
            }
            string stock = "SELECT GROUP_CONCAT(StockStatus, ':', Qty ORDER BY SeqID) FROM PMDMAT0004 WHERE MaterialID = '" + mat + "'";

            // The second allocation has an empty MAP, which fails the whole save, so the stock
            // stays untouched.
            Assert.Null(Save("1", "", "1", Alloc("3", "2"), Alloc("1", "")));
            Assert.Equal("0001:10.000", Scalar(stock));
            string order = Save("1", "", "1", Alloc("3", "2"), Alloc("2.5", "2"));
            // Saved allocations of 3 and 2.5 leave 10 - 3 - 2.5 = 4.5 under 0001 and add one 0004
            // row per allocation.
            Assert.Equal("0001:4.500,0004:3.000,0004:2.500", Scalar(stock));
            // The header is set to DocStatus 7 directly, before an update with status 9 and no
            // rows.
            TestDb.Sql("UPDATE PTRSALESHEADER SET DocStatus = '7' WHERE DocNo = '" + order + "'");
            Assert.Equal(order, Save("2", order, "9"));
            // That update removes the reserved rows and restores the full 10 under 0001.
            Assert.Equal("0001:10.000", Scalar(stock));
        }

        [Fact]
        public void GenerateDoc_FillsTheHeaderFromEachSourceTable_AndReportsAGenerationThatFails()
        {
            string sales = Trans("PTRSALESHEADER", "PTRSALESITEMS", "SO"), fin = Trans("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV");
            string docNo = SaveSales(sales, "1", "", Item("", "", "I", "M1", "2"), Item("", "", "I", "M2", "1")), map = "('" + fin + "','JV','" + sales + "','SO',";
            // Seeds the finance counter and maps JV from SO: header IntDocRef from DocNo, header
            // Notes from item Material, and item Notes and AmountDebet from Material and Amount.
            TestDb.Sql("INSERT IGNORE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PTRFINANCEHEAD', 'DocNo', '00000000'); INSERT INTO PCMBSDOCREFITEM VALUES " + map + "'PTRFINANCEHEAD','PTRSALESHEADER','IntDocRef','DocNo'), " + map + "'PTRFINANCEHEAD','PTRSALESITEMS','Notes','Material'), " + map + "'PTRFINANCEITEM','PTRSALESITEMS','Notes','Material'), " + map + "'PTRFINANCEITEM','PTRSALESITEMS','AmountDebet','Amount'); INSERT IGNORE INTO SDATATABLEFIELD VALUES ('PTRFINANCEHEAD','DocNo','0'), ('PTRFINANCEHEAD','DocType','0'), ('PTRFINANCEHEAD','DocDate','0'), ('PTRFINANCEHEAD','DocStatus','0'), ('PTRFINANCEHEAD','IntDocRef','0'), ('PTRFINANCEHEAD','DocTypeRef','0'), ('PTRFINANCEHEAD','Notes','0'), ('PTRFINANCEITEM','DocNo','0'), ('PTRFINANCEITEM','DocItemID','0'), ('PTRFINANCEITEM','Notes','0'), ('PTRFINANCEITEM','AmountDebet','1')");

            Assert.True(new Logistic().GenerateDoc(fin, "JV", "", sales, "SO", docNo, token).success);
            // The header is dated today with DocStatus 1 and Notes M1, the first sales item's
            // Material. The items debit 200.00 and 100.00 from quantities 2 and 1.
            Assert.Equal("JV:" + System.DateTime.Now.ToString("yyyyMMdd") + ":1:M1|M1:200.00,M2:100.00", Scalar("SELECT CONCAT(h.DocType, ':', h.DocDate, ':', h.DocStatus, ':', h.Notes, '|', GROUP_CONCAT(i.Notes, ':', i.AmountDebet ORDER BY i.DocItemID)) FROM PTRFINANCEHEAD h JOIN PTRFINANCEITEM i ON i.DocNo = h.DocNo WHERE h.IntDocRef = '" + docNo + "' GROUP BY h.DocNo"));
            // An unknown target doc type makes GenerateDoc throw rather than return a failure.
            Assert.ThrowsAny<System.Exception>(() => new Logistic().GenerateDoc(fin, "XX", "", sales, "SO", docNo, token));
        }

        [Fact]
        public void MassPosting_LogsItsRunUnderTheNextFreeID_AfterAGapInTheRunIDs()
        {
            int max = int.Parse(Scalar("SELECT COALESCE(MAX(ID), 0) FROM CFILOMASSPOSTLOGHEADER"));
            // Leaves ID max + 1 free and puts a Started run at max + 2.
            TestDb.Sql("INSERT INTO CFILOMASSPOSTLOGHEADER (ID, TableName, Status) VALUES (" + (max + 2) + ", 'PTRFINANCEHEAD', 'Started')");
            Assert.True(new Logistic().MassPosting("PTRFINANCEHEAD", "", "[]", "", "2", token).success);
            // The new run is logged as Finish above the Started row, not in the gap at max + 1.
            // Only these two rows lie above max.
            Assert.Equal("Started,Finish", Scalar("SELECT GROUP_CONCAT(Status ORDER BY ID) FROM CFILOMASSPOSTLOGHEADER WHERE ID > " + max));
            // Both rows are removed again, since other mass posting tests read the finished run
            // with the highest ID.
            TestDb.Sql("DELETE FROM CFILOMASSPOSTLOGHEADER WHERE ID > " + max);
        }
    }
}

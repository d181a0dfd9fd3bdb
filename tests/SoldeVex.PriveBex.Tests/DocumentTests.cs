using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    /// <summary>Logistic, Cyrorio and Finance document jobs.</summary>
    public class DocumentTests
    {
        private readonly string token = AuthenticationTests.Login();

        static DocumentTests()
        {
            TestDb.Sql("INSERT IGNORE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PTRSALESHEADER', 'DocNo', '00000000'), ('PTRFINANCEHEAD', 'DocNo', '00000000'), ('PTRMATMOVHEAD', 'DocNo', '00000000'), ('PCMBSPROCRUNDETAIL', 'ProcessID', '00000000')");
        }

        /// <summary>
        /// Trans type trans (a new one when null; the code has rules of its own for FIN, SLS, MTR
        /// and MTRI) with header table head and item table items for doc type docType.
        /// </summary>
        private static string TransType(string head, string items, string docType, string trans = null)
        {
            trans = trans ?? TestDb.Unique("T");
            TestDb.Sql("INSERT IGNORE INTO PCMBSTRANSHEADER VALUES ('" + trans + "', '" + head + "'); INSERT IGNORE INTO PCMBSTRANSTYPE (TransType) VALUES ('" + trans + "'); INSERT IGNORE INTO PCMBSTRANSLIST VALUES ('" + trans + "', '" + docType + "', '" + items + "', 1)");
            return trans;
        }

        private static string Scalar(string sql)
        {
            return TestDb.Sql(sql).Single().Values.First().ToString();
        }

        private string SaveSales(string trans, string items, string action = "1", string docNo = "")
        {
            string header = "[{\"DocNo\":\"" + docNo + "\",\"DocType\":\"SO\",\"DocDate\":\"20240105\",\"DocStatus\":\"1\",\"ExternalID\":\"\",\"InternalID\":\"\",\"ProcessID\":\"\",\"CompanyID\":\"C1\",\"IntDocRef\":\"\",\"DocTypeRef\":\"\",\"CreateBy\":\"\"}]";
            var result = new Logistic().SaveTableDoc(trans, "SO", header, "[" + items + "]", action, token);
            return result.success ? (string)result.data : null;
        }

        private static string Item(string docNo, string id, string flag, string material, string qty)
        {
            return "{\"PTRSALESITEMS\":{\"DocNo\":\"" + docNo + "\",\"DocItemID\":\"" + id + "\",\"FlagCrud\":\"" + flag + "\",\"Material\":\"" + material + "\",\"Quantity\":\"" + qty + "\",\"NetAmount\":\"" + qty + "00\",\"Amount\":\"" + qty + "00\",\"TaxType\":\"2\",\"Status\":\"1\"}}";
        }

        [Fact]
        public void SaveTableDoc_NumbersTheDocument_ThenUpdatesAndDeletesIt()
        {
            Assert.All(new[] { new Logistic().HelloWorld(), new Cyrorio().HelloWorld(), new Finance().HelloWorld() }, h => Assert.Equal("Hello World", h));
            string trans = TransType("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            long before = long.Parse(Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'"));

            string docNo = SaveSales(trans, Item("", "", "I", "M1", "2") + "," + Item("", "", "I", "M2", "1"));
            Assert.Equal((before + 1).ToString("00000000"), docNo);
            var head = TestDb.Sql("SELECT * FROM PTRSALESHEADER WHERE DocNo = '" + docNo + "'").Single();
            Assert.Equal("SO/20240105/", head["ExternalID"].ToString().Substring(0, 12));
            Assert.StartsWith("SO20240105", head["InternalID"].ToString());
            Assert.Equal(docNo, Scalar("SELECT CurrentID FROM PCMBSTRANSTYPE WHERE TransType = '" + trans + "'"));
            Assert.Equal(docNo, Scalar("SELECT DocumentID FROM PCMBSPROCRUNDETAIL WHERE ProcessID = '" + head["ProcessID"] + "' AND Sequence = 1"));
            Assert.Equal("1,2", Scalar("SELECT GROUP_CONCAT(DocItemID ORDER BY DocItemID) FROM PTRSALESITEMS WHERE DocNo = '" + docNo + "'"));

            Assert.Equal(docNo, SaveSales(trans, Item(docNo, "1", "U", "M1", "7") + "," + Item(docNo, "2", "D", "M2", "1") + "," + Item("", "", "I", "M3", "1"), "2", docNo));
            Assert.Equal("1:7.000,3:1.000", Scalar("SELECT GROUP_CONCAT(DocItemID, ':', Quantity ORDER BY DocItemID) FROM PTRSALESITEMS WHERE DocNo = '" + docNo + "'"));

            Assert.Equal("", SaveSales(trans, Item(docNo, "1", "D", "M1", "7") + "," + Item(docNo, "3", "D", "M3", "1"), "3", docNo));
            Assert.Empty(TestDb.Sql("SELECT DocNo FROM PTRSALESHEADER WHERE DocNo = '" + docNo + "' UNION ALL SELECT DocNo FROM PTRSALESITEMS WHERE DocNo = '" + docNo + "'"));
        }

        [Fact]
        public void SaveTableDoc_RollsBackTheDocumentWhenADetailRowFails()
        {
            string trans = TransType("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            string before = Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'");
            Assert.Null(SaveSales(trans, Item("", "", "I", "M1", "x")));
            Assert.Equal(before, Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRSALESHEADER'"));
            Assert.Empty(TestDb.Sql("SELECT * FROM PTRSALESHEADER WHERE DocNo = '" + (long.Parse(before) + 1).ToString("00000000") + "'"));
            // An unknown trans type saves nothing and gives no number.
            Assert.Equal("", SaveSales(TestDb.Unique("T"), Item("", "", "I", "M1", "1")));
        }

        [Fact]
        public void GetReferenceDoc_MapsTheReferenceOntoTheTarget_WithTaxLines()
        {
            string sales = TransType("PTRSALESHEADER", "PTRSALESITEMS", "SO", "SLS");
            string fin = TransType("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV", "FIN");
            string docNo = SaveSales(sales, Item("", "", "I", "M1", "10") + "," + Item("", "", "I", "M2", "5"));
            TestDb.Sql("INSERT IGNORE INTO PCMBSDOCREFITEM VALUES ('" + fin + "','JV','" + sales + "','SO','PTRFINANCEHEAD','PTRSALESHEADER','IntDocRef','DocNo'), ('" + fin + "','JV','" + sales + "','SO','PTRFINANCEITEM','PTRSALESITEMS','Notes','Material'), ('" + fin + "','JV','" + sales + "','SO','PTRFINANCEITEM','PTRSALESITEMS','AmountDebet','Amount'), ('" + sales + "','SO','" + sales + "','SO','PTRSALESITEMS','PTRSALESITEMS','Material','Material')");
            TestDb.Sql("INSERT IGNORE INTO PCMFILODEFAULTACCREF VALUES ('TAX', '2100', 'TX', 'K'), ('AR', '1100', 'AR', 'D')");

            var refDoc = JObject.Parse((string)new Cyrorio().GetReferenceDoc(fin, "JV", sales, "SO", docNo).data);
            Assert.Equal(docNo, (string)refDoc["Header"]["IntDocRef"]);
            Assert.Equal(1500m, (decimal)refDoc["Header"]["TotSalesRef"]);
            var items = refDoc["Items"].ToList();
            Assert.Equal(4, items.Count);
            Assert.Equal(100m, (decimal)items[0]["AmountCredit"]);
            Assert.Equal("2100", (string)items[0]["GLAccountID"]);
            Assert.Equal("M2", (string)items[3]["Notes"]);
            Assert.Equal("2", (string)items[3]["DocItemRef"]);

            var sameType = JObject.Parse((string)new Finance().GetReferenceDocNew(sales, "SO", sales, "SO", docNo, "").data);
            Assert.Equal(new[] { "M1", "M2" }, sameType["Items"].Select(i => (string)i["Material"]));
            Assert.Equal("", (string)sameType["Items"][0]["DocNo"]);
        }

        [Fact]
        public void MaintainAccountingPeriodControl_AddsChangesAndRemovesTheCompanyRow()
        {
            string company = TestDb.Unique("C");
            Assert.True(new Cyrorio().MaintainAccountingPeriodControl(company, "01", "2024", "1", "O", token).success);
            Assert.True(new Finance().MaintainAccountingPeriodControl(company, "02", "2024", "2", "C1", token).success);
            Assert.Equal("2024/02/C1", Scalar("SELECT CONCAT(FiscalYear, '/', FiscalPeriod, '/', Status) FROM PTRACCCONTROL WHERE CompanyID = '" + company + "'"));
            Assert.False(new Cyrorio().MaintainAccountingPeriodControl(company, "02", "2024", "1", "O", token).success);
            Assert.False(new Cyrorio().MaintainAccountingPeriodControl(company, "02", "2024", "", "O", token).success);
            Assert.True(new Finance().MaintainAccountingPeriodControl(company, "", "", "3", "", token).success);
            Assert.Empty(TestDb.Sql("SELECT * FROM PTRACCCONTROL WHERE CompanyID = '" + company + "'"));
        }

        [Fact]
        public void MassPosting_PostsDocumentsOfTheOpenPeriod_AndLogsThePeriodAndStatusRefusals()
        {
            string fin = TransType("PTRFINANCEHEAD", "PTRFINANCEITEM", "JV");
            string company = TestDb.Unique("C");
            string open = TestDb.Unique("D"), other = TestDb.Unique("D");
            TestDb.Sql("INSERT INTO PTRFINANCEHEAD (DocNo, DocType, DocStatus, CompanyID, PostingDate, IntDocRef, DocTypeRef) VALUES ('" + open + "', 'JV', '2', '" + company + "', '20240115', '', ''), ('" + other + "', 'JV', '2', '" + company + "', '20240215', '', '')");
            TestDb.Sql("INSERT INTO PTRACCCONTROL (CompanyID, FiscalYear, FiscalPeriod, Status) VALUES ('" + company + "', '2024', '01', 'O')");
            string batch = "[{\"DocNo\":\"" + open + "\",\"DocType\":\"JV\"},{\"DocNo\":\"" + other + "\",\"DocType\":\"JV\"}]";

            Assert.True(new Logistic().MassPosting("PTRFINANCEHEAD", fin, batch, "", "2", token).success);
            int run = int.Parse(Scalar("SELECT MAX(ID) FROM CFILOMASSPOSTLOGHEADER"));
            Assert.Equal("Finish", Scalar("SELECT Status FROM CFILOMASSPOSTLOGHEADER WHERE ID = " + run));
            Assert.Equal("9", Scalar("SELECT DocStatus FROM PTRFINANCEHEAD WHERE DocNo = '" + open + "'"));
            Assert.Equal("2", Scalar("SELECT DocStatus FROM PTRFINANCEHEAD WHERE DocNo = '" + other + "'"));
            Assert.Equal("1", Scalar("SELECT Status FROM CFILOMASSPOSTLOGDETAIL WHERE ID = " + run + " AND DocNo = '" + open + "'"));
            Assert.Equal("2:The posting date is outside the open accounting period", Scalar("SELECT CONCAT(Status, ':', Notes) FROM CFILOMASSPOSTLOGDETAIL WHERE ID = " + run + " AND DocNo = '" + other + "'"));

            TestDb.Sql("UPDATE PTRACCCONTROL SET Status = 'C1' WHERE CompanyID = '" + company + "'");
            Assert.True(new Cyrorio().MassPosting("PTRFINANCEHEAD", fin, batch, "", "2", token).success);
            Assert.Equal("2:The accounting period is closed for posting", Scalar("SELECT CONCAT(Status, ':', Notes) FROM CFILOMASSPOSTLOGDETAIL WHERE ID = " + (run + 1) + " AND DocNo = '" + open + "'"));
        }

        [Fact]
        public void GenerateDoc_SavesTheTargetDocumentBuiltFromTheReference()
        {
            string sales = TransType("PTRSALESHEADER", "PTRSALESITEMS", "SO");
            TestDb.Sql("INSERT INTO PCMBSTRANSLIST VALUES ('" + sales + "', 'DO', 'PTRSALESITEMS', 1)");
            string docNo = SaveSales(sales, Item("", "", "I", "M1", "3"));
            TestDb.Sql("INSERT INTO PCMBSDOCREFITEM VALUES ('" + sales + "','DO','" + sales + "','SO','PTRSALESHEADER','PTRSALESHEADER','IntDocRef','DocNo'), ('" + sales + "','DO','" + sales + "','SO','PTRSALESHEADER','PTRSALESHEADER','DocTypeRef','DocType'), ('" + sales + "','DO','" + sales + "','SO','PTRSALESITEMS','PTRSALESITEMS','Material','Material')");
            TestDb.Sql("INSERT IGNORE INTO SDATATABLEFIELD VALUES ('PTRSALESHEADER','DocNo','0'), ('PTRSALESHEADER','DocType','1'), ('PTRSALESHEADER','DocStatus','1'), ('PTRSALESHEADER','IntDocRef','0'), ('PTRSALESHEADER','DocTypeRef','0'), ('PTRSALESITEMS','DocNo','0'), ('PTRSALESITEMS','DocItemID','0'), ('PTRSALESITEMS','Material','0'), ('PTRSALESITEMS','Quantity','1')");

            Assert.True(new Logistic().GenerateDoc(sales, "DO", "", sales, "SO", docNo, token).success);
            var made = TestDb.Sql("SELECT h.DocNo, h.DocStatus, i.Material, i.Quantity FROM PTRSALESHEADER h JOIN PTRSALESITEMS i ON i.DocNo = h.DocNo WHERE h.IntDocRef = '" + docNo + "' AND h.DocType = 'DO'").Single();
            Assert.Equal("1", made["DocStatus"]);
            Assert.Equal("M1", made["Material"]);
            Assert.Equal(0m, made["Quantity"]);
        }

        [Fact]
        public void MaterialDocuments_MoveFreeStock_AndRollBackAnOverIssue()
        {
            string mtr = TransType("PTRMATMOVHEAD", "PTRMATMOVITEM", "GR", "MTR");
            string mtri = TransType("PTRMATMOVHEAD", "PTRMATMOVITEM", "INTR", "MTRI");
            string material = TestDb.Unique("M");
            TestDb.Sql("INSERT INTO PMDMAT0001 (MaterialID, MAP) VALUES ('" + material + "', 2.50)");
            string item = "[{\"PTRMATMOVITEM\":{\"DocNo\":\"\",\"DocItemID\":\"\",\"FlagCrud\":\"I\",\"CompanyID\":\"C1\",\"MaterialID\":\"" + material + "\",\"Quantity\":\"{0}\",\"FlowType\":\"{1}\"}}]";
            string header = "[{\"DocNo\":\"\",\"DocStatus\":\"1\",\"CompanyID\":\"C1\",\"Warehouse\":\"W1\",\"SendWarehouse\":\"W1\",\"ReceiverWarehouse\":\"W2\",\"IntDocRef\":\"\",\"DocTypeRef\":\"\"}]";
            var logistic = new Logistic();

            Assert.True(logistic.SaveTableDoc(mtr, "GR", header, item.Replace("{0}", "10").Replace("{1}", "RCPT"), "1", token).success);
            var issue = logistic.SaveTableDoc(mtr, "GR", header, item.Replace("{0}", "11").Replace("{1}", "ISSU"), "1", token);
            Assert.False(issue.success);
            Assert.True(logistic.SaveTableDoc(mtri, "INTR", header, item.Replace("{0}", "4").Replace("{1}", ""), "1", token).success);
            Assert.Equal("W1:6.000:15.00,W2:4.000:10.00", Scalar("SELECT GROUP_CONCAT(Warehouse, ':', Qty, ':', TotalValuation ORDER BY Warehouse) FROM PMDMAT0004 WHERE MaterialID = '" + material + "' AND StockStatus = '0001'"));
        }
    }
}

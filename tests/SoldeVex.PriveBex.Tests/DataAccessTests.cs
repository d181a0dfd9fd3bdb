/*
 * Checks the data access layer on the tables TDATAACCESS and TNUMBERED: filtered reads through
 * IDatabase.GetData, batched saves through SolreraDataTable, explicit transactions on
 * DatabaseBase, raw statements through DbAccess, and numbered inserts through InsertData. Rows are
 * keyed by TestDb.Unique values, so tests can share TDATAACCESS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class DataAccessTests
    {
        private const string Table = "TDATAACCESS";

        /// <summary>
        /// Runs once, before the class's first test, so the table exists for every test.
        /// </summary>
        static DataAccessTests()
        {
            TestDb.Sql("CREATE TABLE IF NOT EXISTS TDATAACCESS (ID VARCHAR(20) NOT NULL PRIMARY KEY, Name VARCHAR(50), StartDate VARCHAR(8), EndDate VARCHAR(8), Amount DECIMAL(18,2))");
        }

        private static List<WhereClause> Where(string field, WhereClauseOperator op, object value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = op, TargetValue = value } };
        }

        private static Dictionary<string, object> Row(string id)
        {
            // Reads through a new database object on each call, so it sees only committed rows; it
            // returns null when the ID is absent.
            return DatabaseFactory.Create().GetData(Table, Where("ID", WhereClauseOperator.Equal, id)).SingleOrDefault();
        }

        [Fact]
        public void GetData_DatePairSelectsRowsValidOnTheDate_AndRowsAreCaseInsensitive()
        {
            string name = TestDb.Unique("N");
            // Row 1 is valid in one closed year, and row 2 from the next year on, with a NULL
            // Amount.
            TestDb.Sql("INSERT INTO TDATAACCESS (ID, Name, StartDate, EndDate, Amount) VALUES ('" + name + "1', '" + name + "', '20200101', '20201231', 1.50), ('" + name + "2', '" + name + "', '20210101', '99991231', NULL)");
            IDatabase db = DatabaseFactory.Create();

            var where = Where("Name", WhereClauseOperator.Equal, name);
            where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = "20200615" });
            where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = "20200615" });
            var valid = db.GetData(Table, where).Single();
            // Keys of returned rows ignore case: id and AMOUNT find ID and Amount.
            Assert.Equal(name + "1", valid["id"]);
            Assert.Equal(1.50m, (decimal)valid["AMOUNT"]);
            Assert.Equal("20200101", valid["StartDate"] as string);

            // The where clauses are combined with AND, and the field list limits the returned
            // columns.
            var other = db.GetData(Table, new[] { "ID", "Amount" }, Where("Name", WhereClauseOperator.Equal, name).Concat(Where("ID", WhereClauseOperator.NotEqual, name + "1"))).Single();
            // A NULL column comes back as DBNull.Value, whose ToString is empty.
            Assert.Equal(DBNull.Value, other["Amount"]);
            Assert.Equal("", other["Amount"].ToString());

            // An empty where list reads the whole table.
            Assert.True(db.GetData(Table, new List<WhereClause>()).Count() >= 2);
            // An aggregate over no rows still returns one row, holding DBNull.
            var none = db.GetData(Table, new[] { "MAX(Amount) AS Amount" }, Where("Name", WhereClauseOperator.Equal, "nobody")).Single();
            Assert.Equal(DBNull.Value, none["Amount"]);
        }

        [Fact]
        public void SolreraDataTable_DeletesThenUpdatesThenInserts_ByKey()
        {
            string id = TestDb.Unique("T");
            IDatabase db = DatabaseFactory.Create();
            // FieldStructure gives the save the column types, so the text "12.5" is stored as the
            // decimal 12.5. Field names match regardless of case, and the extra FlagCrud key does
            // not break the insert.
            var table = new SolreraDataTable(db, Table) { FieldStructure = db.GetTableStructure(Table).ToList() };
            table.NewDataRows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "id", id + "A" }, { "NAME", "first" }, { "Amount", "12.5" }, { "FlagCrud", "I" } },
                new Dictionary<string, object> { { "ID", id + "B" }, { "Name", "second" }, { "Amount", 3.25m } }
            };
            table.Save();
            Assert.Equal(12.5m, (decimal)Row(id + "A")["Amount"]);

            var changed = Row(id + "A");
            changed["Name"] = "changed";
            // One save runs the deletes, then the updates, then the inserts. Re-inserting B works
            // only because its old row is deleted first, since ID is the primary key.
            table = new SolreraDataTable(db, Table)
            {
                UpdateDataRows = new List<Dictionary<string, object>> { changed },
                DeleteDataRows = new List<Dictionary<string, object>> { Row(id + "B") },
                NewDataRows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", id + "B" }, { "Name", "again" } } }
            };
            table.Save();
            Assert.Equal("changed", Row(id + "A")["Name"]);
            Assert.Equal("again", Row(id + "B")["Name"]);

            var fields = new List<SolreraDataField> { new SolreraDataField { FieldName = "Name", FieldDataType = DataType.String, DataValue = "updated" } };
            // UpdateData changes only the given fields of the rows that match the where list.
            db.UpdateData(Table, fields, Where("ID", WhereClauseOperator.Equal, id + "A"));
            Assert.Equal("updated", Row(id + "A")["Name"]);
        }

        [Fact]
        public void Transaction_ReadsItsOwnWrites_AndRollsBack()
        {
            string id = TestDb.Unique("R");
            var db = (DatabaseBase)DatabaseFactory.Create();
            db.EnableTransaction = true;
            // With EnableTransaction set, SaveNonCommit runs inside the transaction begun on
            // db.Database.
            db.Database.BeginTransaction(IsolationLevel.ReadUncommitted);
            var table = new SolreraDataTable(db, Table) { NewDataRows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", id } } } };
            table.SaveNonCommit("");
            // Inside the transaction, db sees its own insert, while Row, through another database
            // object, does not.
            Assert.Single(db.GetData(Table, Where("ID", WhereClauseOperator.Equal, id)));
            Assert.Null(Row(id));
            db.Database.RollBackTransaction();
            // A second rollback in a row does not throw.
            db.Database.RollBackTransaction();
            Assert.Null(Row(id));

            db.Database.BeginTransaction(IsolationLevel.ReadUncommitted);
            table.SaveNonCommit("");
            // Closing without a commit discards the insert.
            db.Database.CloseTransaction();
            Assert.Null(Row(id));

            db.Database.BeginTransaction(IsolationLevel.ReadUncommitted);
            table.SaveNonCommit("");
            // Only a commit before closing keeps the row.
            db.Database.CommitTransaction();
            db.Database.CloseTransaction();
            Assert.NotNull(Row(id));
        }

        [Fact]
        public void AmbientTransaction_IsNotJoined_AndLeavesNoTransactionOpen()
        {
            string id = TestDb.Unique("A");
            // The scope is disposed without Complete, yet the row stays: the save does not enlist
            // in the ambient transaction.
            using (new System.Transactions.TransactionScope())
            {
                new SolreraDataTable(DatabaseFactory.Create(), Table) { NewDataRows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", id } } } }.Save();
            }
            Assert.NotNull(Row(id));
            // No InnoDB transaction is left open on the server afterwards.
            Assert.Empty(TestDb.Sql("SELECT * FROM information_schema.INNODB_TRX"));
        }

        [Fact]
        public void DbAccess_RunsTSqlBatches_InRefAndOutForms()
        {
            string id = TestDb.Unique("D");
            TestDb.Sql("INSERT INTO TDATAACCESS (ID, Amount) VALUES ('" + id + "', 1)");
            var cfg = (DataConfigSection)System.Configuration.ConfigurationManager.GetSection("SolreraDataAccess");
            var access = new DbAccess(cfg.DatabaseType, cfg.Server, cfg.Database, cfg.User, cfg.Password);
            DbParameter[] none = new DbParameter[0];
            string message = "";

            // DbAccess accepts T-SQL text (DECLARE, + concatenation, RIGHT) and returns the
            // zero-padded value 00000042.
            var padded = access.ExecuteToDictionary(none, ref none, "DECLARE @a VARCHAR(8) = RIGHT(('0000000' + '42'),8) SELECT @a AS a ", ref message);
            Assert.Equal("00000042", padded.Single()["a"]);

            // The statement uses dbo., CONVERT and the string operand '2'; after both calls below,
            // Amount is 1 + 2 = 3.
            string update = "UPDATE dbo.TDATAACCESS SET Amount = Amount + '2' WHERE ID = '" + id + "' AND CONVERT(DECIMAL(18,0), Amount) < CONVERT(DECIMAL(18,0),'5')";
            access.ExecuteNonQuery(none, out DbParameter[] outNone, true, update, out string outMessage);
            var result = access.ExecuteToDictionary(none, out outNone, update, out outMessage);
            // An UPDATE run through ExecuteToDictionary returns no rows and an empty message.
            Assert.Empty(result);
            Assert.Equal("", outMessage);
            Assert.Equal(3m, (decimal)Row(id)["Amount"]);

            // A failing query does not throw here; the error text, which names the table, comes
            // back in outMessage.
            access.ExecuteToDictionary(none, out outNone, "SELECT * FROM NOSUCHTABLE WITH (NOLOCK)", out outMessage);
            Assert.Contains("nosuchtable", outMessage.ToLowerInvariant());
        }

        [Fact]
        public void InsertData_NumbersNewRows_UpdatesExistingOnes_AndSimulates()
        {
            string token = AuthenticationTests.Login();
            string table = "TNUMBERED";
            TestDb.Sql("CREATE TABLE IF NOT EXISTS TNUMBERED (DocNo VARCHAR(10) NOT NULL PRIMARY KEY, Name VARCHAR(50), CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14))");
            // The table is emptied and the counter reset so numbering starts from the same value
            // on every run.
            TestDb.Sql("DELETE FROM TNUMBERED");
            TestDb.Sql("REPLACE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('TNUMBERED', 'DocNo', '0099')");
            var message = new Core.Application.Message.SolreraMessage();

            // An empty DocNo draws the next number: counter 0099 gives 0100, and the counter is
            // stored as 0100.
            var saved = Data.Element.InsertData.Instance.SaveTableData(table, new[] { new Dictionary<string, object> { { "DocNo", "" }, { "Name", "a" } } }, ActionSave.Insert, false, false, token, ref message).ToList();
            Assert.Equal("0100", saved.Single().First().Value);
            Assert.Equal("0100", TestDb.Sql("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'TNUMBERED'")[0]["CurrentID"]);

            // With ActionSave.Default, a row whose DocNo exists is updated and a row without DocNo
            // is inserted as 0101; the empty CreateBy does not blank the stored creator.
            Data.Element.InsertData.Instance.SaveTableData(table, new[]
            {
                new Dictionary<string, object> { { "DocNo", "0100" }, { "Name", "changed" }, { "CreateBy", "" } },
                new Dictionary<string, object> { { "Name", "b" } }
            }, ActionSave.Default, token, ref message);
            var rows = TestDb.Sql("SELECT * FROM TNUMBERED ORDER BY DocNo");
            Assert.Equal(new[] { "changed", "b" }, rows.Select(r => r["Name"].ToString()));
            Assert.NotEqual("", rows[0]["CreateBy"].ToString());
            Assert.Equal("0101", rows[1]["DocNo"]);

            // Setting the second flag to true only simulates the save: no third row appears.
            Data.Element.InsertData.Instance.SaveTableData(table, new[] { new Dictionary<string, object> { { "Name", "c" } } }, ActionSave.Insert, false, true, token, ref message);
            Assert.Equal(2, TestDb.Sql("SELECT * FROM TNUMBERED").Count);

            // Inserting an existing DocNo with ActionSave.Insert reports an error in message
            // instead of updating the row.
            Data.Element.InsertData.Instance.SaveTableData(table, new[] { new Dictionary<string, object> { { "DocNo", "0100" } } }, ActionSave.Insert, false, false, token, ref message);
            Assert.Equal(Core.Application.Message.MessageType.Error, message.type);
        }
    }
}

/*
 * Appraisal maintenance over four tables that share one key built by the Performance helpers.
 * GetPMSDataField describes table structures and flags key columns. saveData works inside one
 * ReadCommitted transaction: it assigns a HeaderSequence when none is given, stamps the header
 * onto PHRPA0048 rows and the key plus period onto child rows, then deletes the saved child rows.
 * It then numbers the sequences, inserts or updates, and commits, and any exception rolls the
 * whole save back. deletePerformanceData removes child rows before the header in one transaction,
 * and getListTableRef lists headers newest first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SoldeVex.PriveBex.Business.PMS;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Appraisal forms (PMS): the fields of their tables, saving, listing and deleting an
    /// appraisal (header PHRPA0048 with its rows in PHRPA0049, PHRPA0049A and PHRPA0051).
    /// </summary>
    public class PerformanceSvc
    {
        /// <summary>
        /// The fields of the tables named in _param (separated by commas). data = {table:
        /// [{FieldName, DataType, IsKey}]}.
        /// </summary>
        public SolreraResult GetPMSDataField(string _param)
        {
            SolreraResult result = new SolreraResult();
            IDatabase db = DatabaseFactory.Create();
            var tables = new Dictionary<string, object>();
            // Names are trimmed and empty entries dropped, so null or blank input gives an empty
            // object and "a, ,b" reads tables a and b.
            foreach (string table in (_param ?? "").Split(',').Select(t => t.Trim()).Where(t => t != ""))
            {
                // Key names are collected first so that each structure field can be flagged IsKey
                // by its name.
                var keys = db.GetTableKey(table).Select(k => k.FieldName).ToList();
                var fields = db.GetTableStructure(table)
                    .Select(f => new Dictionary<string, object> { { "FieldName", f.FieldName }, { "DataType", f.DataType }, { "IsKey", keys.Contains(f.FieldName) } }).ToList();
                // An empty structure counts as a missing table. The first such table ends the call
                // as an error, and earlier tables are not returned.
                if (fields.Count == 0)
                {
                    result.message = new SolreraMessage { type = MessageType.Error, text = "Table " + table + " does not exist." };
                    return result;
                }
                // A table named twice overwrites its own entry.
                tables[table] = fields;
            }
            result.data = JSONHelper.objectToJson(tables);
            result.success = true;
            return result;
        }

        /// <summary>
        /// Saves one appraisal in one transaction. The header (EmployeeID, AppraisalType, StartDate,
        /// EndDate, HeaderSequence: blank for a new appraisal, which gets the next one) fills every
        /// PA0048 row (the header alone is the row when none is given), which updates the saved
        /// header (fields not given stay) or adds it; the KPI, sub-KPI and qualification rows given
        /// replace those saved, with the header's key and period and blank sequences numbered on.
        /// data = {table: saved rows}.
        /// </summary>
        public SolreraResult saveData(Dictionary<string, object> header, IEnumerable<Dictionary<string, object>> PA0048, IEnumerable<Dictionary<string, object>> PA0049, IEnumerable<Dictionary<string, object>> PA0049A, IEnumerable<Dictionary<string, object>> PA0051, string Token)
        {
            SolreraResult result = new SolreraResult();
            // The cast reaches the Database object that holds the transaction. Every read and
            // SaveNonCommit below uses this same db so that they run inside it.
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                UserData user = UserData.GetByToken(Token);
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var head = Performance.Row(header);
                db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                // A blank HeaderSequence becomes one more than the highest saved for the same
                // EmployeeID and AppraisalType; for example, saved sequences 1 and 3 give 4.
                if (Performance.Blank(head, "HeaderSequence"))
                    head["HeaderSequence"] = Performance.MaxOf(db, "PHRPA0048", "HeaderSequence", Performance.Row(null, "EmployeeID", Performance.Value(head, "EmployeeID"), "AppraisalType", Performance.Value(head, "AppraisalType"))) + 1;
                // The key is taken after the sequence is set, so a new appraisal's key already
                // includes it.
                var key = Performance.AppraisalKeyOf(head);
                // exists decides between update and insert for the header only; child rows are
                // always deleted and inserted again.
                bool exists = db.GetData("PHRPA0048", Performance.Where(key)).Any();
                // period is the key plus StartDate and EndDate, and it is stamped onto every child
                // row.
                var period = Performance.Row(key, "StartDate", Performance.Value(head, "StartDate"), "EndDate", Performance.Value(head, "EndDate"));

                var rows48 = Performance.Rows(PA0048);
                // With no PA0048 rows given, one empty row is added so the header is still written
                // from head alone.
                if (rows48.Count == 0) rows48.Add(Performance.Row(null));
                var tables = new Dictionary<string, List<Dictionary<string, object>>>
                {
                    { "PHRPA0048", rows48 }, { "PHRPA0049", Performance.Rows(PA0049) }, { "PHRPA0049A", Performance.Rows(PA0049A) }, { "PHRPA0051", Performance.Rows(PA0051) }
                };
                foreach (var table in tables)
                {
                    foreach (var row in table.Value)
                    {
                        // Header values overwrite conflicting fields in the header rows. Key and
                        // period overwrite those in the child rows, so no row can point at another
                        // appraisal.
                        foreach (var field in table.Key == "PHRPA0048" ? head : period)
                            row[field.Key] = field.Value;
                        row["ChangeBy"] = user.UserName;
                        row["ChangeDate"] = now;
                        // An existing header skips CreateBy and CreateDate, so the update does not
                        // carry them.
                        if (exists && table.Key == "PHRPA0048") continue;
                        row["CreateBy"] = user.UserName;
                        row["CreateDate"] = now;
                    }
                    // Saved child rows of the key are deleted before any insert, so rows left out
                    // of the request disappear. The header is never deleted here.
                    if (table.Key != "PHRPA0048") new SolreraDataTable(db, table.Key) { DeleteDataRows = db.GetData(table.Key, Performance.Where(key)).ToList() }.SaveNonCommit(Token);
                }
                // Numbering runs after stamping. KPISequence covers all KPI rows, and QualSequence
                // covers all qualification rows.
                Performance.Number(tables["PHRPA0049"], "KPISequence", r => 0);
                // Sub-KPI rows are grouped by their KPISequence text, and each group is numbered
                // as its own list.
                foreach (var kpi in tables["PHRPA0049A"].GroupBy(r => Performance.Value(r, "KPISequence").ToString()))
                    Performance.Number(kpi.ToList(), "SubKPISequence", r => 0);
                Performance.Number(tables["PHRPA0051"], "QualSequence", r => 0);
                foreach (var table in tables)
                {
                    bool update = exists && table.Key == "PHRPA0048";
                    // Only an existing header goes through UpdateDataRows. The other tables are
                    // inserted fresh, matching the deletion above.
                    new SolreraDataTable(db, table.Key) { NewDataRows = update ? null : table.Value, UpdateDataRows = update ? table.Value : null }.SaveNonCommit(Token);
                }
                // Nothing is committed until every table is saved. data returns the rows as
                // written, including stamped and numbered fields.
                db.Database.CommitTransaction();
                result.data = JSONHelper.objectToJson(tables);
                result.success = true;
            }
            catch (Exception ex)
            {
                // A failure at any step, including a failed insert, also undoes the deletions made
                // earlier in the transaction.
                db.Database.RollBackTransaction();
                result.message = Performance.Error(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
            finally
            {
                // CloseTransaction runs on every path, after either commit or rollback.
                db.Database.CloseTransaction();
            }
            return result;
        }

        /// <summary>The employee's appraisals of the type, the latest first.</summary>
        public SolreraResult getListTableRef(string _appraisal_type, string _empid)
        {
            SolreraResult result = new SolreraResult();
            // Rows are sorted by StartDate descending, then by HeaderSequence as a number through
            // Performance.Num, so sequence 10 comes before 9.
            var rows = DatabaseFactory.Create().GetData("PHRPA0048", Performance.Where(Performance.Row(null, "EmployeeID", _empid, "AppraisalType", _appraisal_type)))
                .OrderByDescending(r => r["StartDate"].ToString()).ThenByDescending(r => Performance.Num(r["HeaderSequence"])).ToList();
            result.data = JSONHelper.objectToJson(rows);
            // totalRecords equals the number of rows returned; there is no paging.
            result.totalRecords = rows.Count;
            result.success = true;
            return result;
        }

        /// <summary>Deletes the appraisal with its KPI, sub-KPI and qualification rows in one transaction.</summary>
        public SolreraResult deletePerformanceData(string EmpID, string Seq, string AppType, string StDate, string EnDate)
        {
            SolreraResult result = new SolreraResult();
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                // The key is EmpID, AppType and Seq. The dates are used only to confirm that a
                // header with that period exists.
                var key = Performance.Key(EmpID, AppType, Seq);
                db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                // The existence check runs inside the transaction, and the early return still
                // passes through finally.
                if (!db.GetData("PHRPA0048", Performance.Where(Performance.Row(key, "StartDate", StDate, "EndDate", EnDate))).Any())
                {
                    result.message = Performance.Error("Appraisal " + Seq + " of type " + AppType + " of employee " + EmpID + " from " + StDate + " to " + EnDate + " does not exist.");
                    return result;
                }
                // Child rows go first and the header last. Each table's rows are fetched by key
                // alone, so every row of the appraisal is deleted whatever its dates.
                foreach (string table in new[] { "PHRPA0049A", "PHRPA0049", "PHRPA0051", "PHRPA0048" })
                    new SolreraDataTable(db, table) { DeleteDataRows = db.GetData(table, Performance.Where(key)).ToList() }.SaveNonCommit("");
                db.Database.CommitTransaction();
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Performance.Error(ex.Message);
            }
            finally
            {
                db.Database.CloseTransaction();
            }
            return result;
        }
    }
}

/*
 * Saves rows of one table inside a single database transaction. Each row is sorted into the
 * table's new, changed or deleted rows and stamped with the session user and the current time. A
 * new row with a blank numbering field gets the next value of the table's counter in
 * PCMBSENTERPRISENUMBERDOC. That counter is written back once, after the rows are saved and before
 * the commit, so a rollback undoes it along with the rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>Saves rows of master-data tables, numbering new rows and stamping who changed them.</summary>
    public partial class InsertData
    {
        private static readonly InsertData instance = new InsertData();

        public static InsertData Instance { get { return instance; } }

        public InsertData() { }

        public IEnumerable<Dictionary<string, object>> SaveTableData(string tableName, IEnumerable<Dictionary<string, object>> data, ActionSave action, string token, ref SolreraMessage message)
        {
            // Saves for real, and Insert does not delete the rows first.
            return SaveTableData(tableName, data, action, false, false, token, ref message);
        }

        /// <summary>
        /// Saves the rows in one transaction: Insert adds them (forceAction deletes them first),
        /// Update changes them and Delete removes them by the table's key; Default updates a row
        /// whose key exists and adds any other. A new row whose numbering field (the table's row in
        /// PCMBSENTERPRISENUMBERDOC) is blank gets the next number. simulate undoes everything.
        /// Returns one row per saved row, its number (or first key) first. Errors go to message.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> SaveTableData(string tableName, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, string token, ref SolreraMessage message)
        {
            var saved = new List<Dictionary<string, object>>();
            // The cast reaches Database, whose transaction calls surround every read and write
            // below.
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                UserData user = UserData.GetByToken(token);
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                var keys = db.GetTableKey(tableName).Select(k => k.FieldName).ToList();
                // No numbering row means new rows are stored with the numbers they carry.
                var numbering = db.GetData("PCMBSENTERPRISENUMBERDOC", Where("TableName", tableName)).FirstOrDefault();
                string numberField = numbering == null ? null : numbering["FieldName"].ToString();
                string current = numbering == null ? null : numbering["CurrentID"].ToString();
                var table = new SolreraDataTable(db, tableName)
                {
                    FieldStructure = db.GetTableStructure(tableName).ToList(),
                    NewDataRows = new List<Dictionary<string, object>>(),
                    UpdateDataRows = new List<Dictionary<string, object>>(),
                    DeleteDataRows = new List<Dictionary<string, object>>()
                };

                foreach (var given in data)
                {
                    var row = new Dictionary<string, object>(given, StringComparer.OrdinalIgnoreCase);
                    bool insert = action == ActionSave.Insert;
                    // Default looks the row up by every key field. A row lacking any key field is
                    // taken as new without a lookup, which also keeps row[k] from throwing.
                    if (action == ActionSave.Default)
                        insert = !keys.All(row.ContainsKey) || !db.GetData(tableName, keys.SelectMany(k => Where(k, row[k])).ToList()).Any();
                    // With forceAction an Insert row is queued for both delete and insert, so
                    // existing rows with its key are replaced.
                    if (action == ActionSave.Delete || (forceAction && action == ActionSave.Insert))
                        table.DeleteDataRows.Add(row);
                    if (insert)
                    {
                        if (numberField != null && (!row.ContainsKey(numberField) || string.IsNullOrWhiteSpace(row[numberField].ToString())))
                        {
                            // The counter keeps its width, e.g. "000123" becomes "000124". PadLeft
                            // never cuts, so "999" becomes "1000". Several new rows in one call
                            // take consecutive numbers from this local copy.
                            current = (long.Parse(current) + 1).ToString().PadLeft(current.Length, '0');
                            row[numberField] = current;
                        }
                        row["CreateBy"] = user.UserName;
                        row["CreateDate"] = now;
                    }
                    else
                    {
                        // An update must not overwrite the creation stamps already stored, so any
                        // the caller sent are dropped.
                        row.Remove("CreateBy");
                        row.Remove("CreateDate");
                    }
                    row["ChangeBy"] = user.UserName;
                    row["ChangeDate"] = now;
                    // Delete rows are neither added nor updated; they only carry the change
                    // stamps.
                    if (insert) table.NewDataRows.Add(row);
                    else if (action != ActionSave.Delete) table.UpdateDataRows.Add(row);

                    var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // The counter field, or else the first key, is copied in before the other
                    // values; the loop then sets every column of the row.
                    string first = numberField ?? keys.FirstOrDefault();
                    if (first != null && row.ContainsKey(first)) result[first] = row[first];
                    foreach (var item in row) result[item.Key] = item.Value;
                    saved.Add(result);
                }

                // Writes the queued deletes, updates and inserts without committing, so the
                // counter update and the commit or rollback below still cover them.
                table.SaveNonCommit(token);
                // The counter is written only when a number was handed out. The where clause
                // matches both the table and its numbering field.
                if (numbering != null && current != numbering["CurrentID"].ToString())
                {
                    var where = Where("TableName", tableName);
                    where.AddRange(Where("FieldName", numberField));
                    db.UpdateData("PCMBSENTERPRISENUMBERDOC", new List<SolreraDataField>
                    {
                        new SolreraDataField { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = current },
                        new SolreraDataField { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName },
                        new SolreraDataField { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = now }
                    }, where);
                }

                // simulate runs every write and check, then discards them.
                if (simulate) db.Database.RollBackTransaction();
                else db.Database.CommitTransaction();
            }
            catch (Exception ex)
            {
                db.Database.RollBackTransaction();
                message.type = MessageType.Error;
                message.text = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                // A failed save returns no rows, so callers cannot mistake numbers from the
                // rolled-back rows for stored ones.
                saved.Clear();
            }
            finally
            {
                db.Database.CloseTransaction();
            }
            return saved;
        }

        /// <summary>
        /// Returns a list of one clause, so callers can join conditions with AddRange.
        /// </summary>
        private static List<WhereClause> Where(string field, object value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>
    /// Uploads of Excel files into tables. The first row of a sheet names columns of the table, each
    /// further row is one row of it. Rows are checked against the table (unknown column, missing
    /// key, a ...Date column that is no yyyyMMdd date); a row whose key exists is updated, any other
    /// inserted, all in one transaction, stamped with the user and time. Rows with errors are never
    /// saved, the others only when no row had an error or forceAction is set; simulate undoes the
    /// writes but still counts them.
    /// </summary>
    public partial class UploadData
    {
        private const string FileCatalog = "PCMFILECATALOG";
        private static readonly string[] Stamps = { "CreateBy", "CreateDate", "ChangeBy", "ChangeDate" };
        private static readonly UploadData instance = new UploadData();

        public static UploadData Instance { get { return instance; } }

        public UploadResult UploadMDDataExecute(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message)
        {
            return Upload(tableName, tmpFilePath, Token, forceAction, simulate, ref message);
        }

        /// <summary>The initial payroll cumulation: as UploadMDDataExecute, into PHRPYINITCUMM when tableName is blank.</summary>
        public UploadResult UploadInitPayCumm(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message)
        {
            return Upload(string.IsNullOrWhiteSpace(tableName) ? "PHRPYINITCUMM" : tableName, tmpFilePath, Token, forceAction, simulate, ref message);
        }

        /// <summary>Every sheet into the table of its name, checked first and saved together.</summary>
        public UploadResult UploadMultiSheetMDDataExecute(string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message)
        {
            var result = new UploadResult { Simulate = simulate };
            try
            {
                UserData user = UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                IDatabase db = DatabaseFactory.Create();
                var batches = new List<(string Table, List<(int Row, Dictionary<string, object> Values)> Rows)>();
                using (var book = new XLWorkbook(tmpFilePath))
                    foreach (IXLWorksheet sheet in book.Worksheets)
                    {
                        var rows = ReadSheet(sheet);
                        result.TotalRows += rows.Count;
                        batches.Add((sheet.Name, CheckRows(db, sheet.Name, rows, result)));
                    }
                result.TableName = string.Join(",", batches.Select(b => b.Table));
                Save(batches, null, user, forceAction, simulate, result, ref message);
            }
            catch (Exception ex)
            {
                Fail(result, Text(ex), ref message);
            }
            return result;
        }

        /// <summary>
        /// The first sheet of the file into tableName. prepare may fill in or refuse (remove and
        /// report) rows before they are checked; rows matching clear are deleted before the save.
        /// </summary>
        public UploadResult Upload(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, ref SolreraMessage message,
            Action<List<(int Row, Dictionary<string, object> Values)>, UploadResult> prepare = null, List<WhereClause> clear = null)
        {
            var result = new UploadResult { TableName = tableName, Simulate = simulate };
            try
            {
                UserData user = UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                List<(int Row, Dictionary<string, object> Values)> rows;
                using (var book = new XLWorkbook(tmpFilePath))
                    rows = ReadSheet(book.Worksheet(1));
                result.TotalRows = rows.Count;
                prepare?.Invoke(rows, result);
                rows = CheckRows(DatabaseFactory.Create(), tableName, rows, result);
                Save(new List<(string, List<(int, Dictionary<string, object>)>)> { (tableName, rows) }, clear, user, forceAction, simulate, result, ref message);
            }
            catch (Exception ex)
            {
                Fail(result, Text(ex), ref message);
            }
            return result;
        }

        /// <summary>
        /// The files of ExtractFolder, each named by an employee id (e.g. 00001234.jpg), are recorded
        /// in PCMFILECATALOG under the next IDs; with isUploadEmpPicture "1" (or "true") each also
        /// becomes its employee's picture (PHRPAPICTURE). A file of an unknown employee is an error.
        /// </summary>
        public UploadResult UploadMassPicture(string ExtractFolder, string isUploadEmpPicture, string Token, bool forceAction, bool simulate)
        {
            var result = new UploadResult { TableName = FileCatalog, Simulate = simulate };
            var message = new SolreraMessage();
            UserData user = UserData.GetByToken((Token ?? "").Replace(" ", "+"));
            IDatabase db = DatabaseFactory.Create();
            int id = 0;
            string error = "";
            GetData.Instance.GetMaxIdFileCatalog(ref id, ref error);
            if (error != "") throw new InvalidOperationException(error);

            var files = new List<(int, Dictionary<string, object>)>();
            var pictures = new List<(int, Dictionary<string, object>)>();
            foreach (string file in Directory.GetFiles(ExtractFolder).OrderBy(f => f, StringComparer.Ordinal))
            {
                string employee = Path.GetFileNameWithoutExtension(file);
                result.TotalRows++;
                if (!db.GetData("PHRPA0001", new List<WhereClause> { new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = employee } }).Any())
                {
                    result.Errors.Add(Path.GetFileName(file) + ": no employee " + employee);
                    result.ErrorRows++;
                    continue;
                }
                id++;
                files.Add((result.TotalRows, new Dictionary<string, object>
                {
                    { "ID", id }, { "FileName", Path.GetFileName(file) }, { "FilePath", Path.GetFullPath(file) }, { "EmployeeID", employee }
                }));
                pictures.Add((result.TotalRows, new Dictionary<string, object> { { "EmployeeID", employee }, { "PictureID", id } }));
            }
            var batches = new List<(string, List<(int, Dictionary<string, object>)>)> { (FileCatalog, files) };
            if (new[] { "1", "true" }.Contains((isUploadEmpPicture ?? "").Trim().ToLowerInvariant()))
                batches.Add(("PHRPAPICTURE", pictures));
            Save(batches, null, user, forceAction, simulate, result, ref message);
            return result;
        }

        /// <summary>The rows under the first used row (the column names) with their row numbers; values as text.</summary>
        private static List<(int Row, Dictionary<string, object> Values)> ReadSheet(IXLWorksheet sheet)
        {
            var rows = new List<(int Row, Dictionary<string, object> Values)>();
            IXLRow header = sheet.FirstRowUsed();
            if (header == null) return rows;
            var names = header.CellsUsed().Where(c => c.GetString().Trim() != "")
                .ToDictionary(c => c.Address.ColumnNumber, c => c.GetString().Trim());
            foreach (IXLRow line in sheet.RowsUsed().Where(r => r.RowNumber() > header.RowNumber()))
                rows.Add((line.RowNumber(), names.ToDictionary(n => n.Value, n => CellValue(line.Cell(n.Key)), StringComparer.OrdinalIgnoreCase)));
            return rows;
        }

        /// <summary>Dates as yyyyMMdd, numbers in invariant notation, anything else as its trimmed text.</summary>
        private static object CellValue(IXLCell cell)
        {
            switch (cell.DataType)
            {
                case XLDataType.DateTime:
                    return DateConverter.Instance.DatetimeToDateStrDB8(cell.GetDateTime());
                case XLDataType.Number:
                    return ((decimal)cell.GetDouble()).ToString(System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return cell.GetString().Trim();
            }
        }

        /// <summary>The rows that fit tableName; each error is reported as "TABLE row N: ...".</summary>
        private static List<(int Row, Dictionary<string, object> Values)> CheckRows(IDatabase db, string tableName, List<(int Row, Dictionary<string, object> Values)> rows, UploadResult result)
        {
            var valid = new List<(int Row, Dictionary<string, object> Values)>();
            var columns = db.GetTableStructure(tableName).Select(c => c.FieldName).ToList();
            var keys = db.GetTableKey(tableName).Select(k => k.FieldName).ToList();
            var unknown = rows.SelectMany(r => r.Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !columns.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
            if (columns.Count == 0 || unknown.Count > 0)
            {
                result.Errors.Add(tableName + ": " + (columns.Count == 0 ? "no such table" : "unknown column " + string.Join(", ", unknown)));
                result.ErrorRows += rows.Count;
                return valid;
            }
            foreach (var row in rows)
            {
                var errors = keys.Where(k => !row.Values.ContainsKey(k) || row.Values[k].ToString() == "").Select(k => "missing key " + k)
                    .Concat(row.Values.Where(v => v.Key.EndsWith("Date", StringComparison.OrdinalIgnoreCase) && !Stamps.Contains(v.Key, StringComparer.OrdinalIgnoreCase)
                            && v.Value.ToString() != "" && DateConverter.Instance.DateStrDB8ToDatetime(v.Value.ToString()) == DateTime.MinValue)
                        .Select(v => "bad date " + v.Value + " in " + v.Key)).ToList();
                foreach (string error in errors) result.Errors.Add(tableName + " row " + row.Row + ": " + error);
                if (errors.Count > 0) result.ErrorRows++;
                else valid.Add(row);
            }
            return valid;
        }

        /// <summary>
        /// Writes the checked rows of every table in one transaction (none when there is nothing to
        /// write): the rows matching clear are deleted first, then a row whose key exists is updated
        /// and any other inserted.
        /// </summary>
        private static void Save(List<(string Table, List<(int Row, Dictionary<string, object> Values)> Rows)> batches, List<WhereClause> clear, UserData user,
            bool forceAction, bool simulate, UploadResult result, ref SolreraMessage message)
        {
            if (result.ErrorRows > 0 && !forceAction)
            {
                Fail(result, "Nothing saved: " + result.ErrorRows + " row(s) have errors.", ref message);
                return;
            }
            if (clear == null && batches.All(b => b.Rows.Count == 0)) return;
            var db = (DatabaseBase)DatabaseFactory.Create();
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            try
            {
                db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                foreach (var batch in batches)
                {
                    var keys = db.GetTableKey(batch.Table).Select(k => k.FieldName).ToList();
                    var table = new SolreraDataTable(db, batch.Table)
                    {
                        FieldStructure = db.GetTableStructure(batch.Table).ToList(),
                        DeleteDataRows = clear == null ? new List<Dictionary<string, object>>() : db.GetData(batch.Table, clear).ToList(),
                        UpdateDataRows = new List<Dictionary<string, object>>(),
                        NewDataRows = new List<Dictionary<string, object>>()
                    };
                    foreach (var row in batch.Rows)
                    {
                        var values = new Dictionary<string, object>(row.Values, StringComparer.OrdinalIgnoreCase);
                        foreach (string stamp in Stamps) values.Remove(stamp);
                        values["ChangeBy"] = user.UserName;
                        values["ChangeDate"] = now;
                        if (clear == null && keys.Count > 0 && db.GetData(batch.Table, keys.Select(k => new WhereClause { FieldName = k, Operator = WhereClauseOperator.Equal, TargetValue = values[k] })).Any())
                        {
                            table.UpdateDataRows.Add(values);
                            continue;
                        }
                        values["CreateBy"] = user.UserName;
                        values["CreateDate"] = now;
                        table.NewDataRows.Add(values);
                    }
                    table.SaveNonCommit(null);
                    result.InsertedRows += table.NewDataRows.Count;
                    result.UpdatedRows += table.UpdateDataRows.Count;
                }
                if (simulate) db.Database.RollBackTransaction();
                else db.Database.CommitTransaction();
                result.Saved = !simulate;
            }
            catch (Exception ex)
            {
                db.Database.RollBackTransaction();
                result.InsertedRows = result.UpdatedRows = 0;
                Fail(result, Text(ex), ref message);
            }
            finally
            {
                db.Database.CloseTransaction();
            }
        }

        private static void Fail(UploadResult result, string text, ref SolreraMessage message)
        {
            result.Errors.Add(text);
            message.type = MessageType.Error;
            message.text = text;
        }

        private static string Text(Exception ex)
        {
            return ex.InnerException == null ? ex.Message : ex.InnerException.Message;
        }
    }
}

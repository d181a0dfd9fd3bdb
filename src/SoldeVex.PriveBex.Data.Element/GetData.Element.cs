/*
 * Reads master data for export, the file catalog's highest id and pay-slip passwords, each call
 * opening its own database object through DatabaseFactory.Create. ExportMDDataExecute and
 * ExportMDNew both build their table through ExportTable, with EmployeeID as the range field.
 * ExportMDNew then writes that table into an xlsx file, while ExportMDDataExecute hands it back as
 * it is. Errors reach the caller through the message or Mes parameters rather than as exceptions,
 * except in GetPaySlipPassword.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>Master-data export, the file catalog's highest id and pay-slip passwords.</summary>
    public partial class GetData
    {
        /// <summary>The password recorded for the employee under Kode (PHRPYSLIPPASSWORD); "" when none.</summary>
        public string GetPaySlipPassword(string EmployeeID, string Kode)
        {
            // Both filters are equalities, and only the first row GetData returns is used.
            var row = DatabaseFactory.Create().GetData("PHRPYSLIPPASSWORD", new List<WhereClause>
            {
                new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = EmployeeID },
                new WhereClause { FieldName = "Kode", Operator = WhereClauseOperator.Equal, TargetValue = Kode }
            }).FirstOrDefault();
            // A NULL password comes back as "" as well, since DBNull.ToString gives an empty
            // string.
            return row == null ? "" : row["Password"].ToString();
        }

        /// <summary>The highest ID in the file catalog PCMFILECATALOG (0 when empty); an error goes to Mes.</summary>
        public void GetMaxIdFileCatalog(ref int ID, ref string Mes)
        {
            try
            {
                // MAX without GROUP BY yields exactly one row even on an empty table, so Single
                // holds; any other failure lands in the catch.
                var row = DatabaseFactory.Create().GetData("PCMFILECATALOG", new[] { "MAX(ID) AS ID" }, new List<WhereClause>()).Single();
                // An empty catalog gives NULL, read here as 0.
                ID = row["ID"] is DBNull ? 0 : Convert.ToInt32(row["ID"]);
            }
            catch (Exception ex)
            {
                // ID is left at the caller's value when the query fails.
                Mes = ex.Message;
            }
        }

        public DataTable ExportMDDataExecute(string tableName, string periodSt, string periodEnd, string empStart, string empEnd, string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd, bool content, ref SolreraMessage message, string Token)
        {
            // Returns the table even after an error, so callers must check message.
            return ExportTable(tableName, "EmployeeID", periodSt, periodEnd, empStart, empEnd, createBy, createSt, createEnd, changeBy, changeSt, changeEnd, content, ref message, Token);
        }

        /// <summary>
        /// The export as an Excel file under appSettings UploadFolder: one sheet named after the
        /// table, the column names in the first row (so the file can be uploaded again); data = its path.
        /// </summary>
        public SolreraResult ExportMDNew(string tableName, string periodSt, string periodEnd, string empStart, string empEnd, string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd, bool content, ref SolreraMessage message, string Token)
        {
            var result = new SolreraResult();
            DataTable table = ExportTable(tableName, "EmployeeID", periodSt, periodEnd, empStart, empEnd, createBy, createSt, createEnd, changeBy, changeSt, changeEnd, content, ref message, Token);
            // ExportTable marks failures by setting message.type to Error; result.success stays
            // false here.
            if (message.type == MessageType.Error)
            {
                result.message = message;
                return result;
            }
            // UploadFolder is joined as plain text, so it needs its own trailing separator; when
            // the setting is missing the null joins as "", leaving a path relative to the current
            // directory.
            string path = SystUtility.GetAppSet("UploadFolder") + tableName + "_" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + ".xlsx";
            // GetFullPath resolves a relative path before its folder is created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var book = new XLWorkbook())
            {
                IXLWorksheet sheet = book.Worksheets.Add(tableName);
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    sheet.Cell(1, c + 1).SetValue(table.Columns[c].ColumnName);
                    // Only non-empty strings are written, so NULL values and the blank row of a
                    // content=false export leave empty cells, leaving only the header row.
                    for (int r = 0; r < table.Rows.Count; r++)
                        if (!string.IsNullOrEmpty(table.Rows[r][c] as string)) sheet.Cell(r + 2, c + 1).SetValue((string)table.Rows[r][c]);
                }
                book.SaveAs(path);
            }
            result.success = true;
            result.data = path;
            return result;
        }

        /// <summary>
        /// The rows of tableName valid in periodSt..periodEnd (StartDate/EndDate), with rangeField in
        /// from..to, created by createBy in createSt..createEnd and changed by changeBy in
        /// changeSt..changeEnd (yyyyMMdd days); a blank value, or a column the table lacks, filters
        /// nothing. content=false: the columns only (one blank row, so that JSON and XML name them).
        /// Values as text. Errors go to message.
        /// </summary>
        private DataTable ExportTable(string tableName, string rangeField, string periodSt, string periodEnd, string from, string to, string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd, bool content, ref SolreraMessage message, string Token)
        {
            var table = new DataTable(tableName);
            try
            {
                // Spaces become '+' again, as URL form decoding turns '+' into a space; the user
                // data is not used, but an exception from the lookup ends the export through the
                // catch.
                UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                IDatabase db = DatabaseFactory.Create();
                // Columns come from the information schema, so an unknown table gives none.
                var columns = db.GetTableStructure(tableName).Select(c => c.FieldName).ToList();
                if (columns.Count == 0) throw new ArgumentException("There is no table " + tableName + ".");
                // Every column is text, matching the invariant strings added below.
                foreach (string column in columns) table.Columns.Add(column, typeof(string));
                if (!content)
                {
                    // The one blank row makes JSON and XML output still name each column.
                    table.Rows.Add(columns.Select(c => (object)"").ToArray());
                    return table;
                }

                var where = new List<WhereClause>();
                // An 8-digit day D becomes D followed by "999999", the last second of that day in
                // DB14 text, so a LessThanEqual comparison against yyyyMMddHHmmss values includes
                // the whole end day.
                Func<string, string> dayEnd = d => string.IsNullOrWhiteSpace(d) ? d : d.Trim().PadRight(14, '9');
                // StartDate <= periodEnd and EndDate >= periodSt keep every row whose validity
                // overlaps the period, not only rows lying inside it.
                var filters = new List<(string Field, WhereClauseOperator Operator, string Value)>
                {
                    ("StartDate", WhereClauseOperator.LessThanEqual, periodEnd), ("EndDate", WhereClauseOperator.MoreThanEqual, periodSt),
                    (rangeField, WhereClauseOperator.MoreThanEqual, from), (rangeField, WhereClauseOperator.LessThanEqual, to),
                    ("CreateBy", WhereClauseOperator.Equal, createBy), ("CreateDate", WhereClauseOperator.MoreThanEqual, createSt), ("CreateDate", WhereClauseOperator.LessThanEqual, dayEnd(createEnd)),
                    ("ChangeBy", WhereClauseOperator.Equal, changeBy), ("ChangeDate", WhereClauseOperator.MoreThanEqual, changeSt), ("ChangeDate", WhereClauseOperator.LessThanEqual, dayEnd(changeEnd))
                };
                // Blank values and fields the table lacks (compared case-insensitively) add no
                // clause; with none left, every row is read.
                foreach (var f in filters.Where(f => !string.IsNullOrWhiteSpace(f.Value) && columns.Contains(f.Field, StringComparer.OrdinalIgnoreCase)))
                    where.Add(new WhereClause { FieldName = f.Field, Operator = f.Operator, TargetValue = f.Value.Trim() });
                // Values turn into invariant-culture text, while NULL stays DBNull.
                foreach (var row in db.GetData(tableName, where))
                    table.Rows.Add(columns.Select(c => row[c] is DBNull ? (object)DBNull.Value : Convert.ToString(row[c], CultureInfo.InvariantCulture)).ToArray());
            }
            catch (Exception ex)
            {
                // The caller's message object is changed in place; the table returned keeps
                // whatever columns and rows were added before the failure.
                message.type = MessageType.Error;
                message.text = ex.Message;
            }
            return table;
        }
    }
}

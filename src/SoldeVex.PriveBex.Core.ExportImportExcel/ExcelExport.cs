using System.Data;
using System.IO;
using ClosedXML.Excel;

namespace SoldeVex.PriveBex.Core.ExportImportExcel
{
    /// <summary>Writes tables into Excel workbooks (ClosedXML).</summary>
    public class ExcelExport
    {
        /// <summary>
        /// Writes the table into the first sheet of a workbook at fileName: the column names in the
        /// first row, then one row per table row, values as text. The workbook is xlsx whatever the
        /// file's extension.
        /// </summary>
        public void ExportDataTable(DataTable table, string fileName)
        {
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Sheet1");
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    sheet.Cell(1, c + 1).SetValue(table.Columns[c].ColumnName);
                    for (int r = 0; r < table.Rows.Count; r++)
                        sheet.Cell(r + 2, c + 1).SetValue(table.Rows[r][c].ToString());
                }
                using (var file = File.Create(fileName))
                    workbook.SaveAs(file);
            }
        }
    }
}

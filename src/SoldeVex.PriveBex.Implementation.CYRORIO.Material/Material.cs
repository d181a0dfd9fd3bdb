using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Implementation.CYRORIO.Material
{
    /// <summary>
    /// Free stock of materials per location (PMDMAT0004 rows with StockStatus "0001"), moved by
    /// material documents. The moves run on the db of the document save, so they are undone with
    /// it.
    /// </summary>
    public class Material
    {
        private static readonly string[] Location = { "CompanyID", "LogisticAreaID", "Warehouse", "Storage", "Bin" };

        public Material() { }

        /// <summary>
        /// Each new item row (FlagCrud "I") receives its Quantity at its location, or issues it when
        /// its FlowType is "ISSU"; a deleted row ("D") undoes that. Location fields a row lacks come
        /// from the header. Returns "OVERQTY" when free stock cannot cover an issue, else "OK".
        /// </summary>
        public string UpdateMDStockInfo(IEnumerable<Dictionary<string, object>> detail, string token, string docType, IEnumerable<Dictionary<string, object>> header)
        {
            var head = header.FirstOrDefault() ?? new Dictionary<string, object>();
            var moves = new List<Tuple<Dictionary<string, object>, decimal>>();
            foreach (var row in Items(detail))
            {
                decimal qty = Sign(row) * Quantity(row);
                if (Text(row, "FlowType") == "ISSU") qty = -qty;
                moves.Add(Tuple.Create(Place(row, head, null), qty));
            }
            return Post(Business.Logistic.SysCore.Instance.db, token, docType, Text(head, "DocNo"), moves) ? "OK" : "OVERQTY";
        }

        /// <summary>
        /// Internal transfer (INTR, GINT): each new item row moves its Quantity from sendWarehouse to
        /// receiverWarehouse, a deleted row moves it back. Returns "OVERQTY" when the giving
        /// warehouse lacks the free stock, else "OK".
        /// </summary>
        public string UpdateMDStockInfoMTRI(IEnumerable<Dictionary<string, object>> detail, string token, string docType, string docNo, string intDocStatus = "", string sendWarehouse = "", string receiverWarehouse = "")
        {
            var moves = new List<Tuple<Dictionary<string, object>, decimal>>();
            foreach (var row in Items(detail))
            {
                decimal qty = Sign(row) * Quantity(row);
                moves.Add(Tuple.Create(Place(row, row, sendWarehouse), -qty));
                moves.Add(Tuple.Create(Place(row, row, receiverWarehouse), qty));
            }
            // Issues first, so a transfer never lives on stock it brings in itself.
            return Post(Business.Logistic.SysCore.Instance.db, token, docType, docNo, moves.OrderBy(m => m.Item2).ToList()) ? "OK" : "OVERQTY";
        }

        /// <summary>
        /// Adds each quantity to the free stock row of its material and location (a new row with the
        /// next SeqID when there is none). False, with nothing more written, at the first issue the
        /// free stock cannot cover.
        /// </summary>
        internal static bool Post(IDatabase db, string token, string docType, string docNo, List<Tuple<Dictionary<string, object>, decimal>> moves)
        {
            UserData user = UserData.GetByToken(token);
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            foreach (var move in moves.Where(m => m.Item2 != 0))
            {
                var place = move.Item1;
                var where = Location.Select(f => Clause(f, place[f])).ToList();
                where.Add(Clause("MaterialID", place["MaterialID"]));
                var master = db.GetData("PMDMAT0001", new List<WhereClause> { Clause("MaterialID", place["MaterialID"]) }).FirstOrDefault();
                decimal map = master == null || master["MAP"] is DBNull ? 0 : (decimal)master["MAP"];
                var stock = db.GetData("PMDMAT0004", where.Concat(new[] { Clause("StockStatus", "0001") }).ToList()).FirstOrDefault();
                decimal qty = (stock == null ? 0 : (decimal)stock["Qty"]) + move.Item2;
                if (qty < 0) return false;

                if (stock != null)
                {
                    db.UpdateData("PMDMAT0004", new List<SolreraDataField>
                    {
                        new SolreraDataField { FieldName = "Qty", DataValue = qty },
                        new SolreraDataField { FieldName = "TotalValuation", DataValue = qty * map },
                        new SolreraDataField { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName },
                        new SolreraDataField { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = now }
                    }, new List<WhereClause> { Clause("MaterialID", place["MaterialID"]), Clause("SeqID", stock["SeqID"]) });
                    continue;
                }
                var max = db.GetData("PMDMAT0004", new List<string> { "MAX(SeqID) AS SeqID" }, new List<WhereClause> { Clause("MaterialID", place["MaterialID"]) }).First()["SeqID"];
                var row = new Dictionary<string, object>(place)
                {
                    ["SeqID"] = max is DBNull ? 1 : Convert.ToInt32(max) + 1,
                    ["StockStatus"] = "0001", ["Qty"] = qty, ["TotalValuation"] = qty * map, ["Currency"] = "IDR",
                    ["DocTypeRef"] = docType, ["DocIDRef"] = docNo,
                    ["CreateBy"] = user.UserName, ["CreateDate"] = now, ["ChangeBy"] = user.UserName, ["ChangeDate"] = now
                };
                new SolreraDataTable(db, "PMDMAT0004") { NewDataRows = new List<Dictionary<string, object>> { row } }.SaveNonCommit(token);
            }
            return true;
        }

        /// <summary>The item rows of a detail list ({"&lt;item table&gt;": {row}}) that name a material.</summary>
        internal static IEnumerable<Dictionary<string, object>> Items(IEnumerable<Dictionary<string, object>> detail)
        {
            return detail.SelectMany(d => d.Values).OfType<Dictionary<string, object>>().Where(r => Text(r, "MaterialID") != "");
        }

        /// <summary>Material and location of a row, each location field falling back to the header's; warehouse overrides.</summary>
        internal static Dictionary<string, object> Place(Dictionary<string, object> row, Dictionary<string, object> head, string warehouse)
        {
            var place = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["MaterialID"] = Text(row, "MaterialID") };
            foreach (string field in Location)
                place[field] = Text(row, field) != "" ? Text(row, field) : Text(head, field);
            if (warehouse != null) place["Warehouse"] = warehouse;
            return place;
        }

        internal static decimal Quantity(Dictionary<string, object> row)
        {
            return Text(row, "Quantity") == "" ? 0 : Convert.ToDecimal(row["Quantity"].ToString());
        }

        private static int Sign(Dictionary<string, object> row)
        {
            string flag = Text(row, "FlagCrud");
            return flag == "I" ? 1 : flag == "D" ? -1 : 0;
        }

        internal static string Text(Dictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        private static WhereClause Clause(string field, object value)
        {
            return new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value };
        }
    }
}

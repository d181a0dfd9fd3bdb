using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using Stock = SoldeVex.PriveBex.Implementation.CYRORIO.Material.Material;

namespace SoldeVex.PriveBex.Implementation.CYRORIO.Purchase
{
    /// <summary>
    /// Purchase order follow-up: the realisation lines in PTRPURCHREALIZATION (what is still to be
    /// received per PO line) and the PO's process status. Runs on the db of the document save.
    /// </summary>
    public class Purchase
    {
        public Purchase() { }

        /// <summary>
        /// Mirrors the PO's item rows in PTRPURCHREALIZATION: a new row ("I") adds an open line
        /// (ItemStatus "1", nothing received), a changed row ("U") its new Quantity, a deleted row
        /// ("D") removes the line.
        /// </summary>
        public string UpdatePurchaseRealization(IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail, string token, string docType)
        {
            IDatabase db = Business.Logistic.SysCore.Instance.db;
            UserData user = UserData.GetByToken(token);
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            var table = new SolreraDataTable(db, "PTRPURCHREALIZATION")
            {
                NewDataRows = new List<Dictionary<string, object>>(),
                UpdateDataRows = new List<Dictionary<string, object>>(),
                DeleteDataRows = new List<Dictionary<string, object>>()
            };
            foreach (var item in Stock.Items(detail))
            {
                var line = new Dictionary<string, object>
                {
                    ["DocNo"] = item["DocNo"], ["DocItemID"] = item["DocItemID"], ["MaterialID"] = item["MaterialID"],
                    ["Quantity"] = Stock.Quantity(item), ["ChangeBy"] = user.UserName, ["ChangeDate"] = now
                };
                string flag = Stock.Text(item, "FlagCrud");
                if (flag == "I")
                {
                    line["QtyReceive"] = 0m;
                    line["ItemStatus"] = "1";
                    line["CreateBy"] = user.UserName;
                    line["CreateDate"] = now;
                    table.NewDataRows.Add(line);
                }
                else if (flag == "U") table.UpdateDataRows.Add(line);
                else if (flag == "D") table.DeleteDataRows.Add(line);
            }
            table.SaveNonCommit(token);
            return "OK";
        }

        /// <summary>
        /// Sets the PO header's ProcessStatus to "C" (closed) when none of its realisation lines is
        /// open any more, otherwise "O", and returns it. The header table is the one of the trans
        /// type that lists doc type PO.
        /// </summary>
        public string UpdatePurchaseStatus(IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail, string token)
        {
            IDatabase db = Business.Logistic.SysCore.Instance.db;
            object docNo = header.First()["DocNo"];
            bool open = db.GetData("PTRPURCHREALIZATION", new List<WhereClause> { Clause("DocNo", docNo), Clause("ItemStatus", "1") }).Any();
            string status = open ? "O" : "C";
            var list = db.GetData("PCMBSTRANSLIST", new List<WhereClause> { Clause("DocType", "PO") }).FirstOrDefault();
            var head = list == null ? null : db.GetData("PCMBSTRANSHEADER", new List<WhereClause> { Clause("TransType", list["TransType"]) }).FirstOrDefault();
            if (head != null)
                db.UpdateData(head["TableName"].ToString(), new List<SolreraDataField> { new SolreraDataField { FieldName = "ProcessStatus", FieldDataType = DataType.String, DataValue = status } },
                    new List<WhereClause> { Clause("DocNo", docNo) });
            return status;
        }

        private static WhereClause Clause(string field, object value)
        {
            return new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value };
        }
    }
}

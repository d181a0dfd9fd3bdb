using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;
using Stock = SoldeVex.PriveBex.Implementation.CYRORIO.Material.Material;

namespace SoldeVex.PriveBex.Implementation.CYRORIO.Production.FENNOLOR
{
    /// <summary>Stock postings of a finished production order.</summary>
    public class Production
    {
        public Production() { }

        /// <summary>
        /// Posts the order's active lines (PTRPRODUCTIONITEM, Status "1"): FlowType "ISSU" lines
        /// consume their Quantity from free stock, the others (RCPT) bring it in, at the line's
        /// location or else the header's. Returns "Y" when posted, "N" when free stock cannot cover
        /// a consumption.
        /// </summary>
        public string UpdateProduction(IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail, string Token)
        {
            IDatabase db = Business.Cyrorio.SysCore.Instance.db;
            var head = header.First();
            var lines = db.GetData("PTRPRODUCTIONITEM", new List<WhereClause>
            {
                new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = head["DocNo"] },
                new WhereClause { FieldName = "Status", Operator = WhereClauseOperator.Equal, TargetValue = "1" }
            });
            var moves = lines.Where(l => Stock.Text(l, "MaterialID") != "")
                .Select(l => Tuple.Create(Stock.Place(l, head, null), (Stock.Text(l, "FlowType") == "ISSU" ? -1 : 1) * Stock.Quantity(l)))
                .OrderBy(m => m.Item2).ToList();
            return Stock.Post(db, Token, Stock.Text(head, "DocType"), head["DocNo"].ToString(), moves) ? "Y" : "N";
        }
    }
}

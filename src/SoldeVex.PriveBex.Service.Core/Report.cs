using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// The report catalog (SREPORTCATALOG) and the parameters of a report (SREPORTPARAM), in the
    /// language of the user's session, ordered by Sequence; data = the rows as JSON.
    /// </summary>
    public class Report
    {
        /// <summary>The parameters of the report whose ReportID is param.</summary>
        public SolreraResult GetReportParam(string param, string Token)
        {
            return Rows("SREPORTPARAM", "ReportID", param, Token);
        }

        /// <summary>The reports of the ReportGroup param (all groups when blank).</summary>
        public SolreraResult GetReportCatalog(string param, string Token)
        {
            return Rows("SREPORTCATALOG", "ReportGroup", param, Token);
        }

        private static SolreraResult Rows(string table, string field, string value, string Token)
        {
            var result = new SolreraResult();
            try
            {
                UserData user = UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                var where = new List<WhereClause> { new WhereClause { FieldName = "LangId", Operator = WhereClauseOperator.Equal, TargetValue = user.LangId } };
                if (!string.IsNullOrWhiteSpace(value))
                    where.Add(new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value });
                var rows = DatabaseFactory.Create().GetData(table, where).OrderBy(r => Convert.ToInt32(r["Sequence"])).ToList();
                result.data = JSONHelper.objectToJson(rows);
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }
    }
}

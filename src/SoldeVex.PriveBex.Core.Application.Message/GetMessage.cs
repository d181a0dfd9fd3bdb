using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>Error messages from the message catalog SMESSAGECATALOG.</summary>
    public static class GetMessage
    {
        /// <summary>
        /// The catalog text of messageId in langId (English when the language has none) with param
        /// put in place of {0}, or after the text when it has no {0}.
        /// </summary>
        public static SolreraMessage GetMessageWithParam(string messageId, string langId, string param)
        {
            IDatabase db = DatabaseFactory.Create();
            var rows = db.GetData("SMESSAGECATALOG", new List<WhereClause>
            {
                new WhereClause { FieldName = "MessageId", Operator = WhereClauseOperator.Equal, TargetValue = messageId }
            }).ToList();
            var row = rows.FirstOrDefault(r => r["LangId"].ToString() == langId) ?? rows.FirstOrDefault(r => r["LangId"].ToString() == "EN");
            string text = row == null || string.IsNullOrWhiteSpace(row["Message"].ToString()) ? messageId : row["Message"].ToString();
            text = text.Contains("{0}") ? text.Replace("{0}", param) : (text + " " + param).Trim();
            return new SolreraMessage { type = MessageType.Error, text = text };
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>
    /// Reads payroll tables by a filter whose keys are an operator digit followed by the column:
    /// 0 equal, 1 not equal, 2 like, 3 column on or before the value, 4 column &gt;= value,
    /// 5 column on or after the value, 6 column &lt;= value. "3StartDate" and "5EndDate" with
    /// the same date d select the rows valid on d.
    /// </summary>
    public class PY_DBACCESS
    {
        private static readonly WhereClauseOperator[] Operators =
        {
            WhereClauseOperator.Equal, WhereClauseOperator.NotEqual, WhereClauseOperator.Like,
            WhereClauseOperator.Greater_Than_Or_Equal, WhereClauseOperator.MoreThanEqual,
            WhereClauseOperator.Less_Than_Or_Equal, WhereClauseOperator.LessThanEqual
        };

        /// <summary>
        /// The rows of tableName matching every key of param (fields null: all columns). Keys that
        /// do not start with an operator digit are ignored. An error goes to message (type Error)
        /// and gives no rows.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> getDataAccess(string tableName, Dictionary<string, object> param, IEnumerable<string> fields, ref SolreraMessage message)
        {
            try
            {
                var where = new List<WhereClause>();
                foreach (var item in param ?? new Dictionary<string, object>())
                {
                    int digit = item.Key.Length > 1 ? item.Key[0] - '0' : -1;
                    if (digit < 0 || digit >= Operators.Length) continue;
                    where.Add(new WhereClause { FieldName = item.Key.Substring(1), Operator = Operators[digit], TargetValue = item.Value });
                }
                return DatabaseFactory.Create().GetData(tableName, fields, where).ToList();
            }
            catch (Exception ex)
            {
                message.type = MessageType.Error;
                message.text = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                return new List<Dictionary<string, object>>();
            }
        }
    }
}

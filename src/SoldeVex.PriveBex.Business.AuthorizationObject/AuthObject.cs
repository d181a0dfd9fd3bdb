using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.AuthorizationObject
{
    /// <summary>
    /// Authorisations of the user of the job being served (UserData.Current, found by its token).
    /// SUSERAUTH gives a user (or a role of SUSERROLE) a range of objects of one class under an
    /// authorisation object (SMENU.AuthorizationObject) or a menu (SMENU.MenuId).
    /// </summary>
    public class AuthObject
    {
        private readonly IDatabase db;

        public AuthObject()
        {
            db = DatabaseFactory.Create();
        }

        /// <summary>
        /// One row whose EmployeeID lists, comma-separated, the employees (of PHRPA0002) that the
        /// user of the job may reach through menu menuId; empty when no user is known.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> ListEmpIDAuth(string menuId, string langId)
        {
            var ranges = AuthRows("E", menuId);
            var employees = ranges.Count == 0 ? new List<string>()
                : db.GetData("PHRPA0002", new[] { "DISTINCT EmployeeID" }, new List<WhereClause>())
                    .Select(r => r["EmployeeID"].ToString()).Where(id => ranges.Any(r => InRange(id, r))).OrderBy(id => id).ToList();
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "EmployeeID", string.Join(",", employees) } }
            };
        }

        /// <summary>
        /// The organisation objects of objectClass (PHROM0001 rows valid today) that the user of the
        /// job may reach through menu menuId, ordered by ObjectID; none when no user is known.
        /// </summary>
        public List<Dictionary<string, object>> ListObjectAuth(string objectClass, string menuId)
        {
            var ranges = AuthRows(objectClass, menuId);
            string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
            var where = Where("ObjectClass", objectClass);
            where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = today });
            where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = today });
            return ranges.Count == 0 ? new List<Dictionary<string, object>>()
                : db.GetData("PHROM0001", where).Where(o => ranges.Any(r => InRange(o["ObjectID"].ToString(), r)))
                    .OrderBy(o => o["ObjectID"].ToString(), StringComparer.Ordinal).ToList();
        }

        /// <summary>The SUSERAUTH rows of class objectClass that the job's user holds for the menu.</summary>
        private List<Dictionary<string, object>> AuthRows(string objectClass, string menuId)
        {
            UserData user = UserData.Current;
            if (user == null) return new List<Dictionary<string, object>>();

            var holders = db.GetData("SUSERROLE", Where("UserName", user.UserName)).Select(r => r["RoleID"].ToString()).ToList();
            holders.Add(user.UserName);
            var objects = new List<string> { menuId };
            var menu = db.GetData("SMENU", Where("MenuId", menuId)).FirstOrDefault();
            if (menu != null && menu["AuthorizationObject"].ToString() != "") objects.Add(menu["AuthorizationObject"].ToString());

            return objects.Distinct().SelectMany(o =>
            {
                var where = Where("AuthorizationObject", o);
                where.AddRange(Where("ObjectClass", objectClass));
                return db.GetData("SUSERAUTH", where);
            }).Where(r => holders.Contains(r["UserRole"].ToString(), StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>ObjectFrom '*' takes every object; otherwise ObjectFrom &lt;= id &lt;= ObjectTo.</summary>
        private static bool InRange(string id, Dictionary<string, object> range)
        {
            string from = range["ObjectFrom"].ToString();
            return from == "*" || (string.CompareOrdinal(id, from) >= 0 && string.CompareOrdinal(id, range["ObjectTo"].ToString()) <= 0);
        }

        private static List<WhereClause> Where(string field, object value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }
    }
}

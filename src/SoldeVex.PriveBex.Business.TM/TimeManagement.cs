using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.TM
{
    /// <summary>
    /// Time management: the work days of the personal work schedule (PTMPERSONALWS) and the user's
    /// clock-in and clock-out (PTMATTENDANCE, one row per employee and day). Also holds the
    /// employee selection the time classes share.
    /// </summary>
    public class TimeManagement
    {
        /// <summary>
        /// The number of work days (DayType W) in the employee's personal work schedule from
        /// keyDateStart to keyDateEnd: days off and public holidays do not count.
        /// </summary>
        public object GetDateWorkDays(string emp_id, string keyDateStart, string keyDateEnd)
        {
            var where = Where("EmployeeID", emp_id, "DayType", "W");
            where.Add(Clause("WorkDate", WhereClauseOperator.MoreThanEqual, keyDateStart));
            where.Add(Clause("WorkDate", WhereClauseOperator.LessThanEqual, keyDateEnd));
            return Convert.ToInt32(DatabaseFactory.Create().GetData("PTMPERSONALWS", new[] { "COUNT(*) AS Days" }, where).First()["Days"]);
        }

        public void ClockInAttendance(string Token, string AttType, ref SolreraMessage message)
        {
            Clock(Token, AttType, true, ref message);
        }

        public void ClockOutAttendance(string Token, string AttType, ref SolreraMessage message)
        {
            Clock(Token, AttType, false, ref message);
        }

        /// <summary>The type of today's clock-in of the user's employee; blank when there was none.</summary>
        public string GetAttendanceType(string Token, ref SolreraMessage message)
        {
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
                var row = DatabaseFactory.Create().GetData("PTMATTENDANCE", Where("EmployeeID", user.EmployeeID, "AttDate", today)).FirstOrDefault();
                return row == null ? "" : row["ClockInType"].ToString();
            }
            catch (Exception ex)
            {
                message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
                return "";
            }
        }

        /// <summary>
        /// Clock-in adds today's row of the user's employee with ClockIn now; a second clock-in on
        /// the same day is refused. Clock-out sets ClockOut of today's row (a later clock-out
        /// again); it is refused when there was no clock-in today.
        /// </summary>
        private static void Clock(string Token, string AttType, bool clockIn, ref SolreraMessage message)
        {
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                if (string.IsNullOrWhiteSpace(user.EmployeeID))
                {
                    message = GetMessage.GetMessageWithParam("TM0007", user.LangId, user.UserName);
                    return;
                }
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var db = DatabaseFactory.Create();
                var row = db.GetData("PTMATTENDANCE", Where("EmployeeID", user.EmployeeID, "AttDate", now.Substring(0, 8))).FirstOrDefault();
                if (clockIn && row != null)
                {
                    string at = row["ClockIn"].ToString();
                    message = GetMessage.GetMessageWithParam("TM0002", user.LangId, at.Length == 14 ? at.Substring(8, 2) + ":" + at.Substring(10, 2) : at);
                    return;
                }
                if (!clockIn && row == null)
                {
                    message = GetMessage.GetMessageWithParam("TM0003", user.LangId, "");
                    return;
                }
                var values = new Dictionary<string, object>
                {
                    { "EmployeeID", user.EmployeeID }, { "AttDate", now.Substring(0, 8) }, { "ChangeBy", user.UserName }, { "ChangeDate", now },
                    { clockIn ? "ClockIn" : "ClockOut", now }, { clockIn ? "ClockInType" : "ClockOutType", AttType }
                };
                var rows = new List<Dictionary<string, object>> { values };
                if (clockIn)
                {
                    values["CreateBy"] = user.UserName;
                    values["CreateDate"] = now;
                }
                new SolreraDataTable(db, "PTMATTENDANCE") { NewDataRows = clockIn ? rows : null, UpdateDataRows = clockIn ? null : rows }.Save();
            }
            catch (Exception ex)
            {
                message = new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message };
            }
        }

        /// <summary>
        /// The employees, ordered, with a PHRPA0002 row valid on keyDate, from from to to (blank:
        /// open), whose rows valid on keyDate in the tables of the filters (Table, Field, Op,
        /// Value) match each filter whose Value is not blank.
        /// </summary>
        public static List<string> Employees(string keyDate, string from, string to, params (string Table, string Field, WhereClauseOperator Op, string Value)[] filters)
        {
            IDatabase db = DatabaseFactory.Create();
            List<string> ids = null;
            var used = filters.Where(f => !string.IsNullOrWhiteSpace(f.Value)).ToList();
            foreach (string table in new[] { "PHRPA0002" }.Concat(used.Select(f => f.Table)).Distinct())
            {
                var where = Valid(keyDate);
                where.AddRange(Range("EmployeeID", from, to));
                where.AddRange(used.Where(f => f.Table == table).Select(f => Clause(f.Field, f.Op, f.Value)));
                var found = db.GetData(table, new[] { "DISTINCT EmployeeID" }, where).Select(r => r["EmployeeID"].ToString());
                ids = ids == null ? found.ToList() : ids.Intersect(found).ToList();
            }
            return ids.OrderBy(id => id, StringComparer.Ordinal).ToList();
        }

        /// <summary>Rows valid on date: StartDate &lt;= date &lt;= EndDate.</summary>
        public static List<WhereClause> Valid(string date)
        {
            return new List<WhereClause>
            {
                Clause("StartDate", WhereClauseOperator.Greater_Than_Or_Equal, date),
                Clause("EndDate", WhereClauseOperator.Less_Than_Or_Equal, date)
            };
        }

        /// <summary>from &lt;= field &lt;= to; a blank bound is open.</summary>
        public static List<WhereClause> Range(string field, string from, string to)
        {
            var where = new List<WhereClause>();
            if (!string.IsNullOrWhiteSpace(from)) where.Add(Clause(field, WhereClauseOperator.MoreThanEqual, from));
            if (!string.IsNullOrWhiteSpace(to)) where.Add(Clause(field, WhereClauseOperator.LessThanEqual, to));
            return where;
        }

        public static List<WhereClause> Where(params object[] pairs)
        {
            var where = new List<WhereClause>();
            for (int i = 0; i < pairs.Length; i += 2) where.Add(Clause((string)pairs[i], WhereClauseOperator.Equal, pairs[i + 1]));
            return where;
        }

        public static WhereClause Clause(string field, WhereClauseOperator op, object value)
        {
            return new WhereClause { FieldName = field, Operator = op, TargetValue = value };
        }
    }
}

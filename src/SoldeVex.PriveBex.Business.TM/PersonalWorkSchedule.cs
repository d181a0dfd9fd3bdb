/*
 * Turns each employee's work schedule rule assignments into one stored row per calendar day, marks
 * the days that are public holidays of the rule's calendar, and reads those rows back per year.
 * GeneratePersonalWSPeriod first loads the assignments, rules, rule cycles, holidays and the
 * period's existing rows. It then walks every day of the period for each employee. Finally it
 * deletes those employees' old rows and inserts the new ones in a single Save. IsValid checks
 * whether an assignment or rule is valid on a day by comparing eight-digit date strings, and the
 * query helpers come from TimeManagement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.AuthorizationObject;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using static SoldeVex.PriveBex.Business.TM.TimeManagement;

namespace SoldeVex.PriveBex.Business.TM
{
    /// <summary>
    /// Personal work schedules (PTMPERSONALWS): each day of an employee as the work schedule rule
    /// assigned to the employee (PHRPA0007) and the rule's public holiday calendar make it.
    /// </summary>
    public class PersonalWorkSchedule
    {
        /// <summary>The employee's personal work schedule rows of the year, by date.</summary>
        public object GetPersonalCalendar(string EmpID, string Year)
        {
            var where = Where("EmployeeID", EmpID);
            where.AddRange(Range("WorkDate", Year + "0101", Year + "1231"));
            // Rows are ordered by the WorkDate text, which is date order for eight-digit dates.
            return DatabaseFactory.Create().GetData("PTMPERSONALWS", where).OrderBy(r => r["WorkDate"].ToString()).ToList();
        }

        public object GeneratePersonalWS(string EmpStart, string EmpEnd, string year, string Token, string menuid, ref SolreraMessage message)
        {
            // Covers one calendar year: with year 2024 the period runs from 20240101 to 20241231.
            return GeneratePersonalWSPeriod(EmpStart, EmpEnd, year + "0101", year + "1231", Token, menuid, ref message);
        }

        /// <summary>
        /// Builds the personal work schedule from StartDate to EndDate of the employees from
        /// EmpStart to EmpEnd (blank: open) that the user may reach through menu menuid, replacing
        /// their rows of the period. A day takes the cycle day of the rule the employee has that day:
        /// day 1 on the rule's CycleStart, the cycle repeating before and after; a public holiday
        /// of the rule's calendar is H with no hours; days without a rule are left out.
        /// Returns per employee the days, work days and holidays written.
        /// </summary>
        public object GeneratePersonalWSPeriod(string EmpStart, string EmpEnd, string StartDate, string EndDate, string Token, string menuid, ref SolreraMessage message)
        {
            var summary = new List<Dictionary<string, object>>();
            try
            {
                // Spaces in the token are turned back into '+' before the user is looked up.
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                // The first row of the authorization list holds the reachable employee IDs as one
                // comma-separated string; assignments of other employees are dropped below.
                var allowed = new AuthObject().ListEmpIDAuth(menuid, user.LangId).First()["EmployeeID"].ToString().Split(',');
                var db = DatabaseFactory.Create();
                DateTime start = DateConverter.Instance.DateStrDB8ToDatetime(StartDate), end = DateConverter.Instance.DateStrDB8ToDatetime(EndDate);
                // An assignment is loaded when it overlaps the period at all, meaning it starts by
                // EndDate and ends on or after StartDate; the check for each single day comes
                // later.
                var where = Range("EmployeeID", EmpStart, EmpEnd);
                where.Add(Clause("StartDate", WhereClauseOperator.LessThanEqual, EndDate));
                where.Add(Clause("EndDate", WhereClauseOperator.MoreThanEqual, StartDate));
                var assigned = db.GetData("PHRPA0007", where).Where(r => allowed.Contains(r["EmployeeID"].ToString())).ToList();
                var rules = db.GetData("PTMWSRULE", new List<WhereClause>()).ToList();
                // Cycle days are grouped per rule, ignoring case, and ordered by DayNo, so index 0
                // is the day that falls on the rule's CycleStart.
                var cycles = db.GetData("PTMWSRULEDAY", new List<WhereClause>()).GroupBy(d => d["WorkScheduleRule"].ToString(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderBy(d => Convert.ToInt32(d["DayNo"])).ToList(), StringComparer.OrdinalIgnoreCase);
                // Holidays are kept as calendar|date keys, so a date counts as a holiday only for
                // rules that point at that calendar.
                var holidays = new HashSet<string>(db.GetData("PTMHOLIDAY", Range("HolidayDate", StartDate, EndDate))
                    .Select(h => h["HolidayCalendar"] + "|" + h["HolidayDate"]), StringComparer.OrdinalIgnoreCase);
                // The period's existing rows are read once for all employees; each employee's
                // share is picked out at the delete step.
                var old = db.GetData("PTMPERSONALWS", Range("WorkDate", StartDate, EndDate)).ToList();
                var table = new SolreraDataTable(db, "PTMPERSONALWS") { DeleteDataRows = new List<Dictionary<string, object>>(), NewDataRows = new List<Dictionary<string, object>>() };
                // Every row written in this run gets the same timestamp.
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                foreach (var employee in assigned.GroupBy(a => a["EmployeeID"].ToString()).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    var days = new List<Dictionary<string, object>>();
                    for (DateTime day = start; day <= end; day = day.AddDays(1))
                    {
                        string date = DateConverter.Instance.DatetimeToDateStrDB8(day);
                        // When several assignments are valid on the same day, the first one
                        // returned is used; a day is skipped when it has no valid assignment, no
                        // rule valid that day, or no cycle days.
                        var assignment = employee.FirstOrDefault(a => IsValid(a, date));
                        var rule = assignment == null ? null : rules.FirstOrDefault(r => r["WorkScheduleRule"].ToString().Equals(assignment["WorkScheduleRule"].ToString(), StringComparison.OrdinalIgnoreCase) && IsValid(r, date));
                        List<Dictionary<string, object>> cycle;
                        if (rule == null || !cycles.TryGetValue(rule["WorkScheduleRule"].ToString(), out cycle)) continue;
                        // The cycle position is the number of whole days since CycleStart modulo
                        // the cycle length; C# keeps the sign of a negative remainder, so days
                        // before CycleStart are shifted up. Example: with a 7-day cycle starting
                        // 20240101, 20240110 gives 9 % 7 = 2, and 20231230 gives -2, which becomes
                        // 5.
                        int n = (int)(day - DateConverter.Instance.DateStrDB8ToDatetime(rule["CycleStart"].ToString())).TotalDays % cycle.Count;
                        var cycleDay = cycle[n < 0 ? n + cycle.Count : n];
                        // A holiday replaces the cycle day's type but still copies its TimeIn and
                        // TimeOut; only W days keep their cycle Hours, and every other type gets
                        // 0.
                        string type = holidays.Contains(rule["HolidayCalendar"] + "|" + date) ? "H" : cycleDay["DayType"].ToString();
                        days.Add(new Dictionary<string, object>
                        {
                            { "EmployeeID", employee.Key }, { "WorkDate", date }, { "WorkScheduleRule", rule["WorkScheduleRule"] }, { "DayType", type },
                            { "TimeIn", cycleDay["TimeIn"] }, { "TimeOut", cycleDay["TimeOut"] }, { "Hours", type == "W" ? cycleDay["Hours"] : 0m },
                            { "CreateBy", user.UserName }, { "CreateDate", now }, { "ChangeBy", user.UserName }, { "ChangeDate", now }
                        });
                    }
                    // An employee with no generated day keeps the old rows of the period
                    // untouched.
                    if (days.Count == 0) continue;
                    table.DeleteDataRows.AddRange(old.Where(o => o["EmployeeID"].ToString() == employee.Key));
                    table.NewDataRows.AddRange(days);
                    summary.Add(new Dictionary<string, object>
                    {
                        { "EmployeeID", employee.Key }, { "Days", days.Count },
                        { "WorkDays", days.Count(d => (string)d["DayType"] == "W") }, { "Holidays", days.Count(d => (string)d["DayType"] == "H") }
                    });
                }
                // When no employee produced any day, nothing is saved and TM0001 reports the
                // period.
                if (summary.Count == 0)
                {
                    message = GetMessage.GetMessageWithParam("TM0001", user.LangId, StartDate + " - " + EndDate);
                    return summary;
                }
                // The deletes and inserts of all employees go through one Save of the table.
                table.Save();
            }
            catch (Exception ex)
            {
                // On any error the inner exception's message is preferred and the summary is
                // emptied, so the caller gets an empty list along with the error message.
                message = new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message };
                summary.Clear();
            }
            return summary;
        }

        private static bool IsValid(Dictionary<string, object> row, string date)
        {
            // Ordinal comparison of eight-digit date strings gives date order, and both StartDate
            // and EndDate are inclusive.
            return string.CompareOrdinal(row["StartDate"].ToString(), date) <= 0 && string.CompareOrdinal(row["EndDate"].ToString(), date) >= 0;
        }
    }
}

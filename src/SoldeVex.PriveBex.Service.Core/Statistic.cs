using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.TM;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Monthly statistics of organisation units (PHROM0001 class O), stored in PHRSTATISTIC. The
    /// employees of a unit are those whose PHRPA0002 row names it as Organization; active is
    /// EmployeeStatus 01.
    /// </summary>
    public class Statistic
    {
        /// <summary>
        /// Computes RunType for each unit from ObjectFrom to ObjectTo (blank: open) valid in the
        /// month PeriodMonth of PeriodYear, replaces its stored result and returns the rows:
        /// HC headcount (active employees of the unit on the last day); TO turnover (the unit's
        /// active employees whose row ends in the month and who are not active the day after, in
        /// percent of the mean of the headcounts on the day before the month and on its last
        /// day); AR absence rate (absence days, PHRPA2001, starting in the month of the unit's
        /// active employees on the last day, in percent of their work days in the personal work
        /// schedule).
        /// </summary>
        public static SolreraResult RunningCalculation(string RunType, string ObjectFrom, string ObjectTo, string PeriodMonth, string PeriodYear, string Token)
        {
            var result = new SolreraResult();
            try
            {
                UserData user = UserData.GetByToken(Token);
                if (!new[] { "HC", "TO", "AR" }.Contains(RunType))
                {
                    result.message = GetMessage.GetMessageWithParam("TM0006", user.LangId, RunType);
                    return result;
                }
                var db = DatabaseFactory.Create();
                DateTime first = new DateTime(int.Parse(PeriodYear), int.Parse(PeriodMonth), 1);
                string start = DB8(first), end = DB8(first.AddMonths(1).AddDays(-1)), before = DB8(first.AddDays(-1)), after = DB8(first.AddMonths(1));
                string month = first.Month.ToString("00"), now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var where = TimeManagement.Range("ObjectID", ObjectFrom, ObjectTo);
                where.AddRange(TimeManagement.Where("ObjectClass", "O"));
                where.Add(TimeManagement.Clause("StartDate", WhereClauseOperator.LessThanEqual, end));
                where.Add(TimeManagement.Clause("EndDate", WhereClauseOperator.MoreThanEqual, start));
                var units = db.GetData("PHROM0001", new[] { "DISTINCT ObjectID" }, where).Select(r => r["ObjectID"].ToString()).OrderBy(u => u, StringComparer.Ordinal).ToList();
                var rows = new List<Dictionary<string, object>>();
                foreach (string unit in units)
                {
                    var headcount = Active(db, end, unit);
                    decimal numerator = headcount.Count, denominator = 1;
                    if (RunType == "TO")
                    {
                        var ending = db.GetData("PHRPA0002", TimeManagement.Where("Organization", unit, "EmployeeStatus", "01"))
                            .Where(r => string.CompareOrdinal(r["EndDate"].ToString(), start) >= 0 && string.CompareOrdinal(r["EndDate"].ToString(), end) <= 0)
                            .Select(r => r["EmployeeID"].ToString()).Distinct();
                        var activeAfter = Active(db, after, null);
                        numerator = ending.Count(e => !activeAfter.Contains(e));
                        denominator = (Active(db, before, unit).Count + headcount.Count) / 2m;
                    }
                    else if (RunType == "AR")
                    {
                        numerator = denominator = 0;
                        foreach (string employee in headcount)
                        {
                            var absences = TimeManagement.Where("EmployeeID", employee);
                            absences.AddRange(TimeManagement.Range("StartDate", start, end));
                            numerator += db.GetData("PHRPA2001", absences).Sum(a => a["Number"] is DBNull ? 0m : (decimal)a["Number"]);
                            denominator += (int)new TimeManagement().GetDateWorkDays(employee, start, end);
                        }
                    }
                    rows.Add(new Dictionary<string, object>
                    {
                        { "RunType", RunType }, { "ObjectID", unit }, { "PeriodYear", PeriodYear }, { "PeriodMonth", month },
                        { "Value", RunType == "HC" ? numerator : denominator == 0 ? 0m : Math.Round(numerator * 100 / denominator, 4) },
                        { "Numerator", numerator }, { "Denominator", denominator }, { "CreateBy", user.UserName }, { "CreateDate", now }
                    });
                }
                new SolreraDataTable(db, "PHRSTATISTIC") { DeleteDataRows = rows, NewDataRows = rows }.Save();
                result.data = rows;
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message };
            }
            return result;
        }

        /// <summary>The employees active on date, of the unit (any unit when null).</summary>
        private static HashSet<string> Active(IDatabase db, string date, string unit)
        {
            var where = TimeManagement.Valid(date);
            where.AddRange(TimeManagement.Where("EmployeeStatus", "01"));
            if (unit != null) where.AddRange(TimeManagement.Where("Organization", unit));
            return new HashSet<string>(db.GetData("PHRPA0002", new[] { "DISTINCT EmployeeID" }, where).Select(r => r["EmployeeID"].ToString()));
        }

        private static string DB8(DateTime d)
        {
            return DateConverter.Instance.DatetimeToDateStrDB8(d);
        }
    }
}

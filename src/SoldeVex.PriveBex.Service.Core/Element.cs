using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Business.AuthorizationObject;
using SoldeVex.PriveBex.Business.TM;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>Absence quotas (PHRPA2006) generated for a selection of employees.</summary>
    public class Element
    {
        /// <summary>
        /// The quota rows (not saved) of QuotaType, valid from StartDate to EndDate and deducted from
        /// StartDeduction to EndDeduction, of the active employees on StartDate from EmpStart to
        /// EmpEnd, of EmpType / EmpSubType and pay grade GradeStart to GradeEnd (blank: any), that
        /// the user may reach through MenuID and whose whole years of service on StartDate (since
        /// their first PHRPA0002 row) lie from YosMin to YosMax (blank: open). Each gets Quota
        /// days; GenerateType 2 prorates it by the days of PeriodFrom to PeriodTo in service.
        /// </summary>
        public SolreraResult GenerateAbsenceQuota(string GenerateType, string StartDate, string EndDate, string PeriodFrom, string PeriodTo, string YosMin, string YosMax, string StartDeduction, string EndDeduction, string QuotaType, string Quota, string EmpType, string EmpSubType, string GradeStart, string GradeEnd, string EmpStart, string EmpEnd, string MenuID, string Token)
        {
            var result = new SolreraResult();
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                var allowed = new AuthObject().ListEmpIDAuth(MenuID, user.LangId).First()["EmployeeID"].ToString().Split(',');
                var employees = TimeManagement.Employees(StartDate, EmpStart, EmpEnd,
                    ("PHRPA0002", "EmployeeStatus", WhereClauseOperator.Equal, "01"), ("PHRPA0002", "EmployeeType", WhereClauseOperator.Equal, EmpType),
                    ("PHRPA0002", "EmployeeSubType", WhereClauseOperator.Equal, EmpSubType), ("PHRPA0003", "PayrollGrade", WhereClauseOperator.MoreThanEqual, GradeStart),
                    ("PHRPA0003", "PayrollGrade", WhereClauseOperator.LessThanEqual, GradeEnd)).Intersect(allowed);
                IDatabase db = DatabaseFactory.Create();
                DateTime start = DateConverter.Instance.DateStrDB8ToDatetime(StartDate);
                DateTime periodFrom = DateConverter.Instance.DateStrDB8ToDatetime(PeriodFrom), periodTo = DateConverter.Instance.DateStrDB8ToDatetime(PeriodTo);
                decimal quota = decimal.Parse(Quota, CultureInfo.InvariantCulture);
                var rows = new List<Dictionary<string, object>>();
                foreach (string employee in employees)
                {
                    string hired = db.GetData("PHRPA0002", new[] { "MIN(StartDate) AS HiringDate" }, TimeManagement.Where("EmployeeID", employee)).First()["HiringDate"].ToString();
                    DateTime hire = DateConverter.Instance.DateStrDB8ToDatetime(hired);
                    int years = start.Year - hire.Year - (start.Month * 100 + start.Day < hire.Month * 100 + hire.Day ? 1 : 0);
                    if ((YosMin ?? "").Trim() != "" && years < int.Parse(YosMin)) continue;
                    if ((YosMax ?? "").Trim() != "" && years > int.Parse(YosMax)) continue;
                    decimal days = quota;
                    if (GenerateType == "2")
                    {
                        double inService = (periodTo - (hire > periodFrom ? hire : periodFrom)).TotalDays + 1;
                        days = Math.Round(quota * (decimal)Math.Max(0, inService) / (decimal)((periodTo - periodFrom).TotalDays + 1), 2);
                    }
                    rows.Add(new Dictionary<string, object>
                    {
                        { "EmployeeID", employee }, { "QuotaType", QuotaType }, { "StartDate", StartDate }, { "EndDate", EndDate },
                        { "StartDeduction", StartDeduction }, { "EndDeduction", EndDeduction }, { "Quota", days },
                        { "HiringDate", hired }, { "YearOfService", years }
                    });
                }
                result.data = rows;
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message };
            }
            return result;
        }
    }
}

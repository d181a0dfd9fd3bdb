using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Business.AuthorizationObject;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.PY
{
    /// <summary>
    /// Payroll administration of the PY web services: deleting payroll results, mass changes of
    /// pay master data and the payroll calendar. The web services call it through Instance on a
    /// new object, so Instance is this object. Jobs that change data answer a SolreraResult.
    /// </summary>
    public class PY_PARAM
    {
        private readonly IDatabase db = DatabaseFactory.Create();

        public PY_PARAM Instance { get { return this; } }

        /// <summary>
        /// The results that may be deleted: one row per employee paid in the current period of the
        /// pay group (control not closed), with the payment of the run; employees EmpFrom..EmpTo (one
        /// given: that one), of CompanyID when given, and of those the user may reach through menu
        /// MenuID when the menu has an authorisation object.
        /// </summary>
        public object GetDeletePayrollList(string EmpTo, string EmpFrom, string CompanyID, string PayrollGroup, string MenuID, string Token)
        {
            UserData user = UserData.GetByToken(Token);
            var list = new List<Dictionary<string, object>>();
            var control = Control(PayrollGroup);
            if (control == null || control["StatusCode"].ToString() == "C") return list;
            string period = control["CurrentPeriod"].ToString();
            var where = PayrollRun.Eq("RunPeriod", period).Concat(PayrollRun.Eq("PayrollGroup", PayrollGroup)).Concat(PayrollRun.Eq("WageType", PayrollRun.NetPay)).ToList();
            where.AddRange(PayrollRun.EmployeeRange(EmpFrom ?? "", EmpTo ?? ""));
            var rows = Authorised(db, db.GetData("PHRPYRESULT", where), MenuID, user);
            foreach (var employee in rows.GroupBy(r => r["EmployeeID"].ToString()).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var own = employee.FirstOrDefault(r => r["ForPeriod"].ToString() == period) ?? employee.First();
                if (!string.IsNullOrEmpty(CompanyID) && own["CompanyID"].ToString() != CompanyID) continue;
                list.Add(new Dictionary<string, object>
                {
                    { "EmployeeID", employee.Key }, { "FullName", FullName(employee.Key) }, { "RunPeriod", period }, { "PayrollGroup", PayrollGroup },
                    { "CompanyID", own["CompanyID"] }, { "PayDate", own["PayDate"] }, { "Payment", employee.Sum(r => (decimal)r["Amount"]) }
                });
            }
            return list;
        }

        /// <summary>
        /// Deletes the results of the given rows (EmployeeID, PayrollGroup, RunPeriod): all or, when
        /// one of them is not of the current period of an open pay group, none.
        /// </summary>
        public object DeletePayroll(List<Dictionary<string, object>> data, string Token)
        {
            return Answer(Token, user =>
            {
                var table = new SolreraDataTable(db, "PHRPYRESULT") { DeleteDataRows = new List<Dictionary<string, object>>() };
                var deleted = new List<object>();
                foreach (var item in data ?? new List<Dictionary<string, object>>())
                {
                    string employee = Value(item, "EmployeeID"), group = Value(item, "PayrollGroup"), period = Value(item, "RunPeriod");
                    var control = Control(group);
                    if (control == null || control["StatusCode"].ToString() == "C" || control["CurrentPeriod"].ToString() != period)
                        throw new InvalidOperationException("The payroll of employee " + employee + " for " + period + " is not of the open period of pay group " + group + ".");
                    var rows = db.GetData("PHRPYRESULT", PayrollRun.Eq("EmployeeID", employee).Concat(PayrollRun.Eq("RunPeriod", period)).Concat(PayrollRun.Eq("PayrollGroup", group)).ToList()).ToList();
                    table.DeleteDataRows.AddRange(rows);
                    deleted.Add(new { EmployeeID = employee, PayrollGroup = group, RunPeriod = period, Rows = rows.Count });
                }
                table.Save();
                return deleted;
            }, "Payroll results deleted.");
        }

        /// <summary>
        /// The pay master data rows of a wage type for mass changes. ParamWageType: WageType,
        /// TableName (PHRPA0004 regular, the default; PHRPA0005 irregular; PHRPA0015 transactions),
        /// StartDate/EndDate (rows valid at some day between; default today). ParamEmp filters the
        /// employees active on EndDate: EmployeeFrom/EmployeeTo (one given: that one), CompanyID,
        /// PayrollGroup, CostCenter, EmployeeType. Each row carries TableName and FullName.
        /// </summary>
        public object GetListMassData(Dictionary<string, object> ParamWageType, Dictionary<string, object> ParamEmp)
        {
            string table = MassTable(Value(ParamWageType, "TableName"));
            string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
            string start = Value(ParamWageType, "StartDate"), end = Value(ParamWageType, "EndDate");
            if (start == "") start = today;
            if (end == "") end = start;
            var where = PayrollRun.ValidOn(end).Concat(PayrollRun.Eq("EmployeeStatus", "01")).ToList();
            foreach (string field in new[] { "CompanyID", "PayrollGroup", "CostCenter", "EmployeeType" })
                if (Value(ParamEmp, field) != "") where.AddRange(PayrollRun.Eq(field, Value(ParamEmp, field)));
            where.AddRange(PayrollRun.EmployeeRange(Value(ParamEmp, "EmployeeFrom"), Value(ParamEmp, "EmployeeTo")));
            var employees = new HashSet<string>(db.GetData("PHRPA0002", where).Select(r => r["EmployeeID"].ToString()));

            var rows = db.GetData(table, PayrollRun.Eq("WageType", Value(ParamWageType, "WageType")).Concat(PayrollRun.Overlap(start, end)).ToList())
                .Where(r => employees.Contains(r["EmployeeID"].ToString())).OrderBy(r => r["EmployeeID"].ToString(), StringComparer.Ordinal).ToList();
            foreach (var row in rows)
            {
                row["TableName"] = table;
                row["FullName"] = FullName(row["EmployeeID"].ToString());
            }
            return rows;
        }

        /// <summary>
        /// Applies mass changes in one transaction: each row (TableName, EmployeeID, WageType,
        /// StartDate, Sequence default 1, and the new Amount, EndDate, Number, Notes) changes the row
        /// of that key or, when there is none, is added (EndDate default 99991231); an added
        /// regular pay row ends the employee's row of the wage type that was valid on its StartDate
        /// the day before.
        /// </summary>
        public object ExecuteMassData(List<Dictionary<string, object>> data, string Token)
        {
            return Answer(Token, user =>
            {
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var database = ((DatabaseBase)db).Database;
                var saved = new List<object>();
                database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var item in data ?? new List<Dictionary<string, object>>())
                    {
                        string table = MassTable(Value(item, "TableName")), start = Value(item, "StartDate");
                        var row = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
                        row.Remove("TableName"); row.Remove("FullName"); row.Remove("CreateBy"); row.Remove("CreateDate");
                        if (Value(row, "Sequence") == "") row["Sequence"] = 1;
                        row["ChangeBy"] = user.UserName; row["ChangeDate"] = now;
                        var key = PayrollRun.Eq("EmployeeID", Value(row, "EmployeeID")).Concat(PayrollRun.Eq("WageType", Value(row, "WageType"))).ToList();
                        var target = new SolreraDataTable(db, table) { NewDataRows = new List<Dictionary<string, object>>(), UpdateDataRows = new List<Dictionary<string, object>>() };
                        if (db.GetData(table, key.Concat(PayrollRun.Eq("StartDate", start)).Concat(PayrollRun.Eq("Sequence", row["Sequence"])).ToList()).Any())
                            target.UpdateDataRows.Add(row);
                        else
                        {
                            if (Value(row, "EndDate") == "") row["EndDate"] = "99991231";
                            row["CreateBy"] = user.UserName; row["CreateDate"] = now;
                            if (table == "PHRPA0004")
                                foreach (var previous in db.GetData(table, key.Concat(PayrollRun.ValidOn(start)).ToList()).Where(r => string.CompareOrdinal(r["StartDate"].ToString(), start) < 0))
                                {
                                    previous["EndDate"] = DateConverter.Instance.DatetimeToDateStrDB8(DateConverter.Instance.DateStrDB8ToDatetime(start).AddDays(-1));
                                    previous["ChangeBy"] = user.UserName; previous["ChangeDate"] = now;
                                    target.UpdateDataRows.Add(previous);
                                }
                            target.NewDataRows.Add(row);
                        }
                        target.SaveNonCommit(Token);
                        saved.Add(new { TableName = table, EmployeeID = row["EmployeeID"], WageType = row["WageType"], StartDate = start, Added = target.NewDataRows.Count > 0 });
                    }
                    database.CommitTransaction();
                }
                finally
                {
                    database.CloseTransaction();
                }
                return saved;
            }, "Mass data saved.");
        }

        /// <summary>
        /// Makes the monthly periods of payroll calendar PayrollPeriod for the years year_from to
        /// year_to (PHRPYPERIOD: Period yyyyMM from the first to the last day of the month, paid on
        /// the last day), replacing the calendar's periods of those years.
        /// </summary>
        public object GeneratePayrollDate(string PayrollPeriod, string year_from, string year_to, string Token)
        {
            return Answer(Token, user =>
            {
                int from = int.Parse(year_from), to = int.Parse(year_to);
                if (string.IsNullOrWhiteSpace(PayrollPeriod) || from < 1900 || to < from || to > 9998)
                    throw new ArgumentException("Give a payroll calendar and the years from and to.");
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                var table = new SolreraDataTable(db, "PHRPYPERIOD")
                {
                    DeleteDataRows = db.GetData("PHRPYPERIOD", PayrollRun.Eq("PayrollPeriod", PayrollPeriod)).Where(r =>
                    {
                        int year = int.Parse(r["Period"].ToString().Substring(0, 4));
                        return year >= from && year <= to;
                    }).ToList(),
                    NewDataRows = new List<Dictionary<string, object>>()
                };
                for (var month = new DateTime(from, 1, 1); month.Year <= to; month = month.AddMonths(1))
                {
                    string last = DateConverter.Instance.DatetimeToDateStrDB8(month.AddMonths(1).AddDays(-1));
                    table.NewDataRows.Add(new Dictionary<string, object>
                    {
                        { "PayrollPeriod", PayrollPeriod }, { "Period", month.ToString("yyyyMM", CultureInfo.InvariantCulture) },
                        { "StartDate", DateConverter.Instance.DatetimeToDateStrDB8(month) }, { "EndDate", last }, { "PayDate", last },
                        { "CreateBy", user.UserName }, { "CreateDate", now }
                    });
                }
                table.Save();
                return table.NewDataRows;
            }, "Payroll dates generated.");
        }

        /// <summary>
        /// The rows of the employees the user may reach through menu menuId (SMENU.AuthorizationObject
        /// set; AuthObject), or all rows when the menu has no authorisation object.
        /// </summary>
        internal static List<Dictionary<string, object>> Authorised(IDatabase db, IEnumerable<Dictionary<string, object>> rows, string menuId, UserData user)
        {
            var menu = db.GetData("SMENU", PayrollRun.Eq("MenuId", menuId ?? "")).FirstOrDefault();
            if (menu == null || menu["AuthorizationObject"].ToString() == "") return rows.ToList();
            var allowed = new AuthObject().ListEmpIDAuth(menuId, user.LangId).First()["EmployeeID"].ToString().Replace(" ", "").Split(',');
            return rows.Where(r => allowed.Contains(r["EmployeeID"].ToString())).ToList();
        }

        private static string MassTable(string table)
        {
            if (table == "") return "PHRPA0004";
            if (table != "PHRPA0004" && table != "PHRPA0005" && table != "PHRPA0015")
                throw new ArgumentException("Mass data are kept in PHRPA0004, PHRPA0005 or PHRPA0015, not in " + table + ".");
            return table;
        }

        private Dictionary<string, object> Control(string group)
        {
            return db.GetData("PHRPYCONTROL", PayrollRun.Eq("PayrollGroup", group ?? "")).FirstOrDefault();
        }

        private string FullName(string employee)
        {
            var row = db.GetData("PHRPA0001", PayrollRun.Eq("EmployeeID", employee)).OrderBy(r => r["StartDate"].ToString()).LastOrDefault();
            return row == null ? "" : row["FullName"].ToString();
        }

        private static string Value(Dictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        /// <summary>The job's data in a successful result, or its error in the message.</summary>
        private static SolreraResult Answer(string token, Func<UserData, object> job, string text)
        {
            var result = new SolreraResult();
            try
            {
                result.data = job(UserData.GetByToken(token));
                result.success = true;
                result.message.type = MessageType.Success;
                result.message.text = text;
            }
            catch (Exception ex)
            {
                result.message.type = MessageType.Error;
                result.message.text = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }
            return result;
        }
    }
}

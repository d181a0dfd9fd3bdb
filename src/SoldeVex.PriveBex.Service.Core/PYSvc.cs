/*
 * Handles the payroll web calls: reads of PHRPY tables filtered by equal values, a pass-through to
 * the payroll run, and create, read, update and delete of a pay group's PHRPYCONTROL row. One
 * database handle per instance serves every method. The control-row methods run their work inside
 * Answer, which returns the job's result as JSON in a SolreraResult and turns any exception into
 * an error message. Save raises an exception when SaveTableData reports an error, so Answer sees
 * that as a failure too. Update keeps the stored RetroLimit, and Delete resends the stored fields,
 * so callers only pass what they may change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.PY;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Payroll service of the PY web services: the payroll tables, the payroll run and the payroll
    /// control of a pay group (PHRPYCONTROL: StatusCode N open, C closed; CurrentPeriod, the
    /// period the run pays, and RetroLimit, the first period a retro run may compute again, as
    /// yyyyMM).
    /// </summary>
    public class PYSvc
    {
        /// <summary>
        /// Created once per PYSvc, and used by getData, the control methods, Control and Save
        /// alike.
        /// </summary>
        private readonly IDatabase db = DatabaseFactory.Create();

        /// <summary>
        /// The rows, as a JSON string, of payroll table tablename (PHRPY...; any other table gives
        /// none) whose fields equal the values of param.
        /// </summary>
        public object getData(string tablename, Dictionary<string, object> param)
        {
            // A null name, or one not starting with PHRPY in any letter case, gets an empty JSON
            // array instead of an error; "phrpyabc" would still pass.
            if (tablename == null || !tablename.StartsWith("PHRPY", StringComparison.OrdinalIgnoreCase))
                return JSONHelper.objectToJson(new object[0]);
            // Each param entry becomes the clauses PayrollRun.Eq builds from its key and its value
            // as a string, with a null value kept as null. A null or empty param gives no clauses,
            // so every row of the table is returned.
            var where = (param ?? new Dictionary<string, object>()).SelectMany(p => PayrollRun.Eq(p.Key, p.Value == null ? null : p.Value.ToString())).ToList();
            return JSONHelper.objectToJson(db.GetData(tablename, where));
        }

        /// <summary>The payroll run of the tax tables' rule (Business.PY.PayrollExecution) for these arguments.</summary>
        public void PayrollExecution(string PayrollPeriod, string PayrollGroup, string PayrollArea, string PayrollEmpType, string PayrollEmpSubType, string EmployeeStart, string EmployeeEnd, string ProcessType, bool ForceRetro, string ForceRetroMonth, string ForceRetroYear, bool Simulate, string Token, string ViewLog, out SolreraResult Result)
        {
            // These keys are how the arguments reach PayrollRunExecution; renaming a key changes
            // what the run receives.
            var param = new Dictionary<string, object>
            {
                { "period", PayrollPeriod }, { "payGroup", PayrollGroup }, { "empArea", PayrollArea }, { "empType", PayrollEmpType },
                { "empSubType", PayrollEmpSubType }, { "empIDStart", EmployeeStart }, { "empIDEnd", EmployeeEnd }, { "payrollStatus", ProcessType },
                { "forceRetro", ForceRetro }, { "forceRetroMonth", ForceRetroMonth }, { "forceRetroYear", ForceRetroYear },
                { "simulate", Simulate }, { "viewLog", ViewLog }, { "Token", Token }
            };
            // The out parameter must be assigned before it can be passed by ref. If the run sets
            // nothing, callers get this empty result.
            Result = new SolreraResult();
            new PriveBex.Business.PY.PayrollExecution().PayrollRunExecution(param, ref Result);
        }

        /// <summary>The payroll control rows (JSON) of the pay group pay_group_detail of the JSON param (none given: all).</summary>
        public SolreraResult GetPayrollControl(string param)
        {
            return Answer(() =>
            {
                // A blank param skips parsing. Malformed JSON throws, and Answer reports it as an
                // error.
                var dict = string.IsNullOrWhiteSpace(param) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
                object group;
                // A missing, null or "" pay_group_detail adds no clause, so all control rows come
                // back; {"pay_group_detail":"G1"} returns only G1's rows.
                var where = dict != null && dict.TryGetValue("pay_group_detail", out group) && group != null && group.ToString() != ""
                    ? PayrollRun.Eq("PayrollGroup", group.ToString()) : new List<WhereClause>();
                return db.GetData("PHRPYCONTROL", where).ToList();
            }, null);
        }

        public SolreraResult CreatePayrollControl(string PayrollGroup, string StatusCode, string Period, string Limit, string Token)
        {
            return Answer(() =>
            {
                // A second create for the same group fails here, before any insert.
                if (Control(PayrollGroup) != null) throw new InvalidOperationException("Pay group " + PayrollGroup + " already has a payroll control.");
                return Save(PayrollGroup, StatusCode, Period, Limit, ActionSave.Insert, Token);
            }, "Payroll control of pay group " + PayrollGroup + " created.");
        }

        public SolreraResult UpdatePayrollControl(string PayrollGroup, string StatusCode, string Period, string Token)
        {
            return Answer(() =>
            {
                var control = Control(PayrollGroup);
                if (control == null) throw new InvalidOperationException("Pay group " + PayrollGroup + " has no payroll control.");
                // RetroLimit comes from the stored row, so an update changes only the status and
                // the current period.
                return Save(PayrollGroup, StatusCode, Period, control["RetroLimit"], ActionSave.Update, Token);
            }, "Payroll control of pay group " + PayrollGroup + " updated.");
        }

        public SolreraResult DeletePayrollControl(string PayrollGroup, string Token)
        {
            return Answer(() =>
            {
                var control = Control(PayrollGroup);
                if (control == null) throw new InvalidOperationException("Pay group " + PayrollGroup + " has no payroll control.");
                // The stored values are resent so the row handed to SaveTableData is complete.
                return Save(PayrollGroup, control["StatusCode"], control["CurrentPeriod"], control["RetroLimit"], ActionSave.Delete, Token);
            }, "Payroll control of pay group " + PayrollGroup + " deleted.");
        }

        private Dictionary<string, object> Control(string group)
        {
            // Returns null when the group has no row; the create, update and delete checks depend
            // on that.
            return db.GetData("PHRPYCONTROL", PayrollRun.Eq("PayrollGroup", group)).FirstOrDefault();
        }

        private IEnumerable<Dictionary<string, object>> Save(string group, object status, object period, object limit, ActionSave action, string token)
        {
            var message = new SolreraMessage();
            var row = new Dictionary<string, object> { { "PayrollGroup", group }, { "StatusCode", status }, { "CurrentPeriod", period }, { "RetroLimit", limit } };
            var saved = InsertData.Instance.SaveTableData("PHRPYCONTROL", new[] { row }, action, token, ref message).ToList();
            // SaveTableData reports errors in message. Raising them as an exception here makes
            // Answer return success false with that text.
            if (message.type == MessageType.Error) throw new InvalidOperationException(message.text);
            return saved;
        }

        /// <summary>success with data as JSON and the text, or the error of the job in message.</summary>
        private static SolreraResult Answer(Func<object> job, string text)
        {
            var result = new SolreraResult();
            try
            {
                result.data = JSONHelper.objectToJson(job());
                result.success = true;
                result.message.type = MessageType.Success;
                result.message.text = text;
            }
            catch (Exception ex)
            {
                // On failure data stays unset and success stays false, and the exception text
                // replaces the success text.
                result.message.type = MessageType.Error;
                result.message.text = ex.Message;
            }
            return result;
        }
    }
}

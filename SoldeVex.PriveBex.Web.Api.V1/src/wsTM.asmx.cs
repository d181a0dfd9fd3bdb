/*
 * Exposes SOAP web methods for time management: work days, personal work schedules, moving master
 * data to payroll, absence quotas, and clock-in and clock-out attendance. Each method builds a
 * fresh business or data object per call, forwards its arguments and maps the outcome onto a
 * SolreraResult. Errors come back through a ref SolreraMessage or a ref error string, and error
 * text is what turns success to false. The payroll methods take one JSON object string and read a
 * fixed set of keys from it. Returned data is mostly serialized to a JSON string first.
 */
using SoldeVex.PriveBex.Business.TM;
using SoldeVex.PriveBex.Core.Application.Message;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Web;
using System.Web.Services;
using static System.Net.Mime.MediaTypeNames;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for wsTM
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class TM : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult GetDateWorkDays(string emp_id, string keyDateStart, string keyDateEnd)
        {
            var mr = new SolreraResult();
            // The value from TimeManagement goes onto mr.data as it is, without JSON
            // serialization. No error channel is read, so success and message keep their
            // constructed values.
            var cal = new TimeManagement();

            mr.data = cal.GetDateWorkDays(emp_id, keyDateStart, keyDateEnd);

            return mr;

        }

        [WebMethod]
        public SolreraResult GetPersonalWS(string EmpID, string Year)
        {
            var pw = new PersonalWorkSchedule();
            var mr = new SolreraResult();

            var data = pw.GetPersonalCalendar(EmpID, Year);
            // The calendar is serialized to a JSON string. No error is checked here, so mr.success
            // stays at whatever the constructor set.
            mr.data = Newtonsoft.Json.JsonConvert.SerializeObject(data);

            return mr;
        }

        [WebMethod]
        public SolreraResult GeneratePersonalWS(string EmpStart, string EmpEnd, string year, string Token, string menuid)
        {
            var pw = new PersonalWorkSchedule();
            var mr = new SolreraResult();
            var message = new SolreraMessage();

            // Success starts as true, and only the message text returned through ref can turn it
            // false.
            mr.success = true;

            var data = pw.GeneratePersonalWS(EmpStart, EmpEnd, year, Token, menuid, ref message);
            // Any non-blank text counts as failure. The method returns early with success false
            // and no data, and mr carries only the flag, not the message text.
            if (!String.IsNullOrWhiteSpace(message.text))
            {
                mr.success = false;
                return mr;
            }

            mr.data = Newtonsoft.Json.JsonConvert.SerializeObject(data);

            return mr;
        }


        [WebMethod]
        public SolreraResult GeneratePersonalWSPeriod(string EmpStart, string EmpEnd, string StartDate, string EndDate, string Token, string menuid)
        {
            var pw = new PersonalWorkSchedule();
            var mr = new SolreraResult();
            var message = new SolreraMessage();

            mr.success = true;

            // Follows the same flow as GeneratePersonalWS, but is bounded by a start date and an
            // end date instead of a year. A non-blank message ends the call with success false and
            // no data.
            var data = pw.GeneratePersonalWSPeriod(EmpStart, EmpEnd, StartDate, EndDate, Token, menuid, ref message);
            if (!String.IsNullOrWhiteSpace(message.text))
            {
                mr.success = false;
                return mr;
            }

            mr.data = Newtonsoft.Json.JsonConvert.SerializeObject(data);

            return mr;

        }

        [WebMethod]
        public SolreraResult DeleteRecordMdToPayroll(string param, string Token)
        {
            // param must be a JSON object, and every key read below must be present or the indexer
            // throws KeyNotFoundException. A value that is not a JSON string, such as the number
            // 5, deserializes to a long, so 'as string' yields null for it.
            var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, Object>>(param);

            string FromDate = dict["FromDate"] as string;
            string ToDate = dict["ToDate"] as string;
            string CompanyID = dict["CompanyID"] as string;
            string EmployeeArea = dict["EmployeeArea"] as string;
            string EmployeeOffice = dict["EmployeeOffice"] as string;
            string EmployeeType = dict["EmployeeType"] as string;
            string EmployeeSubType = dict["EmployeeSubType"] as string;
            string EmployeeStatus = dict["EmployeeStatus"] as string;
            string EmployeeIDFrom = dict["EmployeeIDFrom"] as string;
            string EmployeeIDTo = dict["EmployeeIDTo"] as string;
            string PayrollDate = dict["PayrollDate"] as string;
            string PayrollGroup = dict["PayrollGroup"] as string;
            string PayrollType = dict["PayrollType"] as string;
            string PayrollArea = dict["PayrollArea"] as string;
            string PayrollClass = dict["PayrollClass"] as string;
            string PayrollGrade = dict["PayrollGrade"] as string;
            string WorkScheduleType = dict["WorkScheduleType"] as string;
            string Variant = dict["Variant"] as string;
            var mr = new SolreraResult();
            var errorMessage = "";
            // A new TMToPY is created for every request, so nothing carries over between calls
            // through this object.
            var tmToPY = new SoldeVex.PriveBex.Business.TM.TMToPY();

            tmToPY.DeleteRecordMdToPayroll(FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, Token, ref errorMessage);
            // Success depends only on errorMessage: empty or whitespace means true. The text is
            // copied even when empty, so a successful call carries an empty message text.
            mr.success = String.IsNullOrWhiteSpace(errorMessage);
            mr.message.text = errorMessage;

            return mr;
        }

        [WebMethod]
        public SolreraResult Get_Execute_MD_To_Payroll(string param, string Token)
        {

            // Reads the same eighteen keys as DeleteRecordMdToPayroll, so the same rules on
            // missing keys and non-string values apply.
            var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, Object>>(param);

            string FromDate = dict["FromDate"] as string;
            string ToDate = dict["ToDate"] as string;
            string CompanyID = dict["CompanyID"] as string;
            string EmployeeArea = dict["EmployeeArea"] as string;
            string EmployeeOffice = dict["EmployeeOffice"] as string;
            string EmployeeType = dict["EmployeeType"] as string;
            string EmployeeSubType = dict["EmployeeSubType"] as string;
            string EmployeeStatus = dict["EmployeeStatus"] as string;
            string EmployeeIDFrom = dict["EmployeeIDFrom"] as string;
            string EmployeeIDTo = dict["EmployeeIDTo"] as string;
            string PayrollDate = dict["PayrollDate"] as string;
            string PayrollGroup = dict["PayrollGroup"] as string;
            string PayrollType = dict["PayrollType"] as string;
            string PayrollArea = dict["PayrollArea"] as string;
            string PayrollClass = dict["PayrollClass"] as string;
            string PayrollGrade = dict["PayrollGrade"] as string;
            string WorkScheduleType = dict["WorkScheduleType"] as string;
            string Variant = dict["Variant"] as string;
            var mr = new SolreraResult();
            // Success is preset to true, and the message is written only when error text comes
            // back, unlike DeleteRecordMdToPayroll, which always writes the text.
            mr.success = true;
            var errorMessage = "";
            var tmToPY = new SoldeVex.PriveBex.Business.TM.TMToPY();

            tmToPY.Get_Execute_MD_To_Payroll(FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, Token, ref errorMessage);

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                mr.success = false;
                mr.message.text = errorMessage;
            }

            return mr;
        }
        [WebMethod]
        public SolreraResult UpdateMDToPayroll(string param, string Token)
        {

            // Reads twenty keys, including Payroll and AbsenceneQuota. Every one of them must
            // exist in param, or the indexer throws before any payroll work starts.
            var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, Object>>(param);

            string FromDate = dict["FromDate"] as string;
            string ToDate = dict["ToDate"] as string;
            string CompanyID = dict["CompanyID"] as string;
            string EmployeeArea = dict["EmployeeArea"] as string;
            string EmployeeOffice = dict["EmployeeOffice"] as string;
            string EmployeeType = dict["EmployeeType"] as string;
            string EmployeeSubType = dict["EmployeeSubType"] as string;
            string EmployeeStatus = dict["EmployeeStatus"] as string;
            string EmployeeIDFrom = dict["EmployeeIDFrom"] as string;
            string EmployeeIDTo = dict["EmployeeIDTo"] as string;
            string PayrollDate = dict["PayrollDate"] as string;
            string PayrollGroup = dict["PayrollGroup"] as string;
            string PayrollType = dict["PayrollType"] as string;
            string PayrollArea = dict["PayrollArea"] as string;
            string PayrollClass = dict["PayrollClass"] as string;
            string PayrollGrade = dict["PayrollGrade"] as string;
            string WorkScheduleType = dict["WorkScheduleType"] as string;
            string Variant = dict["Variant"] as string;
            string Payroll = dict["Payroll"] as string;
            string AbsenceneQuota = dict["AbsenceneQuota"] as string;

            var mr = new SolreraResult();
            var errorMessage = "";
            mr.success = true;
            var tmToPY = new SoldeVex.PriveBex.Business.TM.TMToPY();

            // Token is passed through unchanged. Like the other payroll methods, this one does not
            // turn spaces into '+' as GenerateAbsenceQuota does.
            tmToPY.UpdateMDToPayroll(FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Token, ref errorMessage);

            if (!String.IsNullOrWhiteSpace(errorMessage))
            {
                mr.success = false;
                mr.message.text = errorMessage;
            }


            return mr;
        }

        [WebMethod]
        public SolreraResult Get_View_MD_to_Payroll(string param, string Token)
        {

            // Reads the same key set under the same parsing rules as the other payroll methods.
            var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, Object>>(param);

            string FromDate = dict["FromDate"] as string;
            string ToDate = dict["ToDate"] as string;
            string CompanyID = dict["CompanyID"] as string;
            string EmployeeArea = dict["EmployeeArea"] as string;
            string EmployeeOffice = dict["EmployeeOffice"] as string;
            string EmployeeType = dict["EmployeeType"] as string;
            string EmployeeSubType = dict["EmployeeSubType"] as string;
            string EmployeeStatus = dict["EmployeeStatus"] as string;
            string EmployeeIDFrom = dict["EmployeeIDFrom"] as string;
            string EmployeeIDTo = dict["EmployeeIDTo"] as string;
            string PayrollDate = dict["PayrollDate"] as string;
            string PayrollGroup = dict["PayrollGroup"] as string;
            string PayrollType = dict["PayrollType"] as string;
            string PayrollArea = dict["PayrollArea"] as string;
            string PayrollClass = dict["PayrollClass"] as string;
            string PayrollGrade = dict["PayrollGrade"] as string;
            string WorkScheduleType = dict["WorkScheduleType"] as string;
            string Variant = dict["Variant"] as string;
            // Execution date and time are sent as empty strings and TransacID as zero. The
            // business call can write TransacID back because it is passed by ref.
            string ExecDate = "";
            string ExecTime = "";
            Int64 TransacID = 0;

            var mr = new SolreraResult();
            var errorMessage = "";
            mr.success = true;
            var tmToPY = new SoldeVex.PriveBex.Business.TM.TMToPY();
            ArrayList data = tmToPY.Get_View_MD_to_Payroll(ExecDate, ExecTime, FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, ref errorMessage, ref TransacID);

            // On error the method returns before serializing, so mr.data stays unset and the error
            // text goes into mr.message.
            if (!String.IsNullOrWhiteSpace(errorMessage))
            {
                mr.success = false;
                mr.message.text = errorMessage;
                return mr;
            }

            // The ArrayList returned by TMToPY is serialized to a JSON array string.
            mr.data = Newtonsoft.Json.JsonConvert.SerializeObject(data);



            return mr;
        }

        [WebMethod]
        public SolreraResult SaveToPayroll(string param, string Token)
        {
            // Reads the same key set under the same parsing rules as the other payroll methods.
            var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, Object>>(param);

            string FromDate = dict["FromDate"] as string;
            string ToDate = dict["ToDate"] as string;
            string CompanyID = dict["CompanyID"] as string;
            string EmployeeArea = dict["EmployeeArea"] as string;
            string EmployeeOffice = dict["EmployeeOffice"] as string;
            string EmployeeType = dict["EmployeeType"] as string;
            string EmployeeSubType = dict["EmployeeSubType"] as string;
            string EmployeeStatus = dict["EmployeeStatus"] as string;
            string EmployeeIDFrom = dict["EmployeeIDFrom"] as string;
            string EmployeeIDTo = dict["EmployeeIDTo"] as string;
            string PayrollDate = dict["PayrollDate"] as string;
            string PayrollGroup = dict["PayrollGroup"] as string;
            string PayrollType = dict["PayrollType"] as string;
            string PayrollArea = dict["PayrollArea"] as string;
            string PayrollClass = dict["PayrollClass"] as string;
            string PayrollGrade = dict["PayrollGrade"] as string;
            string WorkScheduleType = dict["WorkScheduleType"] as string;
            string Variant = dict["Variant"] as string;
            Int64 TransacID = 0;

            var mr = new SolreraResult();

            var tmToPY = new SoldeVex.PriveBex.Business.TM.TMToPY();

            // mr is passed by ref, so success, message and data are whatever TMToPY.SaveToPayroll
            // sets; this wrapper adds nothing after the call. TransacID goes in as zero.
            tmToPY.SaveToPayroll(FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, Token, ref TransacID, ref mr);

            return mr;
        }



        [WebMethod]
        public SolreraResult GenerateAbsenceQuota(string GenerateType, string StartDate, string EndDate, string PeriodFrom, string PeriodTo, string YosMin, string YosMax, string StartDeduction, string EndDeduction, string QuotaType, string Quota, string EmpType, string EmpSubType, string GradeStart, string GradeEnd, string EmpStart, string EmpEnd, string MenuID, string Token)
        {

            var mr = new SolreraResult();
            // Restores '+' signs that URL form decoding turned into spaces. A null Token throws
            // here, before the element call.
            Token = Token.Replace(" ", "+");

            var element = new SoldeVex.PriveBex.Service.Core.Element();
            var data = element.GenerateAbsenceQuota(GenerateType, StartDate, EndDate, PeriodFrom, PeriodTo, YosMin, YosMax, StartDeduction, EndDeduction, QuotaType, Quota, EmpType, EmpSubType, GradeStart, GradeEnd, EmpStart, EmpEnd, MenuID, Token);

            // Only the data part of the element result is serialized onto mr.data. mr keeps the
            // success and message it had when constructed.
            mr.data = Newtonsoft.Json.JsonConvert.SerializeObject(data.data);

            return mr;
        }

        //SaveAbsenQuota //simpan perubahan Absen Quota
        [WebMethod]
        public SolreraResult SaveAbsenQuota(string TableName, string Data, string Token)
        {

            // These fully qualified names refer to the same Message types that are imported at the
            // top.
            SoldeVex.PriveBex.Core.Application.Message.SolreraResult mr = new SoldeVex.PriveBex.Core.Application.Message.SolreraResult();
            SoldeVex.PriveBex.Core.Application.Message.SolreraMessage message = new SoldeVex.PriveBex.Core.Application.Message.SolreraMessage();
            mr.success = true;

            Token = Token.Replace(" ", "+");
            var element = new SoldeVex.PriveBex.Data.Element.InsertData();
            element.SaveAbsenQuota(TableName, Data, Token, ref message);


            // A non-blank message makes the call fail, and here the whole message object is copied
            // onto mr, not just the flag.
            if (!String.IsNullOrWhiteSpace(message.text))
            {
                mr.success = false;
                mr.message = message;
            }
            return mr;

        }


        /// <summary>
        /// Create clock-in request
        /// </summary>
        /// <param name="Token">Operator Token</param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult ClockIn(string Token, string AttType)
        {
            SolreraResult mr = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            mr.success = true;
            TimeManagement tm = new TimeManagement();
            tm.ClockInAttendance(Token, AttType, ref message);
            // ClockIn checks with IsNullOrEmpty, so even a whitespace-only message text marks the
            // call as failed. Most other checks in this class use IsNullOrWhiteSpace instead.
            if (!String.IsNullOrEmpty(message.text))
            {
                mr.success = false;
                mr.message = message;
            }
            return mr;
        }

        [WebMethod]
        public SolreraResult getatttype(string Token, string AttType)
        {
            SolreraResult mr = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            mr.success = true;
            TimeManagement tm = new TimeManagement();
            // mr.data is assigned before the error check, so it stays set even when success is
            // then turned false.
            mr.data = tm.GetAttendanceType(Token, ref message);
            if (!String.IsNullOrEmpty(message.text))
            {
                mr.success = false;
                mr.message = message;
            }
            return mr;
        }

        /// <summary>
        /// Create clock-out request
        /// </summary>
        /// <param name="Token">Operator Token</param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult ClockOut(string Token, string AttType)
        {
            SolreraResult mr = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            mr.success = true;
            TimeManagement tm = new TimeManagement();
            // Mirrors ClockIn but calls ClockOutAttendance, and the same IsNullOrEmpty rule
            // decides failure.
            tm.ClockOutAttendance(Token, AttType, ref message);
            if (!String.IsNullOrEmpty(message.text))
            {
                mr.success = false;
                mr.message = message;
            }
            return mr;
        }
    }
}

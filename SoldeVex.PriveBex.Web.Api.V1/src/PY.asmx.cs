/*
 * Exposes payroll operations as ASMX web methods that take JSON text (and usually a token), unpack
 * it into named values, and hand those values to service or business classes. Control-entry calls,
 * getData and PayrollExecution go through PYSvc. The delete-list, mass-data and payroll-date calls
 * go through PY_PARAM, GetXML goes through Business.PY.PY, and NewPayrollExecution goes through
 * Business.PY.PayrollExecution. Every method creates its own service object and the class keeps no
 * fields, so requests share no state here. Each method returns a SolreraResult.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Business.PY;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Published as an ASMX service under the tempuri namespace with a Basic Profile 1.1 binding.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class PY : System.Web.Services.WebService
    {
        /// <summary>
        /// Deserializes _param into a key/value dictionary and passes it with the table name to
        /// PYSvc.getData. The returned object is stored in data as it is, without the
        /// JSONHelper.objectToJson step the later methods use.
        /// </summary>
        [WebMethod]
        public SolreraResult getData(string _tablename, string _param)
        {
            Dictionary<string, object> param = JsonConvert.DeserializeObject<Dictionary<string, object>>(_param);
            PYSvc svc = new PYSvc();
            SolreraResult result = new SolreraResult();
            result.data = svc.getData(_tablename, param);
            svc = null;
            return result;
        }

        /// <summary>
        /// Unpacks a payroll-run request and calls PYSvc.PayrollExecution with fifteen positional
        /// arguments. Area, employee type, employee subtype and the view-log value are always sent
        /// empty.
        /// </summary>
        [WebMethod]
        public SolreraResult PayrollExecution(string param, string Token)
        {
            // The keys PayrollPeriod, PayrollGroup, EmployeeStart, EmployeeEnd, ProcessType,
            // ForceRetro and PayrollAction must all be present, or the dictionary indexer throws
            // KeyNotFoundException.
            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);

            // These as-casts give null when Json.NET stored the value as a non-string, such as a
            // long for a bare JSON number. The ToString calls below accept either form but throw
            // on a JSON null.
            string PayrollPeriod = dict["PayrollPeriod"] as string;
            string PayrollGroup = dict["PayrollGroup"] as string;
            string PayrollArea = "";
            string PayrollEmpType = "";
            string PayrollEmpSubType = "";

            string EmployeeStart = dict["EmployeeStart"].ToString();
            string EmployeeEnd = dict["EmployeeEnd"].ToString();
            string ProcessType = dict["ProcessType"].ToString();
            Boolean ForceRetro = false;

            // Retro is forced only when ForceRetro arrives as the JSON string "1". A numeric 1 is
            // stored as a long, so the cast yields null and ForceRetro stays false.
            string vForceRetro = dict["ForceRetro"] as string;
            string ForceRetroMonth = "";
            string ForceRetroYear = "";
            if (vForceRetro == "1")
            {
                ForceRetro = true;
                string RetroDate = dict["RetroDate"] as string;
                // RetroDate must have at least six characters or Substring throws. For "202403"
                // the month is "03", taken from index 4, and the year is "2024", taken from index
                // 0.
                ForceRetroMonth = RetroDate.Substring(4, 2);
                ForceRetroYear = RetroDate.Substring(0, 4);
            }
            Boolean vSimulate = false;
            string vPayrollAction = dict["PayrollAction"].ToString();
            // A PayrollAction of "0" sets simulate to true. Any other value, such as "1", passes
            // simulate as false.
            if (vPayrollAction == "0")
            {
                vSimulate = true;
            }
            string vViewLog = string.Empty;
            string vToken = Token;

            // This instance does not reach the caller: out requires PayrollExecution to assign
            // vResult, so the method returns whatever the service writes.
            SolreraResult vResult = new SolreraResult();
            PYSvc payrollSvc = new PYSvc();
            payrollSvc.PayrollExecution(PayrollPeriod, PayrollGroup, PayrollArea, PayrollEmpType
                , PayrollEmpSubType, EmployeeStart, EmployeeEnd, ProcessType, ForceRetro, ForceRetroMonth, ForceRetroYear
                , vSimulate, vToken, vViewLog, out vResult);

            return vResult; 
        }

        /// <summary>
        /// Passes the raw param string to PYSvc without parsing it here, and this call takes no
        /// token.
        /// </summary>
        [WebMethod]
        public SolreraResult GetPayrollControl(string param)
        {
            SolreraResult vResult = new SolreraResult();
            PYSvc payrollSvc = new PYSvc();
            vResult = payrollSvc.GetPayrollControl(param);
            return vResult;
        }

        /// <summary>
        /// The status code is always "N" on creation, whatever the request holds. The period and
        /// retro limit come from pay_group_current_period and pay_group_retro_limit.
        /// </summary>
        [WebMethod]
        public SolreraResult CreatePayrollControl(string param, string Token)
        {
            SolreraResult vResult = new SolreraResult();

            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);

            string PayrollGroup = dict["pay_group_detail"].ToString();
            string StatusCode = "N";
            string Period = dict["pay_group_current_period"].ToString();
            string Limit = dict["pay_group_retro_limit"].ToString();


            PYSvc payrollSvc = new PYSvc();
            vResult = payrollSvc.CreatePayrollControl(PayrollGroup, StatusCode, Period, Limit, Token);

            return vResult;
        }

        /// <summary>
        /// Unlike creation, the status is taken from pay_group_status_code and no retro limit is
        /// sent.
        /// </summary>
        [WebMethod]
        public SolreraResult UpdatePayrollControl(string param, string Token)
        {
            SolreraResult vResult = new SolreraResult();

            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);

            string PayrollGroup = dict["pay_group_detail"].ToString();
            string StatusCode = dict["pay_group_status_code"].ToString();
            string Period = dict["pay_group_current_period"].ToString();

            PYSvc payrollSvc = new PYSvc();
            vResult = payrollSvc.UpdatePayrollControl(PayrollGroup, StatusCode, Period, Token);

            return vResult;
        }

        /// <summary>
        /// Only pay_group_detail is read; any other keys in param are ignored.
        /// </summary>
        [WebMethod]
        public SolreraResult DeletePayrollControl(string param, string Token)
        {
            SolreraResult vResult = new SolreraResult();

            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);

            string PayrollGroup = dict["pay_group_detail"].ToString();            

            PYSvc payrollSvc = new PYSvc();
            vResult = payrollSvc.DeletePayrollControl(PayrollGroup, Token);

            return vResult;
        }

        public class Data
        {
            public string key { get; set; }
            public string value { get; set; }
        }
        /// <summary>
        /// All five keys are required. The values are passed to GetDeletePayrollList through
        /// PY_PARAM.Instance with EmpTo before EmpFrom, and the return value goes through
        /// JSONHelper.objectToJson before it is stored in data.
        /// </summary>
        [WebMethod]
        public SolreraResult GetDeletePayrollList(string param, string Token)
        {
            SolreraResult Result = new SolreraResult();
            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            string sEmpTo = dict["EmpTo"].ToString();
            string sEmpFrom = dict["EmpFrom"].ToString();
            string sCompanyID = dict["CompanyID"].ToString();
            string sPayrollGroup = dict["PayrollGroup"].ToString();
            string sMenuID = dict["MenuID"].ToString();

            PY_PARAM paramSvc = new PY_PARAM();
            Result.data = JSONHelper.objectToJson(paramSvc.Instance.GetDeletePayrollList(sEmpTo, sEmpFrom, sCompanyID, sPayrollGroup, sMenuID, Token));
            
            return Result;
        }

        /// <summary>
        /// param must be a JSON array of objects, giving one dictionary per entry. DeletePayroll is
        /// called on the new PY_PARAM object directly, not through its Instance property as the
        /// neighbouring methods do.
        /// </summary>
        [WebMethod]
        public SolreraResult DeletePayrollList(string param, string Token)
        {
            SolreraResult Result = new SolreraResult();
            List<Dictionary<string, object>> dict = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(param);
           
            PY_PARAM paramSvc = new PY_PARAM();
            Result.data = JSONHelper.objectToJson(paramSvc.DeletePayroll(dict, Token));
            return Result;
        }

        /// <summary>
        /// Deserializes two separate JSON objects and passes both to GetListMassData; this call
        /// takes no token.
        /// </summary>
        [WebMethod]
        public SolreraResult GetListMassData(string ParamWageType, string ParamEmp)
        {
            SolreraResult Result = new SolreraResult();
            Dictionary<string, object> dict_ParamWageType = JsonConvert.DeserializeObject<Dictionary<string, object>>(ParamWageType);
            Dictionary<string, object> dict_ParamEmp = JsonConvert.DeserializeObject<Dictionary<string, object>>(ParamEmp);

            PY_PARAM paramSvc = new PY_PARAM();
            Result.data = JSONHelper.objectToJson(paramSvc.Instance.GetListMassData(dict_ParamWageType, dict_ParamEmp));
            return Result;
        }      
        
        /// <summary>
        /// Like DeletePayrollList, expects a JSON array of objects, but calls through
        /// PY_PARAM.Instance.
        /// </summary>
        [WebMethod]
        public SolreraResult ExecuteMassData(string param, string Token)
        {
            SolreraResult Result = new SolreraResult();
            List<Dictionary<string, object>> dict = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(param);

            PY_PARAM paramSvc = new PY_PARAM();
            Result.data = JSONHelper.objectToJson(paramSvc.Instance.ExecuteMassData(dict, Token));
            return Result;
        }


        /// <summary>
        /// The period and year range are passed on as strings, with no parsing or range check at
        /// this level.
        /// </summary>
        [WebMethod]
        public SolreraResult GeneratePayrollDate(string _PayrollPeriod, string _year_from, string _year_to, string Token)
        {
            SolreraResult Result = new SolreraResult();
            PY_PARAM paramSvc = new PY_PARAM();
            Result.data = JSONHelper.objectToJson(paramSvc.Instance.GeneratePayrollDate(_PayrollPeriod,_year_from,_year_to, Token));
            return Result;
        }

        /// <summary>
        /// success is set to true before the business call. An exception from GetXML is not caught
        /// here, so it leaves the method instead of producing a result.
        /// </summary>
        [WebMethod]
        public SolreraResult GetXML(string EmployeeID, string RunPeriodMonth, string RunPeriodYear)
        {
            SolreraResult Result = new SolreraResult();
            Result.success = true;

            SoldeVex.PriveBex.Business.PY.PY py = new Business.PY.PY();

            Result.data = JSONHelper.objectToJson(py.GetXML(EmployeeID, RunPeriodMonth, RunPeriodYear));

            return Result;
        }

        /// <summary>
        /// Builds a named-parameter dictionary instead of positional arguments. Dictionary.Add
        /// throws on a duplicate key, so each name may be added only once.
        /// </summary>
        [WebMethod]
        public SolreraResult NewPayrollExecution(string param, string Token)    
        {
            Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);

            Dictionary<string, object> PayrollProcessParam = new Dictionary<string, object>();
            PayrollProcessParam.Add("period", dict["PayrollPeriod"].ToString());
            PayrollProcessParam.Add("payGroup", dict["PayrollGroup"].ToString());
            PayrollProcessParam.Add("empArea", "");
            PayrollProcessParam.Add("empType", "");
            PayrollProcessParam.Add("empSubType", "");
            PayrollProcessParam.Add("empIDStart", dict["EmployeeStart"].ToString());
            PayrollProcessParam.Add("empIDEnd", dict["EmployeeEnd"].ToString());
            PayrollProcessParam.Add("payrollStatus", dict["ProcessType"].ToString());

            // ToString turns retro on for both the string "1" and the number 1, whereas
            // PayrollExecution accepts only the string.
            string vForceRetro = dict["ForceRetro"].ToString(); // Force Retro
            string vForceRetroMonth = "";
            string vForceRetroYear = "";
            bool vForceRetro_bool = false;
            if (vForceRetro == "1")
            {
                vForceRetro_bool = true;
                // RetroDate is still read with as string, so when retro is forced it must be a
                // JSON string of at least six characters. For "202312" the month becomes "12" and
                // the year "2023".
                string RetroDate = dict["RetroDate"] as string;
                vForceRetroMonth = RetroDate.Substring(4, 2);
                vForceRetroYear = RetroDate.Substring(0, 4);
            }
            PayrollProcessParam.Add("forceRetro", vForceRetro_bool);
            PayrollProcessParam.Add("forceRetroMonth", vForceRetroMonth);
            PayrollProcessParam.Add("forceRetroYear", vForceRetroYear);

            bool vSimulate = false;  // simulate
            string vPayrollAction = dict["PayrollAction"].ToString();
            // Any PayrollAction other than "0" leaves simulate false.
            if (vPayrollAction == "0") vSimulate = true;
            PayrollProcessParam.Add("simulate", vSimulate);
            PayrollProcessParam.Add("viewLog", string.Empty);
            PayrollProcessParam.Add("Token", Token);

            SolreraResult Result = new SolreraResult();

            Business.PY.PayrollExecution Payroll = new Business.PY.PayrollExecution();
            // Result is passed by ref, so PayrollRunExecution receives the instance created above
            // and may fill it in or replace it.
            Payroll.PayrollRunExecution(PayrollProcessParam, ref Result);
            return Result;
        }

    }
}

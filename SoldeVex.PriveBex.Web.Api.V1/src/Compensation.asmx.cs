/*
 * Exposes compensation calculation, saving and export as ASMX methods that forward to the static
 * CompensationCalculation.Instance. The two calculation methods read six named fields from a JSON
 * parameter object and pass them along with MenuID and Token, while the save methods first parse a
 * JSON array of row objects. Because every call goes through the same Instance, any state it holds
 * is shared by all requests.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Business.Compensation;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Common;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Compensation : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        /// <summary>
        /// TO GET FIXED PAY
        /// </summary>
        /// <param name="param"> CEmpSelection, </param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult CalculateCompensationFixed(string param, string MenuID, string Token)
        {
            SolreraResult result = new SolreraResult();
            // Scenario, EmployeeEnd, EmployeeFrom, PayrolDate, AppraisalType and PerfPeriod are
            // all required; a missing key throws KeyNotFoundException and a null value throws on
            // ToString.
            var paramOnJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            string scenario = paramOnJSON["Scenario"].ToString();
            string employeeEnd = paramOnJSON["EmployeeEnd"].ToString();
            string employeeFrom = paramOnJSON["EmployeeFrom"].ToString();
            string payrolDate = paramOnJSON["PayrolDate"].ToString();
            string apraisalType = paramOnJSON["AppraisalType"].ToString();
            string perfPeriod = paramOnJSON["PerfPeriod"].ToString();

            // Note the argument order: employeeEnd precedes employeeFrom, and MenuID and Token sit
            // between the payroll date and the appraisal fields. The returned result replaces the
            // empty one built above.
            result = CompensationCalculation.Instance.CalculateCompensationFixedPay(scenario, employeeEnd, employeeFrom, payrolDate, MenuID, Token, apraisalType, perfPeriod);
            return result;
        }

        /// <summary>
        /// TO GET VARIABLE PAY
        /// </summary>
        /// <param name="param"> CEmpSelection, </param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult CalculateCompensationVariable(string param, string MenuID, string Token)
        {
            SolreraResult result = new SolreraResult();
            var paramOnJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            string scenario = paramOnJSON["Scenario"].ToString();
            string employeeEnd = paramOnJSON["EmployeeEnd"].ToString();
            string employeeFrom = paramOnJSON["EmployeeFrom"].ToString();
            string payrolDate = paramOnJSON["PayrolDate"].ToString();
            string apraisalType = paramOnJSON["AppraisalType"].ToString();
            string perfPeriod = paramOnJSON["PerfPeriod"].ToString();

            // Same parameter parsing and argument order as CalculateCompensationFixed, sent to the
            // variable-pay calculation instead.
            result = CompensationCalculation.Instance.CalculateCompensationVariablePay(scenario, employeeEnd, employeeFrom, payrolDate, MenuID, Token, apraisalType, perfPeriod);
            return result;
        }

        [WebMethod]
        public SolreraResult SavetoMDPayroll(string param, string tableName, string Token)
        {
            SolreraResult result = new SolreraResult();
            // param must be a JSON array of objects, one dictionary per row; the rows go with
            // tableName and Token to SaveCompensationtoMDPayroll, whose result is returned as is.
            var json_table = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(param);
            result = CompensationCalculation.Instance.SaveCompensationtoMDPayroll(json_table, tableName, Token);
            return result;
        }

        [WebMethod]
        public SolreraResult SaveAdjusment(string Scenario, string tableName, string param)
        {
            SolreraResult result = new SolreraResult();
            var json_table = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(param);
            // success is set true before saving and nothing from SaveCompensation is read, so the
            // caller sees success unless the save throws.
            result.success = true;
            CompensationCalculation.Instance.SaveCompensation(tableName, Scenario, json_table);
            return result;
        }

        /// <summary>
        /// To Download Compensation
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult ExportCompensation(string compType, string param)
        {
            SolreraResult result = new SolreraResult();
            result.success = true;

            // param is forwarded as raw text without parsing, and the result comes entirely from
            // ExportDatatoExcel, overriding the success set above.
            result = CompensationCalculation.Instance.ExportDatatoExcel(compType, param);
            return result;
        }
    }
}

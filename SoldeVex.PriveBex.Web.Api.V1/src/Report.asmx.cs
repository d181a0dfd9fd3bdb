/*
 * Exposes report web methods. GetReportParam and GetReportCatalog forward the raw param string and
 * token to the core Report service and return its result as it is, while GetPaySlipPassword looks
 * up a value through GetData.Instance and wraps it in a one-entry dictionary.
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

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Report : System.Web.Services.WebService
    {

        /// <summary>
        /// Returns a fixed string and does nothing else.
        /// </summary>
        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        /// <summary>
        /// The Result created here is replaced by the one the service returns.
        /// </summary>
        [WebMethod]
        public SolreraResult GetReportParam(string param, string Token)
        {
            SolreraResult Result = new SolreraResult();
            SoldeVex.PriveBex.Service.Core.Report svcReport = new SoldeVex.PriveBex.Service.Core.Report();
            Result = svcReport.GetReportParam(param, Token);
            return Result;
        }

        /// <summary>
        /// The param string is passed unparsed; any parsing happens inside the service.
        /// </summary>
        [WebMethod]
        public SolreraResult GetReportCatalog(string param, string Token)
        {
            SolreraResult Result = new SolreraResult();
            SoldeVex.PriveBex.Service.Core.Report svcReport = new SoldeVex.PriveBex.Service.Core.Report();
            Result = svcReport.GetReportCatalog(param, Token);
            return Result;
        }

        /// <summary>
        /// Catches every exception from the lookup and reports its message with success false
        /// instead of throwing to the caller.
        /// </summary>
        [WebMethod]
        public SolreraResult GetPaySlipPassword ( string EmployeeID, string Kode)
        {
            SolreraResult Result = new SolreraResult();
            Result.success = true;
            try
            {
                string ResultValue = SoldeVex.PriveBex.Data.Element.GetData.Instance.GetPaySlipPassword(EmployeeID, Kode);
                // A null or empty value counts as failure with the fixed text "Error", and data is
                // left unset.
                if (string.IsNullOrEmpty(ResultValue))
                {
                    Result.success = false;
                    Result.message.text = "Error";
                }
                else
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add("Hasil", ResultValue);
                    Result.data = dict;
                }
                
            }catch(Exception ex)
            {
                Result.success = false;
                Result.message.text = ex.Message;
            }

            // The outcome is copied into a fresh result that keeps the same success flag and
            // message object but passes data through JSONHelper.objectToJson.
            SolreraResult vResult = new SolreraResult();
            vResult.success = Result.success;
            vResult.data = JSONHelper.objectToJson(Result.data);
            vResult.message = Result.message;

            return vResult;
        }
    }
}

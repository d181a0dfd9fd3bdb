/*
 * Provides one SOAP endpoint that parses three JSON strings into dictionaries and hands them to
 * the business-layer HRLoan singleton, returning its SolreraResult as is.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Common;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for HRLoan
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class HRLoan : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult SimulateLoan(string dataHeader, string dataPayment, string dataRepayment)
        {
            SolreraResult result = new SolreraResult();

            // The header must be one JSON object, while payments and repayments are JSON arrays of
            // objects; for example '[{"a":1}]' becomes a list holding one dictionary. Malformed
            // JSON makes Json.NET throw before the business call.
            Dictionary<string, object> dicHeader = JsonConvert.DeserializeObject<Dictionary<string, object>>(dataHeader);
            List<Dictionary<string, object>> lstPayment = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataPayment);
            List<Dictionary<string, object>> lstRepayment = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataRepayment);

            // The full namespace is needed because this service class is also named HRLoan. The
            // new result from the call replaces the one created above.
            result = SoldeVex.PriveBex.Business.BN.HRLoan.Instance.LoanSimulation(dicHeader, lstPayment, lstRepayment);

            return result;
        }
    }
}

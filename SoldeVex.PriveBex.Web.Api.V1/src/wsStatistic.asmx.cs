/*
 * Exposes a SOAP web method that forwards a statistics calculation request to the core service
 * layer and repackages the answer. The result's data becomes a JSON string, and its success flag
 * and message are copied as they are.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using Newtonsoft.Json;
using System;
using System.ComponentModel.Design;
using System.Web;
using System.Web.Services;
using static System.Net.Mime.MediaTypeNames;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for wsStatistic
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Statistic : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult RunningCalculation(string RunType, string ObjectFrom, string ObjectTo, string PeriodMonth, string PeriodYear, string Token)
        {
            SolreraResult Result = new SolreraResult();

            // Turns spaces back into '+' signs, because URL form decoding reads '+' as a space. A
            // null Token throws here, before any calculation runs.
            Token = Token.Replace(" ", "+");

            SolreraResult data = Service.Core.Statistic.RunningCalculation(RunType, ObjectFrom, ObjectTo, PeriodMonth, PeriodYear, Token);

            Result.data = JsonConvert.SerializeObject(data.data);
            Result.success = data.success;
            Result.message = data.message;

            return Result;
        }
    }
}

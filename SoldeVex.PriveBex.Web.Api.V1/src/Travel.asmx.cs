/*
 * ASMX endpoint that hands a JSON cost list to TravelManagement for calculation and returns the
 * calculated data re-serialized as JSON text.
 */
using SoldeVex.PriveBex.Business.TR;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for Travel
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Travel : System.Web.Services.WebService
    {
        [WebMethod]
        public SolreraResult GetCalculatedCostTravel(string CostData, string Token)
        {
            var result = new SolreraResult();
            var travel = new TravelManagement();
            // CostData must be a JSON array of objects, and each object becomes one string-keyed
            // dictionary; for example, [{"a":1},{"b":2}] gives a list of two dictionaries.
            var data = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(CostData);
            var resultData = travel.GetCalculatedCostTravel(data).data;
            result.data = JSONHelper.objectToJson(resultData);
            return result;
        }


    }
}

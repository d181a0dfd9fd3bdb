/*
 * Provides SOAP endpoints for medical calculations and claim updates. Each one makes a new
 * business-layer Medical object, parses its JSON input with Json.NET and returns a SolreraResult.
 * Some endpoints nest a serialized SolreraResult from the business layer inside the data of the
 * outer one.
 */
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Application.Server;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for Medical
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Medical : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        #region GetPlafon
        [WebMethod]
        public SolreraResult GetPlafon(string Param)
        {
            SolreraResult result = new SolreraResult();

            SoldeVex.PriveBex.Business.BN.Medical bn = new SoldeVex.PriveBex.Business.BN.Medical();
            // Param must be a JSON object holding EmployeeID, StartDate, EndDate and
            // HeaderSequence. A missing key throws KeyNotFoundException, and a null value fails on
            // ToString.
            var Inp = JsonConvert.DeserializeObject<Dictionary<string, object>>(Param);
            string EmployeeID = Inp["EmployeeID"].ToString();
            string StartDate = Inp["StartDate"].ToString();
            string EndDate = Inp["EndDate"].ToString();
            string Sequence = Inp["HeaderSequence"].ToString();
            // The cast requires CalculatePlafond to return a List<Dictionary<string, object>>; any
            // other type throws InvalidCastException.
            var DT = (List<Dictionary<string, object>>)bn.CalculatePlafond(EmployeeID, StartDate, EndDate, Sequence);
            result.data = JSONHelper.objectToJson(DT);
            return result;
        }
        #endregion

        #region CalculateClaim
        [WebMethod]
        public SolreraResult CalculateClaim(string Param, string EmployeeID, string TreatmentType, string FamilyCategory, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();

            SoldeVex.PriveBex.Business.BN.Medical bn = new SoldeVex.PriveBex.Business.BN.Medical();
            // DT is the same list object that CalculateClaim receives. What gets serialized
            // afterwards is that list after any in-place changes the call made.
            List<Dictionary<string, object>> DT = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(Param);
            bn.CalculateClaim(EmployeeID, TreatmentType, FamilyCategory, StartDate, EndDate, DT);
            result.data = JsonConvert.SerializeObject(DT);

            return result;
        }

        #endregion CalculateClaim


        #region CekCostTypeFrequency
        [WebMethod]
        public SolreraResult CekCostTypeFrequency(string EmployeeID, string StartDate, string MedicalFamily, string TreatmentType, string DataCostType, string LangID, string Action)
        {
            SolreraResult result = new SolreraResult();
            SolreraResult result2 = new SolreraResult();

            SoldeVex.PriveBex.Business.BN.Medical bn = new SoldeVex.PriveBex.Business.BN.Medical();

            List<Dictionary<string, object>> DT = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(DataCostType);
            // The business method fills result by reference. The whole SolreraResult is then
            // serialized into result2.data, so the caller gets a JSON-encoded result inside the
            // returned one.
            bn.CekCostTypeFrequency(EmployeeID, StartDate, MedicalFamily, TreatmentType, DT, LangID, Action, ref result);

            result2.data = JSONHelper.objectToJson(result);
            return result2;
        }

        #endregion CekCostTypeFrequency


        #region MassUpdateClaimStatus
        [WebMethod]
        public SolreraResult MassUpdateClaimStatus(string ClaimStatus, string data, string Token)
        {
            SolreraResult result = new SolreraResult();
            // The outer success is set to true here. The business outcome, including its own
            // success flag, travels as JSON in data.
            result.success = true;

            SoldeVex.PriveBex.Business.BN.Medical bn = new SoldeVex.PriveBex.Business.BN.Medical();

            List<Dictionary<string, object>> DT = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(data);

            SolreraResult updateResult = bn.MassUpdateClaimStatus(ClaimStatus, DT, Token);
            result.data = JSONHelper.objectToJson(updateResult);

            return result;
        }

        #endregion MassUpdateClaimStatus
    }
}

/*
 * Exposes employee-review and talent-matrix queries as ASMX web methods that forward to the shared
 * MatrixAnalysis.Instance in the Talent business layer. The single-employee reads pass EmployeeID
 * through and return the business layer's SolreraResult unchanged. SaveEmployeeReview,
 * CreateMatrix and GetDetailEmployeeQuadrant first turn JSON text into dictionaries with
 * Newtonsoft.Json. Malformed JSON therefore throws before the business layer is called, and
 * nothing here catches it.
 */
using Solrera.Data;
using SoldeVex.PriveBex.Business;
using SoldeVex.PriveBex.Business.Cyrorio;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data;
using SoldeVex.PriveBex.Service.Core;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using Solrera.Business.ORM.Factory;
using SoldeVex.PriveBex.Business.ORM;
using SoldeVex.PriveBex.Business.Talent;
using SoldeVex.PriveBex.Data.MatrixAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SoldeVex.PriveBex.Service.Core.Talent;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class EmployeeReview : System.Web.Services.WebService
    {

        /// <summary>
        /// Returns a constant and touches no data.
        /// </summary>
        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult GetQualificationReview(string EmployeeID)
        {
            // The new result is immediately replaced by the business layer's return, so every
            // field comes from GetQualificationReview. The same holds for each lookup below.
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetQualificationReview(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult GetSalaryReview(string EmployeeID)
        {
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetSalaryReview(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult GetKPIReview(string EmployeeID)
        {
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetKPIReview(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult GetJobResponsibilities(string EmployeeID)
        {
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetJobResponsibilities(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult GetDashboardReview(string EmployeeID)
        {
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetDashboardReview(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult GetEmployeeReviewSummary(string EmployeeID)
        {
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetEmployeeReviewSummary(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult GetCompensation(string EmployeeID)
        {
            SolreraResult result = new SolreraResult();
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetCompensation(EmployeeID);
            return result;
        }

        [WebMethod]
        public SolreraResult SaveEmployeeReview(string Data, string Token)
        {
            SolreraResult result = new SolreraResult();
            // Data must be a JSON array of objects. For example, [{"Score":3},{"Score":4}] yields
            // two dictionaries, with whole numbers boxed as long by Newtonsoft's default. A single
            // object in place of an array fails to deserialize.
            var lstParam = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(Data);
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.SaveEmployeeReview(lstParam, Token);
            return result;
        }

        [WebMethod]
        public SolreraResult CreateMatrix(string ParamMA, string ParamE)
        {
            SolreraResult result = new SolreraResult();
            // ParamMA and ParamE must each be one JSON object. Nested objects or arrays inside
            // them remain JObject or JArray values for MatrixNB to read.
            var matrixParam = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(ParamMA);
            var employeeParam = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(ParamE);
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.MatrixNB(matrixParam, employeeParam);
            return result;
        }

        [WebMethod]
        public SolreraResult GetDetailEmployeeQuadrant(string ParamMA, string ParamE, string Quadrant)
        {
            SolreraResult result = new SolreraResult();
            var matrixParam = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(ParamMA);
            var employeeParam = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(ParamE);
            // Quadrant stays a string. ParamMA and ParamE are parsed exactly as in CreateMatrix,
            // so the same two JSON objects are accepted here.
            result = SoldeVex.PriveBex.Business.Talent.MatrixAnalysis.Instance.GetDetailEmployeeQuadrant(matrixParam, employeeParam, Quadrant);
            return result;
        }

    }
}

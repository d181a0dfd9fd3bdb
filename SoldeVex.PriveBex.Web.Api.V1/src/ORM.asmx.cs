/*
 * Exposes organization-chart, cost-center, authorization, search, upload, export and
 * relation-check operations as ASMX web methods. Each method builds a SolreraResult and hands the
 * real work to another object: a new OrgChart service for charts, a new business ORM object, or
 * the shared Instance of the business ORM class, UploadData or GetData. Several methods first turn
 * spaces in Token back into plus signs before forwarding it. The upload and export methods
 * serialize their payload into a JSON or XML string chosen by OutputType. The class itself holds
 * no fields, so calls do not depend on each other's order.
 */
using SoldeVex.PriveBex.Business.ORM;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Element;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1 {
    /// <summary>
    /// Summary description for ORM
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class ORM : System.Web.Services.WebService {
        [WebMethod]
        public SolreraResult GenerateItemChart(string StartDate, string EndDate, string ObjectID, string Template, string Token, string param_layer, string Staff) {
            SolreraResult result = new SolreraResult();
            // Form and query decoding turns a '+' into a space, so any plus signs in the token
            // arrive as spaces; this puts them back before the token is passed on. A null Token
            // throws here.
            Token = Token.Replace(" ", "+");

            SoldeVex.PriveBex.Service.Core.OrgChart orgChartSvc = new SoldeVex.PriveBex.Service.Core.OrgChart();
            // The service's result replaces the empty one made above, so success, data and message
            // are whatever OrgChart.GenerateItemChart returns.
            result = orgChartSvc.GenerateItemChart(StartDate, EndDate, ObjectID, Template, Token, param_layer, Staff);
            
            orgChartSvc = null;

            return result;
        }

        [WebMethod]
        public SolreraResult downloadChart(string StartDate, string EndDate, string ObjectID, string Template, string Token, string param_layer, string Staff)
        {
            SolreraResult result = new SolreraResult();
            // Same space-to-plus repair as in GenerateItemChart, done before the token is
            // forwarded.
            Token = Token.Replace(" ", "+");
            SoldeVex.PriveBex.Service.Core.OrgChart orgChartSvc = new SoldeVex.PriveBex.Service.Core.OrgChart();
            // Takes the same parameters as GenerateItemChart but routes them to DownloadChart; the
            // service's result is returned unchanged.
            result = orgChartSvc.DownloadChart(StartDate, EndDate, ObjectID, Template, Token, param_layer, Staff);

            orgChartSvc = null;

            return result;
        }


        /// <summary>
        /// untuk mendapatkan list organizational
        /// </summary>
        [WebMethod]
        public SolreraResult GetCostCenter(string ObjectID, string ObjectClass, string keyDate) {
            SolreraResult result = new SolreraResult();
            Business.ORM.ORM ormBLL = new Business.ORM.ORM();
            // Only data is taken from the business result; success is set to true below whatever
            // res reported, and res.message is not copied.
            SolreraResult res = ormBLL.GetCostCenter(ObjectID, ObjectClass, keyDate);
            result.data = res.data;
            result.success = true;
            ormBLL = null;
            return result;
        }

        [WebMethod]
        public SolreraResult GetORMAuth(string ObjectClass, string MenuID, string Token) {
            Token = Token.Replace(" ", "+");

            SolreraResult result = new SolreraResult();
            SoldeVex.PriveBex.Business.ORM.ORM ormBLL = new Business.ORM.ORM();
            List<Dictionary<string, object>> dtResult = ormBLL.GetORMAutorization(ObjectClass, MenuID, Token);
            // With no rows, data stays as SolreraResult's constructor left it and success is not
            // set here; with one or more rows, the whole list becomes a single JSON string.
            if(dtResult.Count > 0) {
                result.data = JSONHelper.objectToJson(dtResult);
            }

            return result;
        }

        /// <summary>
        /// untuk mendapatkan data object berdasarkan filter
        /// </summary>
        [WebMethod]
        public SolreraResult SearchByObject(string StartDate, string EndDate, string ObjectID, string ObjectClass, string ObjectClassTarget, string ObjectDescription, string Abbreviation, string MenuID, string TreeStructCode, string page, string start, string limit, string Token) {
            Token = Token.Replace(" ", "+");
            SolreraResult result = new SolreraResult();
            SoldeVex.PriveBex.Business.ORM.ORM ormBLL = new Business.ORM.ORM();
            // The paging values page, start and limit are passed as strings for the business layer
            // to interpret.
            SolreraResult res = ormBLL.SearchByObject(StartDate, EndDate,ObjectID, ObjectClass,ObjectClassTarget, ObjectDescription, Abbreviation, MenuID,TreeStructCode, page, start, limit, Token);

            // The business data is serialized again into a JSON string, and totalRecords is copied
            // so the caller can page; no other field of res is carried over.
            result.data = JSONHelper.objectToJson(res.data);
            result.totalRecords = res.totalRecords;

            return result;
        }

        [WebMethod]
        public SolreraResult UploadORMMasterData(string tableName,string Module, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType)
        {
            SolreraMessage message = new SolreraMessage();

            // The upload runs through the shared UploadData instance, with forceAction and
            // simulate forwarded as given.
            UploadResult data = UploadData.Instance.UploadORMDataExecute(tableName,Module, tmpFilePath, Token, forceAction, simulate, out message);

           




            // Define Console Data Type For Output
            string mainResult = "";
            // The match is exact and case-sensitive: only "JSON" or "XML" fill mainResult, and any
            // other value, for example "json", leaves it as an empty string while success is still
            // set to true.
            switch (OutputType)
            {
                case "JSON":
                    mainResult = JSONHelper.objectToJson(data);
                    break;
                case "XML":
                    // XMLHelper.Serialize returns a result whose data holds the XML; ToString
                    // turns it into the string that is sent back.
                    mainResult = XMLHelper.Serialize(data).data.ToString();
                    break;
                default:
                    break;
            }

            SolreraResult result = new SolreraResult();
            result.success = true;
            result.data = mainResult;
            return result;            
        }

        //add/edit
        [WebMethod]
        public SolreraResult UploadORMMDType(string tableName, string Module, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType)
        {
            SolreraMessage message = new SolreraMessage();

            // Unlike UploadORMMasterData, this goes through the business ORM Instance via
            // UploadORMMDTypeNew.
            UploadResult data = Business.ORM.ORM.Instance.UploadORMMDTypeNew(tableName, tmpFilePath, Token, forceAction, simulate, out message);

            // Define Console Data Type For Output
            string mainResult = "";
            // Same exact-match rule as UploadORMMasterData: only "JSON" or "XML" produce content.
            switch (OutputType)
            {
                case "JSON":
                    mainResult = JSONHelper.objectToJson(data);
                    break;
                case "XML":
                    mainResult = XMLHelper.Serialize(data).data.ToString();
                    break;
                default:
                    break;
            }

            SolreraResult result = new SolreraResult();
            result.success = true;
            result.data = mainResult;
            return result;
        }

        //export
        [WebMethod]
        public SolreraResult ExportORMMDType(string tableName, string periodSt, string periodEnd, string objStart, string objEnd, string createBy, string createSt, string createEnd, string changeBy, string changeSt, string changeEnd, bool content, string OutputType, string Token)
        {
            SolreraMessage message = new SolreraMessage();

            // Builds a DataTable from the table name plus the period, object, creator and changer
            // ranges; content and the token are forwarded as given.
            DataTable data = GetData.Instance.ExportORMMDTypeDataExecute(tableName, periodSt, periodEnd, objStart, objEnd, createBy, createSt, createEnd, changeBy, changeSt, changeEnd, content, out message, Token);

            // Define Console Data Type For Output
            string mainResult = "";
            // A DataTable goes through the same JSON or XML choice; any other OutputType returns
            // an empty string.
            switch (OutputType)
            {
                case "JSON":
                    mainResult = JSONHelper.objectToJson(data);
                    break;
                case "XML":
                    mainResult = XMLHelper.Serialize(data).data.ToString();
                    break;
                default:
                    break;
            }

            SolreraResult result = new SolreraResult();
            result.success = true;
            result.data = mainResult;
            return result;
        }

        //export
        [WebMethod]
        public SolreraResult ExportORMMDTypeNew(string objectClass, string tableName, string periodSt, string periodEnd, string objStart, string objEnd, string createBy, string createSt, string createEnd, string changeBy, string changeSt, string changeEnd, bool content, string MenuID, string Token)
        {
            SolreraMessage message = new SolreraMessage();
            SolreraResult result = new SolreraResult();
            // Any exception from the export is caught and turned into success = false with message
            // code "000005" in "EN", with the exception text as its parameter, so the caller gets
            // a normal result instead of a SOAP fault.
            try
            {
                // On success the business result is returned as it is, without the OutputType
                // serialization used by ExportORMMDType.
                result = Business.ORM.ORM.Instance.ExportORMMDType(objectClass, tableName, periodSt, periodEnd, objStart, objEnd, createBy, createSt, createEnd, changeBy, changeSt, changeEnd, content, out message, MenuID, Token);
                
            }
            catch(System.Exception ex)
            {
                result.success = false;
                result.message = GetMessage.GetMessageWithParam("000005", "EN", ex.Message);
            }

            return result;
        }

        [WebMethod]
        public SolreraResult ValidasiRelation(string ObjectID, string ObjectClass,string Token)
        {
            SolreraResult result = new SolreraResult();
            // The business result replaces the empty one, so the relation check's own success and
            // message reach the caller.
            result=Business.ORM.ORM.Instance.DeleteObjectRelationValidation(ObjectID, ObjectClass, Token);
            return result;
        }

        [WebMethod]
        public SolreraResult ValidasiRelationTree(string ObjectID, string ObjectClass, string Token)
        {
            SolreraResult result = new SolreraResult();
            // Follows the same pattern as ValidasiRelation but calls ValidasiObjectTree.
            result = Business.ORM.ORM.Instance.ValidasiObjectTree(ObjectID, ObjectClass, Token);
            return result;
        }
    }
}

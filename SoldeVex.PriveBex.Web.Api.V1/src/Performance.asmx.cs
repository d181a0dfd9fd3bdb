/*
 * Exposes performance-appraisal operations as ASMX methods that script clients can also call,
 * because ScriptService lets ASP.NET AJAX send JSON requests. Structured inputs arrive as JSON
 * strings and are parsed with Newtonsoft.Json into dictionaries or lists of dictionaries before
 * being passed on. Four methods go through a new PerformanceSvc on each call. The rest call the
 * shared Business.PMS.Performance.Instance, and most of those return its SolreraResult directly.
 * getKPI, getSubKPI and deleteSubKPI instead read an out SolreraMessage and mark the result as
 * failed when its type is not Success.
 */
using System;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;
using SoldeVex.PriveBex.Business.PMS;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for Performance
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Performance : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            // Returns a fixed reply and needs no parameters or token.
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult getAllField(string _param)
        {
            SolreraResult result = new SolreraResult();
            PerformanceSvc svc = new PerformanceSvc();
            // The service's result replaces the empty one; _param is passed through without being
            // parsed.
            result = svc.GetPMSDataField(_param);

            return result;
        }


        [WebMethod]
        public SolreraResult savePerformance(string header, string PA0048, string PA0049, string PA0049A, string PA0051, string Token)
        {
            SolreraResult result = new SolreraResult();
            // header must be a JSON object, and each of the four detail arguments must be a JSON
            // array of objects. Malformed JSON makes JsonConvert throw, and nothing in this method
            // catches it.
            Dictionary<string, object> dataHeaderFromFO = JsonConvert.DeserializeObject<Dictionary<string, object>>(header);

            IEnumerable<Dictionary<string, Object>> Data48 = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(PA0048);
            IEnumerable<Dictionary<string, Object>> Data49 = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(PA0049);
            IEnumerable<Dictionary<string, Object>> Data49A = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, Object>>>(PA0049A);
            IEnumerable<Dictionary<string, Object>> Data51 = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, Object>>>(PA0051);

            PerformanceSvc svc = new PerformanceSvc();
            // All five parsed parts and the token go to one saveData call, and that call's result
            // is returned as it is.
            result = svc.saveData(dataHeaderFromFO, Data48,Data49, Data49A, Data51, Token);
            return result;
        }

        [WebMethod]
        public SolreraResult getListTableRef(string _appraisal_type, string _empid)
        {
            SolreraResult result = new SolreraResult();
            PerformanceSvc svc = new PerformanceSvc();
            // Both arguments are passed through as strings, and the service's result is returned
            // unchanged.
            result = svc.getListTableRef(_appraisal_type, _empid);

            return result;
        }

        [WebMethod]
        public SolreraResult deletePerformanceData(string EmpID, string Seq, string AppType, string StDate, string EnDate)
        {
            SolreraResult result = new SolreraResult();
            PerformanceSvc svc = new PerformanceSvc();
            // The record is identified by employee, sequence, appraisal type and date range, all
            // as strings; no token is passed.
            result = svc.deletePerformanceData(EmpID, Seq, AppType, StDate, EnDate);

            return result;
        }

        [WebMethod]
        public SolreraResult getKPI(string empID, string HeaderSeq, string appType, string _Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            // getKPI runs while the JSON is being built, so message is filled before the check
            // below. On failure, data still holds the serialized return value alongside success =
            // false and the message.
            result.data = JSONHelper.objectToJson(Business.PMS.Performance.Instance.getKPI(empID, HeaderSeq, appType,_Token ,out message));
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }
            return result;
        }

        [WebMethod]
        public SolreraResult getSubKPI(string empID, string HeaderSeq, string appType,string KPIID ,string KPISeq, string _Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            // Works the same way as getKPI, narrowed to one KPI by KPIID and KPISeq.
            result.data = JSONHelper.objectToJson(Business.PMS.Performance.Instance.getSubKPI(empID, HeaderSeq, appType, KPIID,KPISeq, _Token, out message));
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }
            return result;
        }

        [WebMethod]
        public SolreraResult deleteSubKPI(string empID, string HeaderSeq, string appType, string KPISeq, string sKPISeq)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            // This preset is overwritten, because DeleteSubKPI must assign its out argument before
            // it returns.
            message.type = MessageType.Success;
            // The table name is fixed to "PHRPA0049"; the row is chosen by employee, appraisal
            // type, header sequence, KPI sequence and sub-KPI sequence.
            Business.PMS.Performance.Instance.DeleteSubKPI("PHRPA0049", empID, appType, HeaderSeq,KPISeq,sKPISeq, out message);
            if(message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }
                       
            return result;
        }

        [WebMethod]
        public SolreraResult CalculatePerformance(string header, string PA0048, string PA0049,string PA0051, string Token)
        {
            SolreraResult result = new SolreraResult();
            // The header must be a JSON object and the three detail arguments JSON arrays of
            // objects; a parse failure throws out of the method.
            Dictionary<string, object> dataHeaderFromFO = JsonConvert.DeserializeObject<Dictionary<string, object>>(header);
            
            IEnumerable<Dictionary<string, Object>> Data48 = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(PA0048);
            IEnumerable<Dictionary<string, Object>> Data49 = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(PA0049);        
            IEnumerable<Dictionary<string, Object>> Data51 = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(PA0051);

            // The header, Data49 and Data51 are passed by ref, so CalculatePMS may replace them;
            // the caller receives only what CalculatePMS puts into result.
            result = Business.PMS.Performance.Instance.CalculatePMS(ref dataHeaderFromFO, Data48, ref Data49 , ref Data51, Token);
            return result;
        }

        [WebMethod]
        public SolreraResult SetDefaultAppraiser(string EmployeeID, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
            // This assignment replaces the result built above, so success and message come from
            // SetDefaultAppraiser.
            result = Business.PMS.Performance.Instance.SetDefaultAppraiser(EmployeeID, StartDate, EndDate);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }

            return result;
        }

        [WebMethod]
        public SolreraResult SetDefaultKPI(string EmployeeID, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
            // Likewise, success and message in the reply come from SetDefaultKPI, not from the
            // values set above.
            result = Business.PMS.Performance.Instance.SetDefaultKPI(EmployeeID, StartDate, EndDate);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }

            return result;
        }



        [WebMethod]
        public SolreraResult SetQualification(string TableName, string Qualification, string data)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
            // data must be a JSON object; its keys and values go to GetQualificationKey together
            // with the table and qualification names.
            Dictionary<string, object> dataList = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            result = Business.PMS.Performance.Instance.GetQualificationKey(TableName,Qualification,dataList);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }

            return result;
        }

        [WebMethod]
        public SolreraResult SaveAssessment(string dataHeader, string dataDetail, string Action, string _Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
            Dictionary<string, object> dataHeaderSrc = JsonConvert.DeserializeObject<Dictionary<string, object>>(dataHeader);
            // dataHeader must be a single JSON object, and dataDetail a JSON array of objects, one
            // dictionary per detail row.
            List<Dictionary<string, object>> dataDetailSrc = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataDetail);
            
            // Action and the token are forwarded unchanged, and the business result becomes the
            // reply.
            result = Business.PMS.Performance.Instance.SaveAssessment(dataHeaderSrc, dataDetailSrc, Action, _Token);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }

            return result;
        }

        [WebMethod]
        public SolreraResult CalculateAssessment(string dataHeader, string dataDetail)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
            Dictionary<string, object> dataHeaderSrc = JsonConvert.DeserializeObject<Dictionary<string, object>>(dataHeader);
            List<Dictionary<string, object>> dataDetailSrc = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataDetail);

            // Takes the same inputs as SaveAssessment minus Action and the token; the
            // calculation's result replaces the one built above.
            result = Business.PMS.Performance.Instance.CalculateAssessment(dataHeaderSrc, dataDetailSrc);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }

            return result;
        }


        [WebMethod]
        public SolreraResult GetDefaultAppraiser(string EmployeeID, string StartDate, string EndDate, string AppraisalType)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
            // Unlike SetDefaultAppraiser, this also takes AppraisalType; the business result is
            // returned as the reply.
            result = Business.PMS.Performance.Instance.GetDefaultAppraiser(EmployeeID, StartDate, EndDate, AppraisalType);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }

            return result;
        }

        [WebMethod]
        public SolreraResult SaveToMD(string TableName, string dataDetail, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();

            result.success = true;
            message.type = MessageType.Success;
           
            // dataDetail must be a JSON array of objects; each dictionary is passed in the list to
            // SaveToMD for TableName.
            List<Dictionary<string, object>> dataDetailSrc = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dataDetail);

            result = Business.PMS.Performance.Instance.SaveToMD(TableName, dataDetailSrc, Token);
            if (message.type != MessageType.Success)
            {
                result.success = false;
                result.message = message;
            }


            return result;
        }

        [WebMethod]
        public SolreraResult GetQualificationDefaulORM(string EmployeeID, string HeaderSequence, string AppraisalType, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();
           
            // Pure delegation: the reply is whatever GetQualificationDefaulORM returns for the
            // employee, header sequence, appraisal type and dates.
            result = Business.PMS.Performance.Instance.GetQualificationDefaulORM(EmployeeID, HeaderSequence, AppraisalType, StartDate, EndDate);
            
            return result;
        }

        [WebMethod]
        public SolreraResult GetKPIDefaulORM(string EmployeeID, string HeaderSequence, string AppraisalType, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();

            // Works the same way as GetQualificationDefaulORM but calls GetKPIDefaultORM.
            result = Business.PMS.Performance.Instance.GetKPIDefaultORM(EmployeeID, HeaderSequence, AppraisalType, StartDate, EndDate);

            return result;
        }


    }
}

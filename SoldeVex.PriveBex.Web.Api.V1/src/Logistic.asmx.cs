/*
 * Exposes SOAP web methods that forward their string inputs to InitData.Instance or to a per-call
 * SysCore and wrap the outcome in a SolreraResult. Save and posting calls get an empty
 * SolreraMessage by reference and treat non-blank msg.text as failure. Lookups serialize the
 * RefDoc to JSON. GenerateDoc returns success without a message check. The class holds no state.
 */
using System;
using System.ComponentModel.Design;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using SoldeVex.PriveBex.Common;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Business.Logistic;
using SoldeVex.PriveBex.CyroRio.Element;
using SoldeVex.PriveBex.Core.Application.Server;


namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for Logistic
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Logistic : System.Web.Services.WebService
    {

        /// <summary>
        /// Returns a constant string and needs no input, which makes it a simple liveness probe.
        /// </summary>
        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        /// <summary>
        /// doc_no and msg are filled by the business call. The document number is sent in data only
        /// when no message text came back.
        /// </summary>
        [WebMethod]
        public SolreraResult SaveTableDoc(string transType, string docType, string header, string detail, string action, string token) {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            result.success = true;


            // Spaces become '+' again, because form-URL decoding turns '+' into a space; a token
            // "k 1" is passed on as "k+1".
            string tok = token.Replace(" ", "+");

            string doc_no = "";
            InitData.Instance.SaveTableDocument(transType, docType, header, detail, action, false, false, tok, ref doc_no, ref msg);
            // Failure is signalled only by a non-blank msg.text. In that case the message replaces
            // the document number in the result.
            if (!string.IsNullOrWhiteSpace(msg.text))
            {
                result.success = false;
                result.message = msg;
                return result;
            }

            result.data = doc_no;
            return result;
        }

        [WebMethod]
        public SolreraResult GetReferenceDoc(string transType, string docType, string transTypeRef, string docTypeRef, string docNo)
        {
            // The lookup uses no token. The RefDoc is serialized with JSONHelper, and success is
            // set to true regardless of what came back.
            RefDoc refdoc = InitData.Instance.GetReferenceDoc(transType, docType, transTypeRef, docTypeRef, docNo);
            string jsRef = JSONHelper.objectToJson(refdoc);
            SolreraResult result = new SolreraResult();
            result.success = true;
            result.data = jsRef;

            return result;
        }

        [WebMethod]
       public SolreraResult GetReferenceDocNew(string transType, string docType, string transTypeRef, string docTypeRef, string docNo, string tableItem)
       {
           // The same lookup as GetReferenceDoc, with tableItem passed through to
           // GetReferenceDocNew.
           RefDoc refdoc = InitData.Instance.GetReferenceDocNew(transType, docType, transTypeRef, docTypeRef, docNo, tableItem);
           string jsRef = JSONHelper.objectToJson(refdoc);
           SolreraResult result = new SolreraResult();
           result.success = true;
           result.data = jsRef;

           return result;
       }

        [WebMethod]
        public SolreraResult UpdateHRTOFIN(string CompanyID, string PayGroup, string EmployeeArea, string CostCenter, string EmployeeID, string RunPeriod, string MenuID, string UserID, string token, string PostingDate)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            result.success = true;

            // SysCore is created for each request and receives the token exactly as sent, without
            // the space-to-plus mapping.
            SysCore cyrorio = new SysCore();
            cyrorio.UpdateHRTOFIN(CompanyID, PayGroup, EmployeeArea, CostCenter, EmployeeID, RunPeriod, MenuID, UserID, token, PostingDate, ref msg);
            if (!string.IsNullOrWhiteSpace(msg.text))
            {
                result.success = false;
                result.message = msg;
                return result;
            }

            return result;
            
         }

        [WebMethod]
        public SolreraResult MassPosting(string tabelName, string transType, string header, string detail, string action, string token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            result.success = true;

            string tok = token.Replace(" ", "+");

            string doc_no = "";
            InitData.Instance.SaveMassPosting(tabelName, transType, header, detail, action, false, false, tok, ref doc_no, ref msg);
            // The flag is derived from msg.text, and the message is returned in every case,
            // including an empty one on success.
            result.success = string.IsNullOrWhiteSpace(msg.text);
            result.message = msg;

            

            return result;
        }

        [WebMethod]
        public SolreraResult GenerateDoc(string transType, string docType, string docStatus, string transTypeRef, string docTypeRef, string docNo, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            result.success = true;
            // No message is passed to GenerateDoc. The result keeps success true and carries the
            // fresh, empty message, and Token is used as received.
            InitData.Instance.GenerateDoc( transType,  docType, docStatus,  transTypeRef,  docTypeRef, docNo, Token);
            result.success = true;
            result.message = msg;
            return result;
        }

    }
}

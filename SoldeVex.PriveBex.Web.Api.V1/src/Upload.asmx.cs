/*
 * ASMX endpoint for loading uploaded files into a table. Each upload method forwards its arguments
 * to the Business.Upload.Upload singleton, serializes the returned UploadResult in the requested
 * format and wraps that text in a new SolreraResult. The three upload methods differ only in which
 * business call they make and in their extra company and fiscal-period arguments.
 */
using SoldeVex.PriveBex.Business.Upload;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using System.ComponentModel;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for Upload
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Upload : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult UploadBalance(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType, string CompanyID, string FiscalYearRun, string FiscalPeriodRun, string IsClearFirst)
        {
            SolreraMessage message = new SolreraMessage();
            UploadResult Result = Business.Upload.Upload.Instance.UploadBalance(tableName, tmpFilePath, Token, forceAction, simulate, ref message, CompanyID, FiscalYearRun, FiscalPeriodRun, IsClearFirst);
            string output = "";
            // OutputType matching is exact and case-sensitive: "JSON" or "XML" picks a serializer,
            // and any other value, such as "json" or null, leaves output as the empty string.
            switch (OutputType)
            {
                case "JSON":
                    output = JSONHelper.objectToJson(Result);
                    break;
                case "XML":
                    // XMLHelper.Serialize returns a wrapper whose data member holds the XML, and
                    // ToString turns it into the returned text.
                    output = XMLHelper.Serialize(Result).data.ToString();
                    break;
            }

            var HasilOutput = new SolreraResult();
            // Success is true whatever the upload reported, so the upload's outcome is carried in
            // the serialized UploadResult placed in data.
            HasilOutput.success = true;
            HasilOutput.data = output;

            return HasilOutput;
        }

        /// <summary>
        /// Same flow as UploadBalance, but without the IsClearFirst argument.
        /// </summary>
        [WebMethod]  
        public SolreraResult UploadJurnal(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType, string CompanyID, string FiscalYearRun, string FiscalPeriodRun)
        {
            SolreraMessage message = new SolreraMessage();
            UploadResult Result = Business.Upload.Upload.Instance.UploadJurnal(tableName, tmpFilePath, Token, forceAction, simulate, ref message, CompanyID, FiscalYearRun, FiscalPeriodRun);
            string output = "";
            switch (OutputType)
            {
                case "JSON":
                    output = JSONHelper.objectToJson(Result);
                    break;
                case "XML":
                    output = XMLHelper.Serialize(Result).data.ToString();
                    break;
            }

            var HasilOutput = new SolreraResult();
            HasilOutput.success = true;
            HasilOutput.data = output;

            return HasilOutput;
        }

        /// <summary>
        /// Same flow as UploadBalance, but without the company, fiscal-period and IsClearFirst
        /// arguments.
        /// </summary>
        [WebMethod]
        public SolreraResult UploadInitPayCumm(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType)
        {
            SolreraMessage message = new SolreraMessage();
            UploadResult Result = Business.Upload.Upload.Instance.UploadInitPayCumm(tableName, tmpFilePath, Token, forceAction, simulate, ref message);
            string output = "";
            switch (OutputType)
            {
                case "JSON":
                    output = JSONHelper.objectToJson(Result);
                    break;
                case "XML":
                    output = XMLHelper.Serialize(Result).data.ToString();
                    break;
            }

            var HasilOutput = new SolreraResult();
            HasilOutput.success = true;
            HasilOutput.data = output;

            return HasilOutput;
        }
    }
}

/*
 * Exposes SOAP web methods that save data between tables named by the caller and apply multiple
 * transfers, each through a new SourceES. Every method copies the returned success and message
 * onto mr. It also serializes the whole returned result, not only its data, into mr.data.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Implementation.Data.Tools;
using Newtonsoft.Json;
using System.ComponentModel.Design;
using System.Web;
using System.Web.Services;
using static System.Net.Mime.MediaTypeNames;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for wsTools
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Tools : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        #region " Save To Table "

        [WebMethod]
        public SolreraResult SaveToTableMaster(string TableNameES, string TableNameHR, string EmpIDFirst, string EmpIDEnd, string Token)
        {
            SolreraResult mr = new SolreraResult();

            SourceES source = new SourceES();

            // The two table names, the employee ID bounds and Token go straight to SourceES, and
            // the returned object supplies the flag, the message and the JSON below.
            var data = source.SaveToTableMaster(TableNameES, TableNameHR, EmpIDFirst, EmpIDEnd, Token);

            mr.success = data.success;
            mr.message = data.message;
            // The entire result object is serialized, so mr.data repeats the success and message
            // copied above, alongside any data.
            mr.data = JsonConvert.SerializeObject(data);

            source = null;

            return mr;

        }

        [WebMethod]
        public SolreraResult SaveToTableTransaction(string TableNameES, string TableNameHR, string StartDate, string EndDate, string Token)
        {
            SolreraResult mr = new SolreraResult();

            SourceES source = new SourceES();

            // Maps the result onto mr the same way as SaveToTableMaster, but with a start date and
            // end date instead of an employee ID range.
            var data = source.SaveToTableTransaction(TableNameES, TableNameHR, StartDate, EndDate, Token);

            mr.success = data.success;
            mr.message = data.message;
            mr.data = JsonConvert.SerializeObject(data);

            source = null;

            return mr;

        }

        [WebMethod]
        public SolreraResult SaveToTableCustomization(string TableNameES, string TableNameHR, string StartDate, string EndDate, string Token)
        {
            SolreraResult mr = new SolreraResult();

            SourceES source = new SourceES();

            var data = source.SaveToTableCustomization(TableNameES, TableNameHR, Token);

            mr.success = data.success;
            mr.message = data.message;
            mr.data = JsonConvert.SerializeObject(data);

            source = null;

            return mr;
        }

        #endregion

        [WebMethod]
        public SolreraResult MultipleTransfer(string Data, string Token)
        {
            SolreraResult mr = new SolreraResult();
            SourceES source = new SourceES();
            // Data is passed to SourceES as an unparsed string. The result is mapped onto mr the
            // same way as in the save methods.
            var data = source.MultipleTransfer(Data, Token);

            mr.success = data.success;
            mr.message = data.message;
            mr.data = JsonConvert.SerializeObject(data);

            source = null;

            return mr;
        }

    }
}

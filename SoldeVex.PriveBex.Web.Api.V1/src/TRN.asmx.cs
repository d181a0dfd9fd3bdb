/*
 * ASMX endpoint for training events: ActionTrainingEvent passes its string arguments unchanged to
 * Business.TRN.Training and returns the SolreraResult that call receives by reference.
 */
using SoldeVex.PriveBex.Business.TRN;
using SoldeVex.PriveBex.Core.Application.Message;
using System.ComponentModel;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for TRN
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class TRN : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult ActionTrainingEvent(string ObjectID, string Parent, string ObjectType, string StartDate, string EndDate, string statusAction, string Token)
        {
            var training = new Business.TRN.Training();
            var result = new SolreraResult();

            // Success is preset to true, and the caller gets this value unless ActionTrainingEvent
            // changes or replaces the result through the ref parameter.
            result.success = true;
            training.ActionTrainingEvent(ObjectID, Parent, ObjectType, StartDate, EndDate, statusAction, Token, ref result);
            return result;
        }
    }
}

/*
 * Provides thin SOAP wrappers around the business-layer OnlineHelp singleton for menus, help
 * content, saving and deleting. Each wrapper returns the business SolreraResult unchanged.
 */
using SoldeVex.PriveBex.Business.OnlineHelp;
using SoldeVex.PriveBex.Common;
using Newtonsoft.Json;
using System.Web;
using System.Web.Services;
using System.Collections.Generic;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Application.Server;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for OnlineHelp
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class OnlineHelp : System.Web.Services.WebService
    {

        #region Test

        [WebMethod]
        public string HelloWorld()
        {

            return "Hello World";
        }
        #endregion

        #region GetMenu
        [WebMethod]
        public SolreraResult GetMenu(string Id)
        {
            SolreraResult result = new SolreraResult();

            // The full namespace is needed because this service class shares the name OnlineHelp.
            // The result created above is replaced by the returned one.
            result = SoldeVex.PriveBex.Business.OnlineHelp.OnlineHelp.Instance.GetMenu(Id);

            return result;
        }


        #endregion

        #region SaveData
        [WebMethod]
        public SolreraResult SaveData(string Param,string Token)
        {
            SolreraResult result = new SolreraResult();
                        
            // Param must be a single JSON object. It reaches SaveData as a dictionary, and the
            // token is passed as sent, with no space replacement.
            Dictionary<string, object> param = JsonConvert.DeserializeObject<Dictionary<string, object>>(Param);
            result = SoldeVex.PriveBex.Business.OnlineHelp.OnlineHelp.Instance.SaveData(param, Token);
            return result;

        }

        #endregion

        #region DeleteData
        [WebMethod]
        public SolreraResult DeleteData(string HelpID, string Token)
        {
            SolreraResult result = new SolreraResult();
            // HelpID and Token are passed straight through; the business layer decides what the
            // outcome is.
            result = SoldeVex.PriveBex.Business.OnlineHelp.OnlineHelp.Instance.DeleteData(HelpID,Token);


            return result;
        }

        #endregion

        #region GetContent

        [WebMethod]
        public SolreraResult GetContent(string HelpID)
        {
            SolreraResult result = new SolreraResult();

            // Reading content takes no token, only the help identifier.
            result = SoldeVex.PriveBex.Business.OnlineHelp.OnlineHelp.Instance.GetContent(HelpID);

            return result;
        }

        #endregion GetContent
    }
}

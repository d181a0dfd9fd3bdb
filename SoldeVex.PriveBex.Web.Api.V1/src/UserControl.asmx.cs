/*
 * ASMX endpoint for user account actions and for login and menu logging. Each method builds a new
 * UserFactory, calls the matching method and copies selected parts of its result into a new
 * SolreraResult. Which fields are copied differs per method, so part of the factory's result does
 * not reach the caller. Mass-user data travels as JSON strings in both directions.
 */
using SoldeVex.PriveBex.Business.Core;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Element;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for UserControl
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class UserControl : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult ChangePassword(string UserName, string Password, string CreateBy)
        {
            var regResult = new SolreraResult();
            var users = new UserFactory();
            // Only success and message are copied back, and any data on the factory result is not
            // returned.
            SolreraResult Result = users.ChangePassword(UserName, Password, CreateBy);
            regResult.success = Result.success;
            regResult.message = Result.message;

            users = null;
            return regResult;
        }

        [WebMethod]
        public SolreraResult MessageAfterLogin(string UserName, string LangID)
        {
            var regResult = new SolreraResult();
            var users = new UserFactory();
            // Here success and data are copied, while the factory's message is not.
            SolreraResult Result = users.MessageAfterLogin(UserName, LangID);
            regResult.success = Result.success;
            regResult.data = Result.data;
            users = null;
            return regResult;
        }

        [WebMethod]
        public SolreraResult SaveMenuLog(string UserName, string EmployeeID, string LdapID, string SesID, string MenuID, string AppTime)
        {
            var regResult = new SolreraResult();
            var users = new UserFactory();
            // All identifiers, including AppTime, are passed as strings unchanged, and only
            // success and message are returned.
            SolreraResult Result = users.SaveMenuLog(UserName, EmployeeID, LdapID, SesID, MenuID, AppTime);
            regResult.success = Result.success;
            regResult.message = Result.message;

            users = null;
            return regResult;
        }

        [WebMethod]
        public SolreraResult Unlock(string UserName, string Password)
        {
            var regResult = new SolreraResult();
            var users = new UserFactory();
            SolreraResult Result = users.UnlockUser(UserName, Password);
            regResult.success = Result.success;
            regResult.message = Result.message;

            users = null;
            return regResult;
        }

        [WebMethod]
        public SolreraResult UpdateLoginLog(string UserName, string Token)
        {
            var regResult = new SolreraResult();
            // Success stays true even when UpdateLoginLog reports an error, which then appears
            // only as message text.
            regResult.success = true;
            var userFactory = new UserFactory();
            string szErrMsg =  "";
            userFactory.UpdateLoginLog(UserName, Token, ref szErrMsg);
            // A null or empty error string leaves the message untouched.
            if (!string.IsNullOrEmpty(szErrMsg))
            {
                regResult.message.text = szErrMsg;
            }

            userFactory = null;
            return regResult;
        }

        [WebMethod]
        public SolreraResult SaveLoginLog(string UserName, string Token, string IP, string Host, string Port, string Status, bool Locked, string langid, string ErrorMessage)
        {
            var regResult = new SolreraResult();
            var msgParam = new SolreraMessage();
            regResult.success = true;
            // Turns each space in the token back into a plus sign, because form encoding decodes
            // '+' as a space; for example, "ab cd" becomes "ab+cd". A null Token throws here.
            var realToken = Token.Replace(" ", "+");
            var userFactory = new UserFactory();
            // The arguments are positional: Status, IP and Host each fill two slots, and several
            // slots get empty strings, so the order must follow the parameters of
            // UserFactory.SaveLoginLog. Problems are read back from msgParam.text.
            userFactory.SaveLoginLog(UserName, "", "", realToken, Status, Status, IP, Host, Port, "", IP, Host, "", "", "", Locked, langid, ErrorMessage, ref msgParam);
            // Any non-blank text turns the result into a failure that carries the whole message
            // object.
            if (!string.IsNullOrWhiteSpace(msgParam.text))
            {
                regResult.success = false;
                regResult.message = msgParam;
            }
            
            userFactory = null;
            return regResult;
        }

        [WebMethod]
        public SolreraResult GenerateMassUser(string ClientID, string UserData, string CreateBy, string Token)
        {
            // UserData must be a JSON array of objects, and each object becomes one string-keyed
            // dictionary.
            var users = JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(UserData);
            var regResult = new SolreraResult();

            var userFactory = new UserFactory();
            var result = userFactory.GenerateMassUser(ClientID, users, CreateBy, Token);
            // The factory's result is returned as a JSON string in data.
            regResult.data = JsonConvert.SerializeObject(result);
            return regResult;
        }

        [WebMethod]
        public SolreraResult ExportMassUserResult(string UserData, string Tablename, string Token)
        {
            var msgParam = new SolreraMessage();
            var msg = "";
            bool isSuccess = true;
            // The table is built from Tablename and UserData and is serialized even when msg comes
            // back non-empty, so data is filled alongside a failure.
            System.Data.DataTable dtResult =  GetData.Instance.ExportMassUserResult(Tablename, UserData, Token, ref msg);
            string resultJSON = "";
            resultJSON = JSONHelper.objectToJson(dtResult);
            // A non-empty msg marks failure and returns its text as the message.
            if (msg != "")
            {
                msgParam.text = msg;
                isSuccess = false;
            }


            var regResult = new SolreraResult();
            regResult.success = isSuccess;
            regResult.data = resultJSON;
            regResult.message = msgParam;

            return regResult;
        }
    }
}

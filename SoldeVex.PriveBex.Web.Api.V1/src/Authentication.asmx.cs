/*
 * Exposes license validation, login, session checks, session update and logout as ASMX web methods
 * that each hand their arguments to the service-layer Authentication class. Every call creates its
 * own service object and returns that object's result unchanged, so this class keeps no state
 * between requests.
 */
using System;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Authentication : System.Web.Services.WebService
    {
        [WebMethod]
        public SolreraResult ValidateLicense(string clientID)
        {
            // The service type is fully qualified because inside this class the bare name
            // Authentication would resolve to the web service class itself.
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            SolreraResult ret = authentication.ValidateLicense(clientID);
            authentication = null;
            return ret;
            
        }

        [WebMethod]
        public SolreraResult Authenticate(string clientID, string clientSecret, string userName, string password, string language)
        {
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            // Client credentials, user credentials and language all go to CheckAuth in one call,
            // and the login outcome is whatever SolreraResult it returns.
            SolreraResult ret = authentication.CheckAuth(clientID, clientSecret, userName, password, language);
            authentication = null;
            return ret;
        }

        [WebMethod]
        public string GenerateUserLicense(string clientID, string userName)
        {
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            // Unlike the other methods, this returns the service's plain string rather than a
            // SolreraResult.
            string ret = authentication.GenerateUserLicense(clientID, userName);
            authentication = null;
            return ret;
        }

        [WebMethod]
        public SolreraResult CheckSession(string token)
        {
            // Form-encoded requests decode a literal '+' as a space, so spaces are turned back
            // into '+' before the lookup; a token that really holds a space is changed as well.
            token = token.Replace(" ", "+");
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            SolreraResult ret = authentication.CheckSessionByToken(token);
            authentication = null;
            return ret;
        }

        [WebMethod]
        public SolreraResult CheckSessionUser(string UserName)
        {
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            SolreraResult ret = authentication.CheckSessionUser(UserName);
            authentication = null;
            return ret;
        }

        [WebMethod]
        public void SetSession(string token)
        {
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            // The method is void, so no outcome of UpdateToken other than an exception reaches the
            // caller.
            authentication.UpdateToken(token);
            authentication = null;
        }

        [WebMethod]
        public void Logout(string token)
        {
            SoldeVex.PriveBex.Service.Core.Authentication authentication = new SoldeVex.PriveBex.Service.Core.Authentication();
            authentication.DeleteToken(token);
            authentication = null;
        }
    }
}

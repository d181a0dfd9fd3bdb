/*
 * Exposes e-recruitment licence checks, login, session handling, password change, user creation
 * and notification mails as ASMX web methods. Each one is a thin pass-through to a service,
 * factory or mail class created for that call. Licence calls go to Service.Core.Authentication,
 * while credential checks and the token methods go to Service.Core.ERecruitmentAuthentication.
 * This lets CheckSession, SetSession and Logout share the same token string. Nothing is validated
 * or caught here, and parameters reach the lower layer exactly as received.
 */
using Solrera.Business.ORM.Factory;
using Solrera.Data;
using SoldeVex.PriveBex.Business.Core;
using SoldeVex.PriveBex.Business.Email;
using SoldeVex.PriveBex.Business.ORM;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for ERecruitmentAuthentication
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class ERecruitmentAuthentication : System.Web.Services.WebService
    {
        [WebMethod]
        public SolreraResult ValidateLicense(string clientID)
        {
            Service.Core.Authentication auth = new Service.Core.Authentication();
            SolreraResult result = auth.ValidateLicense(clientID);
            auth = null;
            return result;
        }

        

        [WebMethod]
        public SolreraResult Authenticate(string clientID, string clientSecret, string userName, string password, string language)
        {
            Service.Core.ERecruitmentAuthentication auth = new Service.Core.ERecruitmentAuthentication();
            // clientID and clientSecret are sent together with the user credentials and language
            // in one call. Whatever CheckAuth decides, including its message, is returned as is.
            SolreraResult result = auth.CheckAuth(clientID, clientSecret, userName, password, language);
            auth = null;
            return result;
        }

        /// <summary>
        /// Unlike its neighbours, this method returns the plain string from GenerateUserLicense
        /// with no SolreraResult wrapper around it.
        /// </summary>
        [WebMethod]
        public string GenerateUserLicense(string clientID, string userName)
        {

            Service.Core.Authentication auth = new Service.Core.Authentication();
            string result = auth.GenerateUserLicense(clientID, userName);
            auth = null;
            return result;
        }

        [WebMethod]
        public SolreraResult CheckSession(string token)
        {
            Service.Core.ERecruitmentAuthentication auth = new Service.Core.ERecruitmentAuthentication();
            SolreraResult result = auth.CheckSessionByToken(token);
            auth = null;
            return result;
        }

        /// <summary>
        /// This method returns nothing, so a client learns of a problem in UpdateToken only if it
        /// throws.
        /// </summary>
        [WebMethod]
        public void SetSession(string token)
        {
            Service.Core.ERecruitmentAuthentication auth = new Service.Core.ERecruitmentAuthentication();
            auth.UpdateToken(token);
            auth = null;
        }

        [WebMethod]
        public SolreraResult Logout(string token)
        {
            // The result is created before DeleteToken runs and independently of it, so its
            // content never reflects what the delete did.
            SolreraResult result = new SolreraResult();
            Service.Core.ERecruitmentAuthentication repo = new Service.Core.ERecruitmentAuthentication();
            repo.DeleteToken(token);
            repo = null;
            return result;
        }

        [WebMethod]
        public SolreraResult ChangePassword(string Field, string FieldVal, string NewPass, string token)
        {
            // ms is returned as it was constructed, and the outcome of ChangePassword is not
            // copied into it. Field and FieldVal are passed through, so the factory chooses which
            // value identifies the account.
            SolreraResult ms = new SolreraResult();
            ERecruitmentAuthFactory repo = new ERecruitmentAuthFactory();
            repo.ChangePassword(Field, FieldVal, NewPass, token);
            repo = null;
            return ms;
        }

        [WebMethod]
        public SolreraResult addUser(string client, string UserName, string Password, string ktp, string birthdate, string fullname, string email)
        {
            SolreraResult ms = new SolreraResult();
            UserFactory repo = new UserFactory();
            // Here the factory's result replaces the placeholder, so the caller sees
            // AddUserERecruitment's own success and message. birthdate stays a string and is
            // interpreted only by the factory.
            ms = repo.AddUserERecruitment(client, UserName, Password, ktp, birthdate, fullname, email);
            repo = null;
            return ms;
        }

        [WebMethod]
        public SolreraResult SendMailChangeMD(string TableName, string EmployeeID)
        {
            SolreraResult ms = new SolreraResult();
            ERecruitmentAuthFactory repo = new ERecruitmentAuthFactory();
            ms = repo.SendMailChangeMD(TableName, EmployeeID);
            repo = null;
            return ms;
        }

        [WebMethod]
        public SolreraResult SendMailChangeMDREC(string TableName, string EmployeeID, string PIC, string PIC2, string PIC3)
        {
            SolreraResult ms = new SolreraResult();
            SendEmail repo = new SendEmail();
            // Three PIC values are forwarded; their meaning and whether blanks are allowed are
            // left to SendEmail.
            ms = repo.SendMailChangeMDREC(TableName, EmployeeID, PIC, PIC2, PIC3);
            repo = null;
            return ms;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Login of a user of a client (SCLIENT, SUSER) and its sessions (SSESSION). Client secrets and
    /// passwords are stored as SHA-256 hex digests.
    /// </summary>
    public class Authentication
    {
        /// <summary>
        /// Licence check. No licence of the maker is available here, so this stand-in refuses every
        /// client.
        /// </summary>
        public SolreraResult ValidateLicense(string clientID)
        {
            SolreraResult result = new SolreraResult();
            result.message = new SolreraMessage { type = MessageType.Error, text = "No valid licence for client " + clientID + "." };
            return result;
        }

        /// <summary>
        /// Licence issue. No licence key of the maker is available here, so this stand-in issues
        /// none and answers with the refusal.
        /// </summary>
        public string GenerateUserLicense(string clientID, string userName)
        {
            return "No licence can be issued for user " + userName + " of client " + clientID + ".";
        }

        /// <summary>
        /// Checks the client's secret and the user's password, opens a session and returns its
        /// token in data. A locked user (SUSER.IsLocked = 1) is refused.
        /// </summary>
        public SolreraResult CheckAuth(string clientID, string clientSecret, string userName, string password, string language)
        {
            SolreraResult result = new SolreraResult();
            IDatabase db = DatabaseFactory.Create();
            var client = db.GetData("SCLIENT", Clause("ClientID", clientID)).FirstOrDefault();
            if (client == null || !Matches(client["ClientSecret"], clientSecret))
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "Unknown client or wrong client secret." };
                return result;
            }
            var where = Clause("ClientID", clientID);
            where.AddRange(Clause("UserName", userName));
            var user = db.GetData("SUSER", where).FirstOrDefault();
            if (user == null || !Matches(user["Password"], password))
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "Wrong user name or password." };
                return result;
            }
            if (user["IsLocked"].ToString() == "1")
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "User " + userName + " is locked." };
                return result;
            }

            byte[] random = new byte[32];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            string token = Convert.ToBase64String(random);
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            SolreraDataTable sessions = new SolreraDataTable(db, "SSESSION");
            sessions.NewDataRows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "Token", token }, { "UserName", user["UserName"] }, { "ClientID", clientID },
                    { "EmployeeID", user["EmployeeID"] }, { "LangId", string.IsNullOrWhiteSpace(language) ? "EN" : language },
                    { "LoginDate", now }, { "LastAccess", now }
                }
            };
            sessions.Save();

            result.success = true;
            result.data = token;
            result.message = new SolreraMessage { type = MessageType.Success, text = "" };
            return result;
        }

        /// <summary>Success with the session's user as JSON in data while the session lives.</summary>
        public SolreraResult CheckSessionByToken(string token)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                result.data = JsonConvert.SerializeObject(UserData.GetByToken(token));
                result.success = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        /// <summary>Success when the user has a live session.</summary>
        public SolreraResult CheckSessionUser(string UserName)
        {
            SolreraResult result = new SolreraResult();
            IDatabase db = DatabaseFactory.Create();
            result.success = db.GetData("SSESSION", Clause("UserName", UserName)).Any(UserData.IsLive);
            if (!result.success)
                result.message = new SolreraMessage { type = MessageType.Error, text = "User " + UserName + " has no live session." };
            return result;
        }

        /// <summary>Marks the session as used now, which keeps it alive; an ended session stays ended.</summary>
        public void UpdateToken(string token)
        {
            IDatabase db = DatabaseFactory.Create();
            db.UpdateData("SSESSION",
                new List<SolreraDataField> { new SolreraDataField { FieldName = "LastAccess", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) } },
                Clause("Token", token).Concat(new[] { new WhereClause { FieldName = "LastAccess", Operator = WhereClauseOperator.MoreThanEqual, TargetValue = UserData.LiveSince() } }));
        }

        /// <summary>Ends the session: its row goes.</summary>
        public void DeleteToken(string token)
        {
            IDatabase db = DatabaseFactory.Create();
            new SolreraDataTable(db, "SSESSION") { DeleteDataRows = db.GetData("SSESSION", Clause("Token", token)).ToList() }.Save();
        }

        private static List<WhereClause> Clause(string field, string value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }

        internal static bool Matches(object storedHash, string given)
        {
            return string.Equals(storedHash.ToString(), Hash(given), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The SHA-256 hex digest under which secrets and passwords are stored.</summary>
        public static string Hash(string given)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(given ?? ""));
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }
    }
}

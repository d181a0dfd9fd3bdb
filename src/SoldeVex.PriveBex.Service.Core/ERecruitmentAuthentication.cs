/*
 * Applicant login and session tracking through SAPPLICANTSESSION rows keyed by a random token.
 * CheckAuth checks the client against SCLIENT and the applicant against SAPPLICANT, then inserts a
 * session row whose LoginDate and LastAccess are both now. CheckSessionByToken finds that row,
 * asks UserData.IsLive whether it still counts, and returns chosen applicant columns together with
 * the session language. UpdateToken moves LastAccess forward only while the row is still live, and
 * DeleteToken removes the row. Callers therefore check, touch and finally delete the same token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Login of an e-recruitment applicant (SAPPLICANT, separate from the users of SUSER) of a
    /// client and the applicant's sessions (SAPPLICANTSESSION), which live as long as user sessions.
    /// </summary>
    public class ERecruitmentAuthentication
    {
        /// <summary>
        /// Checks the client's secret and the applicant's password, opens an applicant session and
        /// returns its token in data.
        /// </summary>
        public SolreraResult CheckAuth(string clientID, string clientSecret, string userName, string password, string language)
        {
            SolreraResult result = new SolreraResult();
            IDatabase db = DatabaseFactory.Create();
            // The secret is compared through Authentication.Matches rather than plain equality. An
            // unknown client and a wrong secret give the same message.
            var client = db.GetData("SCLIENT", Clause("ClientID", clientID)).FirstOrDefault();
            if (client == null || !Authentication.Matches(client["ClientSecret"], clientSecret))
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "Unknown client or wrong client secret." };
                return result;
            }
            // The applicant lookup is limited to this client, so an applicant of another client
            // with the same user name is not found.
            var where = Clause("ClientID", clientID);
            where.AddRange(Clause("UserName", userName));
            var applicant = db.GetData("SAPPLICANT", where).FirstOrDefault();
            if (applicant == null || !Authentication.Matches(applicant["Password"], password))
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "Wrong user name or password." };
                return result;
            }

            // 32 bytes from the cryptographic generator give a 44-character Base64 token, which
            // can contain '+', '/' and '=' characters.
            byte[] random = new byte[32];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            string token = Convert.ToBase64String(random);
            // Both timestamps use the DatetimeToDateStrDB14 string format. UpdateToken's string
            // comparison against UserData.LiveSince() works on this format.
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            new SolreraDataTable(db, "SAPPLICANTSESSION")
            {
                // A blank language defaults to EN. The stored UserName is taken from the applicant
                // row, not from the login input.
                NewDataRows = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object>
                    {
                        { "Token", token }, { "UserName", applicant["UserName"] }, { "ClientID", clientID },
                        { "LangId", string.IsNullOrWhiteSpace(language) ? "EN" : language }, { "LoginDate", now }, { "LastAccess", now }
                    }
                }
            }.Save();

            result.success = true;
            // The token is the only data returned, and callers pass it back to the other methods.
            result.data = token;
            result.message = new SolreraMessage { type = MessageType.Success, text = "" };
            return result;
        }

        /// <summary>Success with the session's applicant as JSON in data while the session lives.</summary>
        public SolreraResult CheckSessionByToken(string token)
        {
            SolreraResult result = new SolreraResult();
            IDatabase db = DatabaseFactory.Create();
            // A missing row and one that IsLive rejects give the same message.
            var session = db.GetData("SAPPLICANTSESSION", Clause("Token", token)).FirstOrDefault();
            if (session == null || !UserData.IsLive(session))
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "The session has ended or does not exist. Please log in again." };
                return result;
            }
            // The applicant is looked up by UserName alone, and First() throws if the row is gone
            // while the session remains. Only the listed columns are read, so the password is not
            // part of data.
            var applicant = db.GetData("SAPPLICANT", new[] { "UserName", "ClientID", "FullName", "Email", "KTP", "BirthDate" }, Clause("UserName", session["UserName"].ToString())).First();
            // LangId comes from the session, so the language chosen at login travels with the
            // applicant JSON.
            applicant["LangId"] = session["LangId"];
            result.data = JsonConvert.SerializeObject(applicant);
            result.success = true;
            return result;
        }

        /// <summary>Marks the applicant session as used now, which keeps it alive; an ended session stays ended.</summary>
        public void UpdateToken(string token)
        {
            IDatabase db = DatabaseFactory.Create();
            // The extra clause LastAccess >= UserData.LiveSince() matches nothing once the session
            // has lapsed, so touching cannot revive it. An unknown token also updates no row.
            db.UpdateData("SAPPLICANTSESSION",
                new List<SolreraDataField> { new SolreraDataField { FieldName = "LastAccess", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) } },
                Clause("Token", token).Concat(new[] { new WhereClause { FieldName = "LastAccess", Operator = WhereClauseOperator.MoreThanEqual, TargetValue = UserData.LiveSince() } }));
        }

        /// <summary>Ends the session: its row goes.</summary>
        public void DeleteToken(string token)
        {
            IDatabase db = DatabaseFactory.Create();
            // The matching rows are fetched first and handed over as DeleteDataRows; an unknown
            // token gives an empty list.
            new SolreraDataTable(db, "SAPPLICANTSESSION") { DeleteDataRows = db.GetData("SAPPLICANTSESSION", Clause("Token", token)).ToList() }.Save();
        }

        /// <summary>
        /// Builds a single equality clause in a list, so callers can extend it with AddRange or
        /// Concat.
        /// </summary>
        private static List<WhereClause> Clause(string field, string value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }
    }
}

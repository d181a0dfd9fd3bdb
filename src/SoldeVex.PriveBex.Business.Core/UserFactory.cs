using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using Auth = SoldeVex.PriveBex.Service.Core.Authentication;

namespace SoldeVex.PriveBex.Business.Core
{
    /// <summary>
    /// Administration of the users of SUSER (password, lock, mass creation), their login and menu
    /// logs (SLOGINLOG, SMENULOG), the messages shown after login (SLOGINMESSAGE) and the
    /// registration of e-recruitment applicants (SAPPLICANT).
    /// </summary>
    public class UserFactory
    {
        private readonly IDatabase db = DatabaseFactory.Create();

        /// <summary>Stores the hash of the user's new password; CreateBy is who changed it.</summary>
        public SolreraResult ChangePassword(string UserName, string Password, string CreateBy)
        {
            var fields = Fields("Password", Auth.Hash(Password), "ChangeBy", CreateBy, "ChangeDate", Now());
            return Done(db.UpdateData("SUSER", fields, Where("UserName", UserName)), UserName, "The password of user " + UserName + " has been changed.");
        }

        /// <summary>
        /// The login messages in LangID valid today that are meant for the user or, with a blank
        /// UserName, for everyone; data is the JSON array of their rows.
        /// </summary>
        public SolreraResult MessageAfterLogin(string UserName, string LangID)
        {
            string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
            var where = Where("LangId", LangID);
            where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = today });
            where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = today });
            var messages = db.GetData("SLOGINMESSAGE", where)
                .Where(r => r["UserName"].ToString() == "" || string.Equals(r["UserName"].ToString(), UserName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return new SolreraResult { success = true, data = JsonConvert.SerializeObject(messages) };
        }

        /// <summary>Logs that the user opened a menu.</summary>
        public SolreraResult SaveMenuLog(string UserName, string EmployeeID, string LdapID, string SesID, string MenuID, string AppTime)
        {
            var result = new SolreraResult();
            try
            {
                Insert("SMENULOG", new Dictionary<string, object>
                {
                    { "UserName", UserName }, { "EmployeeID", EmployeeID }, { "LdapID", LdapID }, { "SesID", SesID },
                    { "MenuID", MenuID }, { "AppTime", AppTime }, { "LogDate", Now() }
                });
                result.success = true;
                result.message = new SolreraMessage { type = MessageType.Success, text = "" };
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        /// <summary>Lifts the user's lock when Password is the user's, so that the user can log in again.</summary>
        public SolreraResult UnlockUser(string UserName, string Password)
        {
            var where = Where("UserName", UserName);
            where.AddRange(Where("Password", Auth.Hash(Password)));
            var result = Done(db.UpdateData("SUSER", Fields("IsLocked", "0"), where), UserName, "User " + UserName + " has been unlocked.");
            if (!result.success) result.message.text = "Wrong user name or password.";
            return result;
        }

        /// <summary>Stamps the logout time on the user's login log row of the session.</summary>
        public void UpdateLoginLog(string UserName, string Token, ref string errMsg)
        {
            var where = Where("UserName", UserName);
            where.AddRange(Where("SesID", Token));
            if (db.UpdateData("SLOGINLOG", Fields("LogoutDate", Now()), where) == 0)
                errMsg = "User " + UserName + " has no login log for this session.";
        }

        /// <summary>
        /// Logs a login attempt of the user; Locked also locks the user (the client decides when,
        /// e.g. after too many failed attempts). A failure goes to message in LangID.
        /// </summary>
        public void SaveLoginLog(string UserName, string EmployeeID, string LdapID, string SesID, string Status, string StatusText,
            string ClientIP, string ClientHost, string ClientPort, string ClientMac, string ServerIP, string ServerHost,
            string ServerPort, string ServerMac, string Agent, bool Locked, string LangID, string ErrorMessage, ref SolreraMessage message)
        {
            try
            {
                Insert("SLOGINLOG", new Dictionary<string, object>
                {
                    { "UserName", UserName }, { "EmployeeID", EmployeeID }, { "LdapID", LdapID }, { "SesID", SesID },
                    { "Status", Status }, { "StatusText", StatusText }, { "ClientIP", ClientIP }, { "ClientHost", ClientHost },
                    { "ClientPort", ClientPort }, { "ClientMac", ClientMac }, { "ServerIP", ServerIP }, { "ServerHost", ServerHost },
                    { "ServerPort", ServerPort }, { "ServerMac", ServerMac }, { "Agent", Agent }, { "Locked", Locked ? "1" : "0" },
                    { "LangID", LangID }, { "ErrorMessage", ErrorMessage }, { "LoginDate", Now() }
                });
                if (Locked)
                    db.UpdateData("SUSER", Fields("IsLocked", "1"), Where("UserName", UserName));
            }
            catch (Exception ex)
            {
                message = GetMessage.GetMessageWithParam("000005", LangID, ex.Message);
            }
        }

        /// <summary>
        /// Creates a user of the client for each row (EmployeeID, UserName, Password, Email) and
        /// returns per row the user, Created and, when not created, why. Throws when Token has no
        /// live session.
        /// </summary>
        public object GenerateMassUser(string ClientID, IEnumerable<Dictionary<string, object>> users, string CreateBy, string Token)
        {
            UserData.GetByToken(Token.Replace(" ", "+"));
            var results = new List<Dictionary<string, object>>();
            foreach (var given in users)
            {
                var row = new Dictionary<string, object>(given, StringComparer.OrdinalIgnoreCase);
                string name = Value(row, "UserName"), password = Value(row, "Password");
                string reason = "";
                if (name == "" || password == "")
                    reason = "User name and password are required.";
                else if (db.GetData("SUSER", Where("UserName", name)).Any())
                    reason = "User name " + name + " already exists.";
                else
                {
                    try
                    {
                        Insert("SUSER", new Dictionary<string, object>
                        {
                            { "UserName", name }, { "ClientID", ClientID }, { "Password", Auth.Hash(password) },
                            { "EmployeeID", Value(row, "EmployeeID") }, { "Email", Value(row, "Email") },
                            { "IsLocked", "0" }, { "CreateBy", CreateBy }, { "CreateDate", Now() }
                        });
                    }
                    catch (Exception ex)
                    {
                        reason = ex.Message;
                    }
                }
                results.Add(new Dictionary<string, object>
                {
                    { "EmployeeID", Value(row, "EmployeeID") }, { "UserName", name }, { "Email", Value(row, "Email") },
                    { "Created", reason == "" }, { "Message", reason }
                });
            }
            return results;
        }

        /// <summary>Registers an e-recruitment applicant; a taken user name or id number (KTP) is refused.</summary>
        public SolreraResult AddUserERecruitment(string client, string UserName, string Password, string ktp, string birthdate, string fullname, string email)
        {
            var result = new SolreraResult();
            if (db.GetData("SAPPLICANT", Where("UserName", UserName)).Any())
                result.message = new SolreraMessage { type = MessageType.Error, text = "User name " + UserName + " is already registered." };
            else if (db.GetData("SAPPLICANT", Where("KTP", ktp)).Any())
                result.message = new SolreraMessage { type = MessageType.Error, text = "Id number " + ktp + " is already registered." };
            else
            {
                try
                {
                    Insert("SAPPLICANT", new Dictionary<string, object>
                    {
                        { "UserName", UserName }, { "ClientID", client }, { "Password", Auth.Hash(Password) }, { "KTP", ktp },
                        { "BirthDate", birthdate }, { "FullName", fullname }, { "Email", email }, { "CreateDate", Now() }
                    });
                    result.success = true;
                    result.message = new SolreraMessage { type = MessageType.Success, text = "Applicant " + UserName + " has been registered." };
                }
                catch (Exception ex)
                {
                    result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
                }
            }
            return result;
        }

        private void Insert(string table, Dictionary<string, object> row)
        {
            new SolreraDataTable(db, table) { NewDataRows = new List<Dictionary<string, object>> { row } }.Save();
        }

        /// <summary>Success with the text when a row of the user changed, else that the user is unknown.</summary>
        private static SolreraResult Done(int rows, string UserName, string text)
        {
            var result = new SolreraResult { success = rows > 0 };
            result.message = rows > 0
                ? new SolreraMessage { type = MessageType.Success, text = text }
                : new SolreraMessage { type = MessageType.Error, text = "User " + UserName + " does not exist." };
            return result;
        }

        private static string Value(Dictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) && value != null ? value.ToString().Trim() : "";
        }

        private static string Now()
        {
            return DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
        }

        private static List<WhereClause> Where(string field, object value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }

        /// <summary>Update fields from name, value pairs.</summary>
        private static List<SolreraDataField> Fields(params string[] pairs)
        {
            var fields = new List<SolreraDataField>();
            for (int i = 0; i < pairs.Length; i += 2)
                fields.Add(new SolreraDataField { FieldName = pairs[i], FieldDataType = DataType.String, DataValue = pairs[i + 1] });
            return fields;
        }
    }
}

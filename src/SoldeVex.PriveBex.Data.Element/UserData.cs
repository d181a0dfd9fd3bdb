using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>The user of a login session (table SSESSION).</summary>
    public class UserData
    {
        public string UserName { get; private set; }

        public string LangId { get; private set; }

        public string EmployeeID { get; private set; }

        public string ClientID { get; private set; }

        [ThreadStatic] private static UserData current;

        /// <summary>The user GetByToken last found on this thread: the user of the job being served.</summary>
        public static UserData Current { get { return current; } }

        /// <summary>The user of the live session with this token; throws when there is none.</summary>
        public static UserData GetByToken(string token)
        {
            IDatabase db = DatabaseFactory.Create();
            var row = db.GetData("SSESSION", new List<WhereClause>
            {
                new WhereClause { FieldName = "Token", Operator = WhereClauseOperator.Equal, TargetValue = token }
            }).FirstOrDefault();
            if (row == null || !IsLive(row))
                throw new UnauthorizedAccessException("The session has ended or does not exist. Please log in again.");
            return current = new UserData
            {
                UserName = row["UserName"].ToString(),
                LangId = row["LangId"].ToString(),
                EmployeeID = row["EmployeeID"].ToString(),
                ClientID = row["ClientID"].ToString()
            };
        }

        /// <summary>
        /// A session lives while its last access is less than appSettings SessionTimeout minutes
        /// (60 when not set) ago.
        /// </summary>
        public static bool IsLive(Dictionary<string, object> session)
        {
            return string.CompareOrdinal(session["LastAccess"].ToString(), LiveSince()) >= 0;
        }

        /// <summary>The cut-off stamp: a session whose last access is before it has ended.</summary>
        public static string LiveSince()
        {
            int minutes;
            if (!int.TryParse(SystUtility.GetAppSet("SessionTimeout"), out minutes)) minutes = 60;
            return DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now.AddMinutes(-minutes));
        }
    }
}

/*
 * Two applicant actions built on the session and data-access layers. ChangePassword asks
 * ERecruitmentAuthentication.CheckSessionByToken for the session and reads the applicant's
 * UserName from the JSON that comes back in data. It then writes the hashed password only to the
 * SAPPLICANT row that matches both that user name and the caller's Field/FieldVal pair.
 * SendMailChangeMD takes the first SMAILPIC row for the table and passes its three
 * person-in-charge columns to SendEmail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Business.Email;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>Password of e-recruitment applicants (SAPPLICANT) and master-data change mails.</summary>
    public class ERecruitmentAuthFactory
    {
        /// <summary>
        /// Sets the password of the applicant whose column Field equals FieldVal, when that is the
        /// applicant of the live session token.
        /// </summary>
        public SolreraResult ChangePassword(string Field, string FieldVal, string NewPass, string token)
        {
            // Only the update below sets success; the catch path adds a message and nothing more.
            var result = new SolreraResult();
            try
            {
                var session = new ERecruitmentAuthentication().CheckSessionByToken(token);
                // A failed session check is returned as it is, so the caller sees its message and
                // no update runs.
                if (!session.success) return session;
                // Both clauses must match. The UserName clause limits the change to the session's
                // own applicant, so a Field/FieldVal pair that names someone else updates no row.
                // The password is stored through Authentication.Hash, and success means at least
                // one row changed.
                result.success = DatabaseFactory.Create().UpdateData("SAPPLICANT",
                    new List<SolreraDataField> { new SolreraDataField { FieldName = "Password", FieldDataType = DataType.String, DataValue = Authentication.Hash(NewPass) } },
                    new List<WhereClause>
                    {
                        new WhereClause { FieldName = Field, Operator = WhereClauseOperator.Equal, TargetValue = FieldVal },
                        new WhereClause { FieldName = "UserName", Operator = WhereClauseOperator.Equal, TargetValue = (string)JObject.Parse((string)session.data)["UserName"] }
                    }) > 0;
                // Zero updated rows covers both an unmatched FieldVal and a row that belongs to
                // another applicant.
                if (!result.success)
                    result.message = new SolreraMessage { type = MessageType.Error, text = "No applicant has " + Field + " " + FieldVal + "." };
            }
            catch (Exception ex)
            {
                // Database errors, or session data that does not parse as JSON with a UserName,
                // become this error message.
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        /// <summary>Mails the persons in charge of the table (SMAILPIC) that the employee's master data there changed.</summary>
        public SolreraResult SendMailChangeMD(string TableName, string EmployeeID)
        {
            // Only the first SMAILPIC row for the table is used; any later rows for the same table
            // are ignored.
            var pic = DatabaseFactory.Create().GetData("SMAILPIC", new List<WhereClause>
            {
                new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = TableName }
            }).FirstOrDefault();
            if (pic == null)
            {
                var result = new SolreraResult();
                result.message = new SolreraMessage { type = MessageType.Error, text = "Table " + TableName + " has no persons in charge." };
                return result;
            }
            // The result of SendEmail, with its success and message, is returned unchanged.
            return new SendEmail().SendMailChangeMDREC(TableName, EmployeeID, pic["PIC"].ToString(), pic["PIC2"].ToString(), pic["PIC3"].ToString());
        }
    }
}

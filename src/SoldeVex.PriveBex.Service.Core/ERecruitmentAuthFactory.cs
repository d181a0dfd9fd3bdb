using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.Email;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>Password of e-recruitment applicants (SAPPLICANT) and master-data change mails.</summary>
    public class ERecruitmentAuthFactory
    {
        /// <summary>Sets the password of the applicant whose column Field equals FieldVal.</summary>
        public SolreraResult ChangePassword(string Field, string FieldVal, string NewPass)
        {
            var result = new SolreraResult();
            try
            {
                result.success = DatabaseFactory.Create().UpdateData("SAPPLICANT",
                    new List<SolreraDataField> { new SolreraDataField { FieldName = "Password", FieldDataType = DataType.String, DataValue = Authentication.Hash(NewPass) } },
                    new List<WhereClause> { new WhereClause { FieldName = Field, Operator = WhereClauseOperator.Equal, TargetValue = FieldVal } }) > 0;
                if (!result.success)
                    result.message = new SolreraMessage { type = MessageType.Error, text = "No applicant has " + Field + " " + FieldVal + "." };
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        /// <summary>Mails the persons in charge of the table (SMAILPIC) that the employee's master data there changed.</summary>
        public SolreraResult SendMailChangeMD(string TableName, string EmployeeID)
        {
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
            return new SendEmail().SendMailChangeMDREC(TableName, EmployeeID, pic["PIC"].ToString(), pic["PIC2"].ToString(), pic["PIC3"].ToString());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Business.Email
{
    /// <summary>
    /// Mails sent through System.Net.Mail as configured in system.net/mailSettings/smtp (here a
    /// pickup directory: each mail is a file there).
    /// </summary>
    public class SendEmail
    {
        /// <summary>
        /// Tells the persons in charge (user names PIC, PIC2, PIC3; blanks skipped) at their SUSER
        /// e-mail addresses that the employee's master data in the table changed.
        /// </summary>
        public SolreraResult SendMailChangeMDREC(string TableName, string EmployeeID, string PIC, string PIC2, string PIC3)
        {
            var result = new SolreraResult();
            IDatabase db = DatabaseFactory.Create();
            var addresses = new[] { PIC, PIC2, PIC3 }.Where(p => !string.IsNullOrWhiteSpace(p))
                .SelectMany(p => db.GetData("SUSER", new[] { "Email" }, new List<WhereClause> { new WhereClause { FieldName = "UserName", Operator = WhereClauseOperator.Equal, TargetValue = p } }))
                .Select(r => r["Email"].ToString()).Where(e => e != "").Distinct().ToList();
            if (addresses.Count == 0)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = "No person in charge with an e-mail address was given." };
                return result;
            }
            try
            {
                var mail = new MailMessage
                {
                    Subject = "Master data changed: " + TableName,
                    Body = "The master data of employee " + EmployeeID + " in table " + TableName + " has changed."
                };
                addresses.ForEach(mail.To.Add);
                Send(mail);
                result.success = true;
                result.message = new SolreraMessage { type = MessageType.Success, text = "Mail sent to " + string.Join(", ", addresses) + "." };
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
            return result;
        }

        private static void Send(MailMessage mail)
        {
            var config = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            using (var smtp = new SmtpClient())
            {
                // Mono's SmtpClient reads neither the delivery method nor the pickup directory from
                // the configuration and takes only an absolute directory; a relative one is taken
                // from the current directory.
                if (config != null && config.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    smtp.PickupDirectoryLocation = Path.GetFullPath(config.SpecifiedPickupDirectory.PickupDirectoryLocation);
                }
                smtp.Send(mail);
            }
        }
    }
}

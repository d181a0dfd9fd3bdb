/*
 * Exercises the applicant-facing authentication API against the test database. It covers
 * registration with duplicate checks, password login, applicant sessions that expire and end on
 * logout, password change bound to a session, and notification mails for master-data changes. Each
 * test creates fresh applicants through TestDb.Unique names, so runs do not collide. Results are
 * checked through the API's success flags and by querying the tables directly, and mail delivery
 * is checked by reading the files written to the configured SMTP pickup directory.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class ERecruitmentAuthenticationTests
    {
        private static string Register(string password = "pw")
        {
            AuthenticationTests.CreateUser("WEB");
            string name = TestDb.Unique("A");
            Assert.True(new ERecruitmentAuthentication().addUser("WEB", name, password, name + "K", "19900101", "Ann Applicant", name + "@x.local").success);
            return name;
        }

        [Fact]
        public void Applicant_RegistersOnce_LogsInAndKeepsASession()
        {
            string name = Register();
            var auth = new ERecruitmentAuthentication();
            // The same login name with a fresh key must be refused, and a fresh name that reuses
            // the key must be refused too, so each of the two fields has to be unique on its own.
            Assert.False(auth.addUser("WEB", name, "pw", TestDb.Unique("K"), "", "", "").success);
            Assert.False(auth.addUser("WEB", TestDb.Unique("A"), "pw", name + "K", "", "", "").success);

            Assert.False(auth.Authenticate("WEB", "secret", name, "wrong", "EN").success);
            string token = (string)auth.Authenticate("WEB", "secret", name, "pw", "EN").data;
            // An applicant token is not written to SSESSION, the table behind staff logins; later
            // lines find it in SAPPLICANTSESSION instead.
            Assert.Empty(TestDb.Sql("SELECT * FROM SSESSION WHERE Token = '" + token + "'"));
            Assert.Contains("Ann Applicant", (string)auth.CheckSession(token).data);

            // Backdating LastAccess makes the session stale. SetSession called afterwards must not
            // revive it, so an expired token stays invalid until a new login.
            TestDb.Sql("UPDATE SAPPLICANTSESSION SET LastAccess = '20000101000000' WHERE Token = '" + token + "'");
            Assert.False(auth.CheckSession(token).success);
            auth.SetSession(token);
            Assert.False(auth.CheckSession(token).success);

            token = (string)auth.Authenticate("WEB", "secret", name, "pw", "EN").data;
            auth.SetSession(token);
            Assert.True(auth.CheckSession(token).success);
            auth.Logout(token);
            Assert.False(auth.CheckSession(token).success);
            Assert.Empty(TestDb.Sql("SELECT * FROM SAPPLICANTSESSION WHERE Token = '" + token + "'"));

            // The test expects client WEB to hold no licence: validation fails and the generated
            // licence text says so.
            Assert.False(auth.ValidateLicense("WEB").success);
            Assert.Contains("No licence", auth.GenerateUserLicense("WEB", name));
        }

        [Fact]
        public void ChangePassword_ByEmail_ReplacesTheOldOne_OfTheSessionsApplicantOnly()
        {
            string name = Register("old"), other = Register();
            var auth = new ERecruitmentAuthentication();
            // A change by email needs a token from that same applicant. Another applicant's token
            // and an unknown token both leave the old password working, as the next assertion
            // checks.
            auth.ChangePassword("Email", name + "@x.local", "new", (string)auth.Authenticate("WEB", "secret", other, "pw", "EN").data);
            auth.ChangePassword("Email", name + "@x.local", "new", "nosession");
            Assert.True(auth.Authenticate("WEB", "secret", name, "old", "EN").success);
            auth.ChangePassword("Email", name + "@x.local", "new", (string)auth.Authenticate("WEB", "secret", name, "old", "EN").data);
            Assert.False(auth.Authenticate("WEB", "secret", name, "old", "EN").success);
            Assert.True(auth.Authenticate("WEB", "secret", name, "new", "EN").success);
        }

        [Fact]
        public void SendMailChangeMD_MailsThePersonsInCharge()
        {
            string pic = AuthenticationTests.CreateUser("WEB"), table = TestDb.Unique("T"), employee = TestDb.Unique("E");
            TestDb.Sql("UPDATE SUSER SET Email = '" + pic + "@x.local' WHERE UserName = '" + pic + "'");
            TestDb.Sql("INSERT INTO SMAILPIC (TableName, PIC) VALUES ('" + table + "', '" + pic + "')");
            var auth = new ERecruitmentAuthentication();
            Assert.True(auth.SendMailChangeMD(table, employee).success);
            Assert.True(auth.SendMailChangeMDREC(table, employee, "", pic, "").success);
            Assert.False(auth.SendMailChangeMD(TestDb.Unique("T"), employee).success);
            Assert.False(auth.SendMailChangeMDREC(table, employee, "", "", "").success);

            // Mail goes to the pickup directory named in the smtp config section. Files are
            // filtered by the unique employee id, so the two successful calls must yield exactly
            // two mails and the refused calls none, each addressed to the person in charge.
            var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            var mails = Directory.GetFiles(Path.GetFullPath(smtp.SpecifiedPickupDirectory.PickupDirectoryLocation))
                .Select(File.ReadAllText).Where(m => m.Contains(employee)).ToList();
            Assert.Equal(2, mails.Count);
            Assert.All(mails, m => Assert.Contains(pic + "@x.local", m, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}

/*
 * Exercises the UserControl web API against the shared test database: each test makes a unique
 * user through TestDb.Unique or AuthenticationTests.CreateUser, calls one API method and checks
 * the result both in the returned object and in the tables it writes (SUSER, SLOGINLOG,
 * SLOGINMESSAGE, SMENULOG). Login success through Authentication is the observable effect for
 * password changes and locks. Tokens come from AuthenticationTests.Login, while the literal
 * "ended" stands for a token that is not accepted.
 */
using System.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class UserControlTests
    {
        /// <summary>
        /// Reduces a login attempt to its success flag, always through client "WEB" with key
        /// "secret" and language "EN", so tests can ask which password currently works or whether a
        /// lock blocks the user.
        /// </summary>
        private static bool LogsIn(string user, string password)
        {
            return new Authentication().Authenticate("WEB", "secret", user, password, "EN").success;
        }

        [Fact]
        public void ChangePassword_LoginTakesTheNewPasswordOnly()
        {
            string user = AuthenticationTests.CreateUser("WEB", "old");
            var uc = new UserControl();
            Assert.Equal("Hello World", uc.HelloWorld());
            // The third argument is stored as the changer, which is read back from SUSER.ChangeBy
            // below.
            Assert.True(uc.ChangePassword(user, "new", "admin").success);
            Assert.False(LogsIn(user, "old"));
            Assert.True(LogsIn(user, "new"));
            Assert.Equal("admin", TestDb.Sql("SELECT ChangeBy FROM SUSER WHERE UserName = '" + user + "'")[0]["ChangeBy"]);
            // An unknown user name comes back as an unsuccessful result rather than an exception.
            Assert.False(uc.ChangePassword(TestDb.Unique("NOUSER"), "x", "admin").success);
        }

        [Fact]
        public void LoginLog_LocksTheUserUntilUnlocked_AndIsEndedByToken()
        {
            string user = AuthenticationTests.CreateUser("WEB");
            var uc = new UserControl();
            // Passing true for the lock flag stores Locked as "1" and, as the following asserts
            // show, blocks login even with the user's right password. The token holds a plus sign
            // and must later be matched exactly by UpdateLoginLog.
            Assert.True(uc.SaveLoginLog(user, "tok+en", "10.0.0.1", "pc1", "80", "FAILED", true, "EN", "bad password").success);
            var log = TestDb.Sql("SELECT * FROM SLOGINLOG WHERE UserName = '" + user + "'").Single();
            Assert.Equal("10.0.0.1", log["ClientIP"]);
            Assert.Equal("1", log["Locked"]);
            Assert.False(LogsIn(user, "pw"));

            // Unlock checks the password: a wrong one leaves the lock in place, the right one
            // lifts it.
            Assert.False(uc.Unlock(user, "wrong").success);
            Assert.False(LogsIn(user, "pw"));
            Assert.True(uc.Unlock(user, "pw").success);
            Assert.True(LogsIn(user, "pw"));

            // UpdateLoginLog reports success by an empty message text, and sets LogoutDate on the
            // matching row; a token that matches no row yields a non-empty message.
            Assert.True(string.IsNullOrEmpty(uc.UpdateLoginLog(user, "tok+en").message.text));
            Assert.NotEqual("", TestDb.Sql("SELECT LogoutDate FROM SLOGINLOG WHERE UserName = '" + user + "'")[0]["LogoutDate"].ToString());
            Assert.False(string.IsNullOrEmpty(uc.UpdateLoginLog(user, "other").message.text));
        }

        [Fact]
        public void MessageAfterLogin_GivesTheUsersAndEveryonesCurrentMessagesInTheLanguage()
        {
            string user = TestDb.Unique("U");
            // Five rows cover each case: M1 is the user's current English message, M2 has an empty
            // UserName and so applies to everyone, M3 belongs to another user, M4 has already
            // ended and M5 is in another language; only M1 and M2 may come back.
            TestDb.Sql("INSERT INTO SLOGINMESSAGE (UserName, LangId, StartDate, EndDate, Message) VALUES ('" + user + "', 'EN', '20000101', '99991231', 'M1'), " +
                "('', 'EN', '20000101', '99991231', 'M2'), ('X', 'EN', '20000101', '99991231', 'M3'), ('" + user + "', 'EN', '20000101', '20001231', 'M4'), ('" + user + "', 'ID', '20000101', '99991231', 'M5')");
            var result = new UserControl().MessageAfterLogin(user, "EN");
            Assert.True(result.success);
            var texts = Newtonsoft.Json.Linq.JArray.Parse((string)result.data).Select(m => (string)m["Message"]).ToList();
            Assert.Contains("M1", texts);
            Assert.Contains("M2", texts);
            Assert.DoesNotContain("M3", texts);
            Assert.DoesNotContain("M4", texts);
            Assert.DoesNotContain("M5", texts);
        }

        [Fact]
        public void SaveMenuLog_WritesALogRow()
        {
            string user = TestDb.Unique("U");
            Assert.True(new UserControl().SaveMenuLog(user, "E1", "", "S1", "MENU01", "12:00").success);
            Assert.Equal("MENU01", TestDb.Sql("SELECT MenuID FROM SMENULOG WHERE UserName = '" + user + "'").Single()["MenuID"]);
        }

        [Fact]
        public void GenerateMassUser_CreatesNewNamesOnly_AndTheResultExportsAsATable()
        {
            string taken = AuthenticationTests.CreateUser("WEB"), fresh = TestDb.Unique("U");
            // Three rows: a new name, a name already in SUSER, and a blank name, so the result
            // covers created, "already exists" and "required".
            string rows = "[{\"EmployeeID\":\"E1\",\"UserName\":\"" + fresh + "\",\"Password\":\"p1\",\"Email\":\"a@x.local\"}," +
                "{\"EmployeeID\":\"E2\",\"UserName\":\"" + taken + "\",\"Password\":\"p2\"},{\"EmployeeID\":\"E3\",\"UserName\":\"\"}]";
            var uc = new UserControl();
            // A token that is not accepted throws instead of returning a failed result, and no
            // user is inserted.
            Assert.Throws<System.UnauthorizedAccessException>(() => uc.GenerateMassUser("WEB", rows, "admin", "ended"));
            Assert.Empty(TestDb.Sql("SELECT * FROM SUSER WHERE UserName = '" + fresh + "'"));
            string result = (string)uc.GenerateMassUser("WEB", rows, "admin", AuthenticationTests.Login()).data;
            // The result echoes each input row with a Created flag, and the created user can then
            // log in with the given password and carries the given EmployeeID.
            Assert.Contains("\"UserName\":\"" + fresh + "\",\"Email\":\"a@x.local\",\"Created\":true", result);
            Assert.Contains("already exists", result);
            Assert.Contains("required", result);
            Assert.True(LogsIn(fresh, "p1"));
            Assert.Equal("E1", TestDb.Sql("SELECT EmployeeID FROM SUSER WHERE UserName = '" + fresh + "'")[0]["EmployeeID"]);

            // The export yields one row per input row, three here; with a token that is not
            // accepted it returns a failed result with an empty JSON array rather than throwing.
            var export = uc.ExportMassUserResult(result, "Result", AuthenticationTests.Login());
            Assert.True(export.success);
            Assert.Equal(3, Newtonsoft.Json.Linq.JArray.Parse((string)export.data).Count);
            export = uc.ExportMassUserResult(result, "Result", "ended");
            Assert.False(export.success);
            Assert.Equal("[]", export.data);
        }
    }
}

/*
 * xUnit tests of Authentication against the database that TestDb reaches. Each test creates its
 * own uniquely named user under the shared WEB client. It then checks the SSESSION rows left by
 * Authenticate, CheckSession, SetSession, CheckSessionUser and Logout. Expiry is simulated by
 * writing an old LastAccess straight into SSESSION instead of waiting, and the licence calls are
 * expected to refuse.
 */
using System;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class AuthenticationTests
    {
        /// <summary>A client and a user inserted with SQL, as the README shows; returns the user name.</summary>
        public static string CreateUser(string client, string password = "pw", string employeeId = "")
        {
            // A unique name keeps tests from seeing each other's users and sessions.
            string user = TestDb.Unique("U");
            // ON DUPLICATE KEY UPDATE makes inserting an existing client a no-op, so every test
            // can share the WEB client, whose secret is always 'secret'.
            TestDb.Sql("INSERT INTO SCLIENT (ClientID, ClientSecret) VALUES ('" + client + "', SHA2('secret', 256)) ON DUPLICATE KEY UPDATE ClientSecret = ClientSecret");
            TestDb.Sql("INSERT INTO SUSER (UserName, ClientID, Password, EmployeeID) VALUES ('" + user + "', '" + client + "', SHA2('" + password + "', 256), '" + employeeId + "')");
            return user;
        }

        /// <summary>A live session token of a new user.</summary>
        public static string Login(string employeeId = "")
        {
            string user = CreateUser("WEB", "pw", employeeId);
            // On success, data holds the new session token.
            return (string)new Authentication().Authenticate("WEB", "secret", user, "pw", "EN").data;
        }

        [Fact]
        public void Authenticate_ChecksClientAndPassword_AndOpensASession()
        {
            string user = CreateUser("WEB");
            var auth = new Authentication();

            var ok = auth.Authenticate("WEB", "secret", user, "pw", "EN");
            Assert.True(ok.success);
            Assert.Single(TestDb.Sql("SELECT * FROM SSESSION WHERE Token = '" + ok.data + "' AND UserName = '" + user + "'"));

            var wrongPassword = auth.Authenticate("WEB", "secret", user, "nope", "EN");
            Assert.False(wrongPassword.success);
            Assert.False(string.IsNullOrEmpty(wrongPassword.message.text));
            Assert.False(auth.Authenticate("WEB", "wrong", user, "pw", "EN").success);
            Assert.False(auth.Authenticate("NOCLIENT", "secret", user, "pw", "EN").success);
        }

        [Fact]
        public void CheckSession_KnowsLiveUnknownAndEndedTokens()
        {
            string token = Login("E100");
            var auth = new Authentication();

            // The test expects a token whose '+' signs have become spaces, as form URL decoding
            // does, to still be found.
            var live = auth.CheckSession(token.Replace("+", " "));
            Assert.True(live.success);
            Assert.Contains("E100", (string)live.data);
            Assert.False(auth.CheckSession("unknown").success);

            // A 14-digit timestamp far in the past marks the session as expired without waiting
            // for it.
            TestDb.Sql("UPDATE SSESSION SET LastAccess = '20000101000000' WHERE Token = '" + token + "'");
            Assert.False(auth.CheckSession(token).success);
        }

        [Fact]
        public void SetSessionRefreshesOnlyALiveSession_AndLogoutEndsIt()
        {
            string user = CreateUser("WEB");
            var auth = new Authentication();
            string token = (string)auth.Authenticate("WEB", "secret", user, "pw", "EN").data;
            // A session idle for thirty minutes must still count as live, or SetSession would not
            // refresh it and the next assertion fails.
            string earlier = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now.AddMinutes(-30));
            TestDb.Sql("UPDATE SSESSION SET LastAccess = '" + earlier + "' WHERE Token = '" + token + "'");
            auth.SetSession(token);
            // Ordinal comparison orders these fixed-width 14-digit timestamps chronologically, so
            // a greater value means SetSession wrote a later LastAccess.
            Assert.True(string.CompareOrdinal(TestDb.Sql("SELECT LastAccess FROM SSESSION WHERE Token = '" + token + "'")[0]["LastAccess"].ToString(), earlier) > 0);

            auth.Logout(token);
            Assert.Empty(TestDb.Sql("SELECT * FROM SSESSION WHERE Token = '" + token + "'"));
            Assert.False(auth.CheckSession(token).success);
            // The user had only this one session, so after Logout none is live.
            Assert.False(auth.CheckSessionUser(user).success);

            token = (string)auth.Authenticate("WEB", "secret", user, "pw", "EN").data;
            // SetSession must not revive a session that has already expired.
            TestDb.Sql("UPDATE SSESSION SET LastAccess = '20000101000000' WHERE Token = '" + token + "'");
            auth.SetSession(token);
            Assert.False(auth.CheckSession(token).success);
        }

        [Fact]
        public void CheckSessionUser_TellsWhetherTheUserHasALiveSession()
        {
            string user = CreateUser("WEB");
            var auth = new Authentication();
            // A user who never authenticated has no live session.
            Assert.False(auth.CheckSessionUser(user).success);

            auth.Authenticate("WEB", "secret", user, "pw", "EN");
            Assert.True(auth.CheckSessionUser(user).success);
        }

        [Fact]
        public void Licence_IsRefused()
        {
            var auth = new Authentication();
            var licence = auth.ValidateLicense("WEB");
            Assert.False(licence.success);
            Assert.False(string.IsNullOrEmpty(licence.message.text));
            Assert.Contains("No licence", auth.GenerateUserLicense("WEB", "someone"));
        }
    }
}

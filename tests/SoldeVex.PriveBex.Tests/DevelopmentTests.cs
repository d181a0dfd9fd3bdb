using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class DevelopmentTests
    {
        // Menu type @T: top @M (desktop) over @MA (seq 2, text in ID) and @MB (seq 1); @MC under @M
        // and mobile @MM, bottom @MX, widgets @W1 (home), @W2 (desktop), @W3 (mobile). Role @R has
        // all but @MC, which only role @Q has.
        private static string[] Setup(string user)
        {
            string t = TestDb.Unique("T"), m = TestDb.Unique("M"), w = TestDb.Unique("W"), r = TestDb.Unique("R");
            TestDb.Sql(("INSERT INTO SMENU (MenuId, ParentId, MenuType, Device, Sequence, Url) VALUES ('@M', '', '@T', 'D', 1, '/m'), ('@MA', '@M', '@T', 'D', 2, ''), ('@MB', '@M', '@T', 'D', 1, ''), ('@MC', '@M', '@T', 'D', 3, ''), ('@MM', '', '@T', 'M', 1, ''), ('@MX', '', '@T', 'B', 1, '');"
                + "INSERT INTO SMENUTEXT VALUES ('@MA', 'ID', 'Gaji'); INSERT INTO SUSERROLE VALUES ('@U', '@R');"
                + "INSERT INTO SMENUROLE VALUES ('@R', '@M'), ('@R', '@MA'), ('@R', '@MB'), ('@R', '@MM'), ('@R', '@MX'), ('@Q', '@MC');"
                + "INSERT INTO SWIDGET (WidgetId, Device, Home) VALUES ('@W1', 'D', '1'), ('@W2', 'D', '0'), ('@W3', 'M', '0');"
                + "INSERT INTO SWIDGETROLE VALUES ('@R', '@W1'), ('@R', '@W2'), ('@R', '@W3')")
                .Replace("@MA", m + "A").Replace("@MB", m + "B").Replace("@MC", m + "C").Replace("@MM", m + "M").Replace("@MX", m + "X")
                .Replace("@M", m).Replace("@T", t).Replace("@W", w).Replace("@R", r).Replace("@Q", r + "Q").Replace("@U", user));
            return new[] { t, m, w };
        }

        private static string Ids(object data, string key = "MenuId")
        {
            return string.Join(",", JArray.Parse(JsonConvert.DeserializeObject<string>((string)data)).Select(n => (string)n[key]));
        }

        [Fact]
        public void GenerateMenu_ShowsTheTreeOfTheUsersRoles_AndGenerateAllMenuEveryMenu()
        {
            string user = AuthenticationTests.CreateUser("WEB");
            var s = Setup(user);
            var dev = new Development();
            var tree = JArray.Parse((string)dev.GenerateMenu("", s[0], "ID", user, "JSON").data);
            Assert.Equal(s[1], (string)tree.Single()["MenuId"]);
            Assert.Equal(new[] { s[1] + "B", "Gaji" }, tree[0]["Children"].Select(c => (string)c["Text"]));
            Assert.Contains("<Menus><Menu><MenuId>" + s[1] + "B</MenuId>", (string)dev.GenerateMenu(s[1], s[0], "ID", user, "XML").data);
            Assert.Equal("[]", dev.GenerateMenu("", s[0], "ID", TestDb.Unique("U"), "JSON").data);

            var all = JArray.Parse((string)dev.GenerateAllMenu("ID", "JSON").data);
            Assert.Equal(3, all.Single(n => (string)n["MenuId"] == s[1])["Children"].Count());
            Assert.Contains(all, n => (string)n["MenuId"] == s[1] + "M");
        }

        [Fact]
        public void MobileBottomMenusAndWidgets_AreTheUsersOfEachDevice()
        {
            string token = AuthenticationTests.Login();
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'").Single()["UserName"].ToString();
            var s = Setup(user);
            var dev = new Development();
            Assert.Equal(s[1] + "M", Ids(dev.GetMobileMenu("EN", s[0], user, "JSON").data));
            Assert.Equal(s[1] + "X", Ids(dev.GetMenuBottom(token, "JSON").data));
            Assert.Equal(s[2] + "3", Ids(dev.GetWidget(token, "true", "JSON").data, "WidgetId"));
            Assert.Contains(s[2] + "1," + s[2] + "2", Ids(dev.GetWidget(token, "0", "JSON").data, "WidgetId"));
            Assert.Equal(s[2] + "1", Ids(dev.GetWidgetHomeDesktop(token, "0", "JSON").data, "WidgetId"));
            Assert.StartsWith("<?xml", (string)dev.GetMenuBottom(token, "XML").data);
        }
    }
}

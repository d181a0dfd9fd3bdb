/*
 * Checks the Development API's menu and widget queries against rows that Setup seeds for each
 * test. Every id, menu type and role carries a TestDb.Unique prefix, so runs never collide.
 * Results are read from the returned JSON or XML, and that prefix is stripped off again before
 * comparing.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class DevelopmentTests
    {
        // Type T: desktop m over ma (seq 2, ID text), mb (seq 1), mc (role RQ only); mobile mm,
        // bottom mx; widgets mw1 (home), mw2 (desktop), mw3 (mobile). The user holds role R.
        private static string Setup(string user, string m)
        {
            // The Replace chain runs in order. Each quoted value starting with m gains the prefix,
            // so 'ma' becomes m+"a". 'T' becomes "T"+m, and 'R' and 'RQ' become "R"+m and
            // "R"+m+"Q". @U becomes the user. The device code 'M' is untouched because the match
            // is case-sensitive.
            TestDb.Sql(("INSERT INTO SMENU (MenuId, ParentId, MenuType, Device, Sequence) VALUES ('m', '', 'T', 'D', 1), ('ma', 'm', 'T', 'D', 2), ('mb', 'm', 'T', 'D', 1), ('mc', 'm', 'T', 'D', 3), ('mm', '', 'T', 'M', 1), ('mx', '', 'T', 'B', 1);"
                + "INSERT INTO SMENUTEXT VALUES ('ma', 'ID', 'Gaji'); INSERT INTO SUSERROLE VALUES ('@U', 'R'); INSERT INTO SWIDGET (WidgetId, Device, Home) VALUES ('mw1', 'D', '1'), ('mw2', 'D', '0'), ('mw3', 'M', '0');"
                + "INSERT INTO SMENUROLE VALUES ('R', 'm'), ('R', 'ma'), ('R', 'mb'), ('R', 'mm'), ('R', 'mx'), ('RQ', 'mc'); INSERT INTO SWIDGETROLE VALUES ('R', 'mw1'), ('R', 'mw2'), ('R', 'mw3')")
                .Replace("'m", "'" + m).Replace("'T'", "'T" + m + "'").Replace("'R", "'R" + m).Replace("@U", user));
            return "T" + m;
        }

        private static string Ids(object data, string key = "MenuId")
        {
            // The data is a JSON string that itself holds the JSON array, so it is decoded twice.
            // Substring(9) drops the unique prefix, which the assertions take to be nine
            // characters, so menu id m+"m" reads as "m".
            return string.Join(",", JArray.Parse(JsonConvert.DeserializeObject<string>((string)data)).Select(n => ((string)n[key]).Substring(9)));
        }

        [Fact]
        public void GenerateMenu_ShowsTheTreeOfTheUsersRoles_AndGenerateAllMenuEveryMenu()
        {
            string user = AuthenticationTests.CreateUser("WEB"), m = TestDb.Unique("M"), type = Setup(user, m);
            var dev = new Development();
            var tree = JArray.Parse((string)dev.GenerateMenu("", type, "ID", user, "JSON").data).Single();
            // mb comes before ma because of its lower Sequence. mb has no ID text, so its id is
            // shown, while ma shows its text. mc is left out because the user lacks role RQ.
            Assert.Equal(new[] { m + "b", "Gaji" }, tree["Children"].Select(c => (string)c["Text"]));
            Assert.Contains("<Menus><Menu><MenuId>" + m + "b</MenuId>", (string)dev.GenerateMenu(m, type, "ID", user, "XML").data);
            // An unknown user holds no roles and gets an empty array.
            Assert.Equal("[]", dev.GenerateMenu("", type, "ID", TestDb.Unique("U"), "JSON").data);
            var all = JArray.Parse((string)dev.GenerateAllMenu("ID", "JSON").data);
            // GenerateAllMenu ignores roles, so m lists all three children, mc included.
            Assert.Equal(3, all.Single(n => (string)n["MenuId"] == m)["Children"].Count());
        }

        [Fact]
        public void MobileBottomMenusAndWidgets_AreTheUsersOfEachDevice()
        {
            string token = AuthenticationTests.Login(), m = TestDb.Unique("M");
            string user = TestDb.Sql("SELECT UserName FROM SSESSION WHERE Token = '" + token + "'")[0]["UserName"].ToString(), type = Setup(user, m);
            var dev = new Development();
            // Only mm has Device 'M'. mx, with 'B', comes back from GetMenuBottom instead, which
            // finds the user through the session token.
            Assert.Equal("m", Ids(dev.GetMobileMenu("EN", type, user, "JSON").data));
            Assert.Equal("x", Ids(dev.GetMenuBottom(token, "JSON").data));
            // "true" selects the mobile widget and "0" the desktop ones. The home variant returns
            // only the widget with Home '1'.
            Assert.Equal("w3", Ids(dev.GetWidget(token, "true", "JSON").data, "WidgetId"));
            Assert.Equal("w1,w2", Ids(dev.GetWidget(token, "0", "JSON").data, "WidgetId"));
            Assert.Equal("w1", Ids(dev.GetWidgetHomeDesktop(token, "0", "JSON").data, "WidgetId"));
        }
    }
}

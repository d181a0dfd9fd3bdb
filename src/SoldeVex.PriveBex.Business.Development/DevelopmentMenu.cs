using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.Development
{
    /// <summary>
    /// Menus (SMENU, texts SMENUTEXT) and widgets (SWIDGET) of the desktop and mobile front ends. A
    /// user sees those given in SMENUROLE / SWIDGETROLE to the user or to a role the user holds
    /// (SUSERROLE); a menu tree shows the children only of the menus shown.
    /// </summary>
    public class DevelopmentMenu
    {
        private static readonly DevelopmentMenu instance = new DevelopmentMenu();

        public static DevelopmentMenu Instance { get { return instance; } }

        /// <summary>JSON menu tree of the user's mobile menus of the type, texts in langId.</summary>
        public string GetMobileMenu(string langId, string menutype, string UserName)
        {
            return JsonConvert.SerializeObject(MenuTree("", menutype, "M", langId, UserName));
        }

        /// <summary>JSON menu tree of the mobile bottom bar of the user of Token, in the session's language.</summary>
        public string GetMenuBottom(string Token)
        {
            UserData user = UserData.GetByToken(Token);
            return JsonConvert.SerializeObject(MenuTree("", null, "B", user.LangId, user.UserName));
        }

        /// <summary>JSON array of the mobile (isMobile 1 or true) or desktop widgets of the user of Token.</summary>
        public string GetWidget(string Token, string isMobile)
        {
            bool mobile = isMobile == "1" || "true".Equals(isMobile, StringComparison.OrdinalIgnoreCase);
            return Widgets(Token, mobile ? "M" : "D", false);
        }

        /// <summary>JSON array of the desktop home page widgets of the user of Token.</summary>
        public string GetWidgetHomeDesktop(string Token)
        {
            return Widgets(Token, "D", true);
        }

        /// <summary>
        /// The menus under parentId (of the type and device when given) with their children, each
        /// node MenuId, Text (in langId, else the id), Url, Icon, Children; only those the user may
        /// open when userName is given.
        /// </summary>
        public List<Dictionary<string, object>> MenuTree(string parentId, string menuType, string device, string langId, string userName)
        {
            IDatabase db = DatabaseFactory.Create();
            var where = new List<WhereClause>();
            if (menuType != null) where.Add(Where("MenuType", menuType));
            if (device != null) where.Add(Where("Device", device));
            var allowed = userName == null ? null : Allowed(db, "SMENUROLE", "MenuId", userName);
            var menus = db.GetData("SMENU", where).Where(m => allowed == null || allowed.Contains(m["MenuId"].ToString()))
                .OrderBy(m => Convert.ToInt32(m["Sequence"])).ThenBy(m => m["MenuId"].ToString()).ToLookup(m => m["ParentId"].ToString());
            var texts = db.GetData("SMENUTEXT", new List<WhereClause> { Where("LangId", langId ?? "") })
                .ToDictionary(t => t["MenuId"].ToString(), t => t["MenuText"], StringComparer.OrdinalIgnoreCase);

            Func<string, List<Dictionary<string, object>>> children = null;
            children = parent => menus[parent ?? ""].Select(m => new Dictionary<string, object>
            {
                { "MenuId", m["MenuId"] },
                { "Text", texts.ContainsKey(m["MenuId"].ToString()) ? texts[m["MenuId"].ToString()] : m["MenuId"] },
                { "Url", m["Url"] },
                { "Icon", m["Icon"] },
                { "Children", children(m["MenuId"].ToString()) }
            }).ToList();
            return children(parentId);
        }

        private static string Widgets(string token, string device, bool home)
        {
            UserData user = UserData.GetByToken(token);
            IDatabase db = DatabaseFactory.Create();
            var where = new List<WhereClause> { Where("Device", device) };
            if (home) where.Add(Where("Home", "1"));
            var allowed = Allowed(db, "SWIDGETROLE", "WidgetId", user.UserName);
            return JsonConvert.SerializeObject(db.GetData("SWIDGET", where).Where(w => allowed.Contains(w["WidgetId"].ToString()))
                .OrderBy(w => Convert.ToInt32(w["Sequence"])).ThenBy(w => w["WidgetId"].ToString()));
        }

        /// <summary>The ids that the assignment table gives to the user or to the user's roles.</summary>
        private static HashSet<string> Allowed(IDatabase db, string table, string idField, string userName)
        {
            var holders = db.GetData("SUSERROLE", new List<WhereClause> { Where("UserName", userName) }).Select(r => r["RoleID"].ToString()).ToList();
            holders.Add(userName);
            return new HashSet<string>(holders.SelectMany(h => db.GetData(table, new List<WhereClause> { Where("UserRole", h) }))
                .Select(r => r[idField].ToString()), StringComparer.OrdinalIgnoreCase);
        }

        private static WhereClause Where(string field, object value)
        {
            return new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value };
        }
    }
}

using System.Collections.Generic;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Business.Development;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>Desktop menu trees (DevelopmentMenu.MenuTree) as JSON or XML.</summary>
    public class Development
    {
        /// <summary>The user's desktop menus of the type under parent_id, texts in langId.</summary>
        public SolreraResult GenerateMenu(string parent_id, string menutype, string langId, string UserName, string OutputType)
        {
            var tree = DevelopmentMenu.Instance.MenuTree(parent_id, menutype, "D", langId, UserName);
            return new SolreraResult { success = true, data = Output(tree, OutputType) };
        }

        /// <summary>Every menu, of every type and device, texts in langId.</summary>
        public string GenerateAllMenu(string langId, string OutputType)
        {
            return Output(DevelopmentMenu.Instance.MenuTree("", null, null, langId, null), OutputType);
        }

        /// <summary>JSON: the array of nodes; XML: &lt;Menus&gt; with one &lt;Menu&gt; per node; other types: blank.</summary>
        private static string Output(List<Dictionary<string, object>> tree, string OutputType)
        {
            string json = JsonConvert.SerializeObject(tree);
            if (OutputType == "XML") return JsonConvert.DeserializeXmlNode("{\"Menu\":" + json + "}", "Menus").OuterXml;
            return OutputType == "JSON" ? json : "";
        }
    }
}

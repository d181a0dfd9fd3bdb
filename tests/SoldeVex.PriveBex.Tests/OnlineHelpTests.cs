/*
 * Runs one help topic through its life: create, update, list by menu, read content and delete. The
 * token gates saving and deleting.
 */
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class OnlineHelpTests
    {
        [Fact]
        public void SaveGetMenuGetContentAndDelete_OfHelpTopics()
        {
            string token = AuthenticationTests.Login(), menu = TestDb.Unique("MN");
            var help = new OnlineHelp();
            // Without HelpID, SaveData creates a topic and returns its new id. With HelpID it
            // updates that topic, as the third call does with the content.
            var saved = help.SaveData("{\"MenuID\":\"" + menu + "\",\"Title\":\"Second\",\"Sequence\":2,\"Content\":\"x\"}", token);
            Assert.True(saved.success);
            string id = (string)JObject.Parse((string)saved.data)["HelpID"];
            Assert.False(string.IsNullOrEmpty(id));
            help.SaveData("{\"MenuID\":\"" + menu + "\",\"Title\":\"First\",\"Sequence\":1}", token);
            Assert.True(help.SaveData("{\"HelpID\":\"" + id + "\",\"MenuID\":\"" + menu + "\",\"Content\":\"<p>new</p>\"}", token).success);

            // Topics come back by Sequence, so First (1) precedes Second (2) although it was saved
            // later.
            var topics = JArray.Parse((string)help.GetMenu(menu).data);
            Assert.Equal(new[] { "First", "Second" }, new[] { (string)topics[0]["Title"], (string)topics[1]["Title"] });
            Assert.Equal("<p>new</p>", (string)JObject.Parse((string)help.GetContent(id).data)["Content"]);

            // A bad token refuses the delete. After a delete with a real token the content lookup
            // fails.
            Assert.False(help.DeleteData(id, "no token").success);
            Assert.True(help.DeleteData(id, token).success);
            Assert.False(help.GetContent(id).success);
        }
    }
}

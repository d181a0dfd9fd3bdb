/*
 * Reads, saves and deletes online help topics. GetMenu and GetContent read PCMONLINEHELP directly,
 * while SaveData and DeleteData both go through Save, which hands one row to
 * InsertData.SaveTableData with a different ActionSave and turns the message it fills into the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.OnlineHelp
{
    /// <summary>
    /// Online help: the help topics of the menus (PCMONLINEHELP: HelpID, MenuID, Title, Content,
    /// Sequence). A new topic gets the next HelpID from PCMBSENTERPRISENUMBERDOC.
    /// </summary>
    public class OnlineHelp
    {
        private const string Table = "PCMONLINEHELP";

        private static readonly OnlineHelp instance = new OnlineHelp();

        public static OnlineHelp Instance { get { return instance; } }

        /// <summary>The topics of menu Id in their order, without their content.</summary>
        public SolreraResult GetMenu(string Id)
        {
            // A DBNull Sequence sorts as 0, so unnumbered topics come before those numbered 1 and
            // up. OrderBy is stable, so ties keep the database's order.
            var topics = DatabaseFactory.Create().GetData(Table, new List<string> { "HelpID", "MenuID", "Title", "Sequence" }, Where("MenuID", Id))
                .OrderBy(r => r["Sequence"] is DBNull ? 0 : Convert.ToInt32(r["Sequence"])).ToList();
            // A menu with no topics gives an empty JSON array and totalRecords 0, still with
            // success true.
            return new SolreraResult { success = true, data = JsonConvert.SerializeObject(topics), totalRecords = topics.Count };
        }

        /// <summary>Adds the topic (without HelpID) or changes it (with one).</summary>
        public SolreraResult SaveData(Dictionary<string, object> param, string Token)
        {
            return Save(param, ActionSave.Default, Token);
        }

        public SolreraResult DeleteData(string HelpID, string Token)
        {
            // The row carries only HelpID, so the key alone selects the row to delete.
            return Save(new Dictionary<string, object> { { "HelpID", HelpID } }, ActionSave.Delete, Token);
        }

        /// <summary>The topic with its content.</summary>
        public SolreraResult GetContent(string HelpID)
        {
            var result = new SolreraResult();
            var topic = DatabaseFactory.Create().GetData(Table, Where("HelpID", HelpID)).FirstOrDefault();
            // With no match, data becomes the JSON text "null" and success is false.
            result.success = topic != null;
            result.data = JsonConvert.SerializeObject(topic);
            if (topic == null) result.message = new SolreraMessage { type = MessageType.Error, text = "There is no help topic " + HelpID + "." };
            return result;
        }

        private static SolreraResult Save(Dictionary<string, object> row, ActionSave action, string token)
        {
            var result = new SolreraResult();
            var message = new SolreraMessage();
            // Only the first row SaveTableData returns is kept, since exactly one row is passed
            // in.
            var saved = InsertData.Instance.SaveTableData(Table, new[] { row }, action, token.Replace(" ", "+"), ref message).FirstOrDefault();
            // Success depends on the message text alone, not its type, so any text SaveTableData
            // leaves marks the save as failed.
            result.success = string.IsNullOrWhiteSpace(message.text);
            if (result.success) result.data = JsonConvert.SerializeObject(saved);
            else result.message = message;
            return result;
        }

        private static List<WhereClause> Where(string field, string value)
        {
            return new List<WhereClause> { new WhereClause { FieldName = field, Operator = WhereClauseOperator.Equal, TargetValue = value } };
        }
    }
}

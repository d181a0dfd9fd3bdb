/*
 * Runs training administration jobs, each of which finds the user by the token, builds its changes
 * as SolreraDataTable sets through Rows and hands them to Write. Write stamps the rows and saves
 * every table in one transaction. Event status changes are checked against the Steps table, and
 * post-event history is copied from the participants of a held event. Evaluations are removed from
 * tables named by the caller, and a course's header, details and materials are written together. A
 * refused step or any exception goes through Fail, and result.data carries the written rows or
 * counts as JSON, or the course ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.TRN
{
    /// <summary>
    /// Training administration: the status of training events (PHRTRNEVENT), the participation of
    /// their attendees after the event (PHRTRNPARTICIPANT into PHRTRNHISTORY), evaluations, and
    /// courses with their details and materials (PHRTRNCOURSE, PHRTRNCOURSEDTL, PHRTRNCOURSEMAT).
    /// Every job finds its user by the token; errors end in success false and the message.
    /// </summary>
    public class Training
    {
        /// <summary>
        /// Only an event in this status can have its participation recorded in the history.
        /// </summary>
        private const string Held = "3";

        /// <summary>
        /// Event statuses (1 planned, 2 booked, 3 held, 4 cancelled) and the statuses each may
        /// follow; "" is an event not planned yet.
        /// </summary>
        private static readonly Dictionary<string, string[]> Steps = new Dictionary<string, string[]>
        {
            { "1", new[] { "" } },
            { "2", new[] { "1" } },
            { Held, new[] { "2" } },
            { "4", new[] { "1", "2" } }
        };

        /// <summary>
        /// Gives event ObjectID/ObjectType of course Parent, from StartDate to EndDate, the status
        /// Status when that may follow its current one (planning creates the event).
        /// </summary>
        public void ActionTrainingEvent(string ObjectID, string Parent, string ObjectType, string StartDate, string EndDate, string Status, string Token, ref SolreraResult result)
        {
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                var db = (DatabaseBase)DatabaseFactory.Create();
                var evt = db.GetData("PHRTRNEVENT", Where("ObjectID", ObjectID, "ObjectType", ObjectType)).FirstOrDefault();
                string current = evt == null ? "" : evt["EventStatus"].ToString();
                string[] from;
                // Status is the target and current is the stored status, which is "" when no event
                // row exists. Example: with no row, Status 1 passes and inserts; from 2, Status 4
                // passes; from 3 or 4 every target fails, since no entry lists them; a null or
                // unknown Status also fails.
                if (!Steps.TryGetValue(Status ?? "", out from) || !from.Contains(current))
                {
                    Fail(ref result, GetMessage.GetMessageWithParam("TRN001", user.LangId, ObjectID + " (" + current + " -> " + Status + ")"));
                    return;
                }
                var row = new Dictionary<string, object>
                {
                    { "ObjectID", ObjectID }, { "ObjectType", ObjectType }, { "Parent", Parent },
                    { "StartDate", StartDate }, { "EndDate", EndDate }, { "EventStatus", Status }
                };
                var rows = new List<Dictionary<string, object>> { row };
                // The same row is inserted when no event existed and updated otherwise.
                Write(db, user, Rows(db, "PHRTRNEVENT", null, evt == null ? null : rows, evt == null ? rows : null));
                // The row is serialised after Write, so it includes the change stamps and, for a
                // new event, the creation stamps.
                result.data = JsonConvert.SerializeObject(row);
            }
            catch (Exception ex)
            {
                Fail(ref result, ex);
            }
        }

        /// <summary>
        /// Records the participation of every attendee of the held event ObjectID/ObjectType of
        /// course ParObjectID/ParObjectType, held from ParStartDate to ParEndDate, in the
        /// attendees' training history (again on a second call).
        /// </summary>
        public void SavePostTrainingEvent(string ObjectID, string ObjectType, string ParObjectID, string ParObjectType, string ParStartDate, string ParEndDate, string Token, ref SolreraResult result)
        {
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                var db = (DatabaseBase)DatabaseFactory.Create();
                var key = Where("ObjectID", ObjectID, "ObjectType", ObjectType);
                var evt = db.GetData("PHRTRNEVENT", key).FirstOrDefault();
                // A missing event and an event not yet held are both refused with TRN002.
                if (evt == null || evt["EventStatus"].ToString() != Held)
                {
                    Fail(ref result, GetMessage.GetMessageWithParam("TRN002", user.LangId, ObjectID));
                    return;
                }
                // Each participant of the event gets one history row, with the course and dates
                // taken from the parameters, not from the event row; an event without participants
                // writes nothing and returns an empty list.
                var history = db.GetData("PHRTRNPARTICIPANT", key).Select(p => new Dictionary<string, object>
                {
                    { "EmployeeID", p["EmployeeID"] }, { "ObjectID", ObjectID }, { "ObjectType", ObjectType },
                    { "Course", ParObjectID }, { "CourseType", ParObjectType }, { "StartDate", ParStartDate },
                    { "EndDate", ParEndDate }, { "Attendance", p["Attendance"] }
                }).ToList();
                // The same list is passed both as rows to delete and as new rows, and Write stamps
                // these dictionaries before either set is saved.
                Write(db, user, Rows(db, "PHRTRNHISTORY", history, null, history));
                result.data = JsonConvert.SerializeObject(history);
            }
            catch (Exception ex)
            {
                Fail(ref result, ex);
            }
        }

        /// <summary>
        /// Deletes the evaluation HeaderSequence of employee EmployeeID on event ObjectID/ObjectType:
        /// its rows in TableDetail and TableHeader. data tells how many rows went.
        /// </summary>
        public void DeleteTrainingEvaluation(string TableDetail, string TableHeader, string ObjectID, string ObjectType, string HeaderSequence, string EmployeeID, string Token, ref SolreraResult result)
        {
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                var db = (DatabaseBase)DatabaseFactory.Create();
                // One filter on all four keys serves both tables, whose names come from the
                // caller.
                var where = Where("ObjectID", ObjectID, "ObjectType", ObjectType, "HeaderSequence", HeaderSequence, "EmployeeID", EmployeeID);
                var detail = db.GetData(TableDetail, where).ToList();
                var header = db.GetData(TableHeader, where).ToList();
                // Detail rows are passed before header rows, and Write saves the tables in the
                // order given.
                Write(db, user, Rows(db, TableDetail, detail, null, null), Rows(db, TableHeader, header, null, null));
                // The counts are of the rows read before deleting, so both are 0 when nothing
                // matched.
                result.data = JsonConvert.SerializeObject(new { Header = header.Count, Detail = detail.Count });
            }
            catch (Exception ex)
            {
                Fail(ref result, ex);
            }
        }

        /// <summary>
        /// Action 1 creates course ObjectID with its header, detail and material rows, 2 changes
        /// the header and replaces the details and materials, 3 deletes the course with them.
        /// </summary>
        public void MaintainCourse(string ObjectID, List<Dictionary<string, object>> CourseHeader, List<Dictionary<string, object>> CourseDetail, List<Dictionary<string, object>> CourseMateri, string Action, string Token, ref SolreraResult result)
        {
            try
            {
                UserData user = UserData.GetByToken(Token.Replace(" ", "+"));
                // A blank Action becomes NoAction, which is refused below; text that is not a
                // number throws and ends in the catch.
                ActionSave action = string.IsNullOrWhiteSpace(Action) ? ActionSave.NoAction : (ActionSave)Convert.ToInt32(Action);
                if (action != ActionSave.Insert && action != ActionSave.Update && action != ActionSave.Delete)
                {
                    Fail(ref result, new SolreraMessage { type = MessageType.Error, text = "Action not assign" });
                    return;
                }
                var db = (DatabaseBase)DatabaseFactory.Create();
                // Every header, detail and material row is given this ObjectID before saving,
                // whatever it carried before.
                foreach (var row in CourseHeader.Concat(CourseDetail).Concat(CourseMateri)) row["ObjectID"] = ObjectID;
                var key = Where("ObjectID", ObjectID);
                // Create reads no old rows and deletes nothing; change and delete remove all
                // stored details and materials of the course, and change then inserts the given
                // ones in their place.
                var oldDetail = action == ActionSave.Insert ? null : db.GetData("PHRTRNCOURSEDTL", key).ToList();
                var oldMateri = action == ActionSave.Insert ? null : db.GetData("PHRTRNCOURSEMAT", key).ToList();
                bool keep = action != ActionSave.Delete;
                // The course header is deleted through a row holding only ObjectID, updated from
                // CourseHeader on change and inserted from it on create; it is saved after its
                // details and materials.
                Write(db, user,
                    Rows(db, "PHRTRNCOURSEDTL", oldDetail, null, keep ? CourseDetail : null),
                    Rows(db, "PHRTRNCOURSEMAT", oldMateri, null, keep ? CourseMateri : null),
                    Rows(db, "PHRTRNCOURSE", keep ? null : new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ObjectID", ObjectID } } },
                        action == ActionSave.Update ? CourseHeader : null, action == ActionSave.Insert ? CourseHeader : null));
                result.data = ObjectID;
            }
            catch (Exception ex)
            {
                Fail(ref result, ex);
            }
        }

        private static SolreraDataTable Rows(DatabaseBase db, string table, List<Dictionary<string, object>> delete, List<Dictionary<string, object>> update, List<Dictionary<string, object>> insert)
        {
            // Null lists become empty ones, so Write can loop over every set without checks.
            return new SolreraDataTable(db, table)
            {
                DeleteDataRows = delete ?? new List<Dictionary<string, object>>(),
                UpdateDataRows = update ?? new List<Dictionary<string, object>>(),
                NewDataRows = insert ?? new List<Dictionary<string, object>>()
            };
        }

        /// <summary>Writes the tables in one transaction, new and changed rows stamped with the user and now.</summary>
        private static void Write(DatabaseBase db, UserData user, params SolreraDataTable[] tables)
        {
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            foreach (var table in tables)
            {
                // Creation stamps are removed from changed rows, so only new rows carry CreateBy
                // and CreateDate; new and changed rows both get the change stamp.
                foreach (var row in table.UpdateDataRows) { row.Remove("CreateBy"); row.Remove("CreateDate"); }
                foreach (var row in table.NewDataRows) { row["CreateBy"] = user.UserName; row["CreateDate"] = now; }
                foreach (var row in table.NewDataRows.Concat(table.UpdateDataRows)) { row["ChangeBy"] = user.UserName; row["ChangeDate"] = now; }
            }
            // If saving any table throws, the commit is skipped and the exception goes on to the
            // caller's catch; CloseTransaction runs in both cases.
            db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // Tables are saved in the order passed, and none is committed on its own.
                foreach (var table in tables) table.SaveNonCommit(null);
                db.Database.CommitTransaction();
            }
            finally
            {
                db.Database.CloseTransaction();
            }
        }

        private static List<WhereClause> Where(params object[] pairs)
        {
            var where = new List<WhereClause>();
            // Arguments alternate a field name and a value, and each pair becomes an Equal clause;
            // an odd count throws, because the last name has no value.
            for (int i = 0; i < pairs.Length; i += 2)
                where.Add(new WhereClause { FieldName = (string)pairs[i], Operator = WhereClauseOperator.Equal, TargetValue = pairs[i + 1] });
            return where;
        }

        private static void Fail(ref SolreraResult result, Exception ex)
        {
            // The inner exception's message is used when there is one.
            Fail(ref result, new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message });
        }

        private static void Fail(ref SolreraResult result, SolreraMessage message)
        {
            // Only success and message are set; data keeps whatever it held.
            result.success = false;
            result.message = message;
        }
    }
}

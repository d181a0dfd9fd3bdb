using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// Form data and stored queries of the workflow, the e-learning of training events, PIC
    /// reassignment and sharing approvals.
    /// </summary>
    public partial class WorkFlow
    {
        private static readonly string[] Stamps = { "StartDate", "EndDate", "CreateBy", "CreateDate", "ChangeBy", "ChangeDate" };

        /// <summary>
        /// The process's form data for the user: his personal data and organisational assignment
        /// valid today (with the names of his organisation, position and job), then the first row
        /// of the process's stored query (BizDataParamId) run with @EmployeeID and @KeyDate.
        /// </summary>
        public SolreraResult GenerateBizData(string BizProcID, string Token)
        {
            return Run(() =>
            {
                UserData user = UserData.GetByToken(Token);
                var process = Process(BizProcID);
                string today = Today;
                var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "BizProcID", process["BizProcID"] }, { "BizProcName", process["BizProcName"] }, { "EmployeeID", user.EmployeeID }
                };
                foreach (string table in new[] { "PHRPA0001", "PHRPA0002" })
                    foreach (var item in db.GetData(table, Where("EmployeeID", user.EmployeeID).Concat(ValidOn(today, today))).FirstOrDefault()
                        ?? new Dictionary<string, object>())
                        if (!Stamps.Contains(item.Key, StringComparer.OrdinalIgnoreCase)) data[item.Key] = item.Value;
                foreach (var name in new[] { Tuple.Create("O", "Organization"), Tuple.Create("P", "Position"), Tuple.Create("J", "Job") })
                {
                    if (!data.ContainsKey(name.Item2)) continue;
                    var item = db.GetData("PHROM0001", Where("ObjectClass", name.Item1, "ObjectID", data[name.Item2]).Concat(ValidOn(today, today))).FirstOrDefault();
                    data[name.Item2 + "Name"] = item == null ? null : item["ObjectDescription"];
                }
                string paramId = process["BizDataParamId"].ToString();
                if (paramId != "")
                    foreach (var item in Query(paramId, new Dictionary<string, object> { { "EmployeeID", user.EmployeeID }, { "KeyDate", today } }).FirstOrDefault()
                        ?? new Dictionary<string, object>())
                        data[item.Key] = item.Value;
                return data;
            });
        }

        /// <summary>The rows of stored query ParamId run with Params (a JSON object of @name values).</summary>
        public SolreraResult LoadQueryParam(string ParamId, string Params, string Token)
        {
            return Run(() =>
            {
                UserData.GetByToken(Token);
                return Query(ParamId, Object(Params));
            });
        }

        /// <summary>The rows of the stored query requestParam["ParamId"] run with the other entries as @name values.</summary>
        public SolreraResult ExecuteDataQuery(Dictionary<string, object> requestParam, string Token)
        {
            return Run(() =>
            {
                UserData.GetByToken(Token);
                var values = new Dictionary<string, object>(requestParam, StringComparer.OrdinalIgnoreCase);
                object paramId;
                if (!values.TryGetValue("ParamId", out paramId)) throw new InvalidOperationException("No ParamId is given.");
                values.Remove("ParamId");
                return Query(paramId.ToString(), values);
            });
        }

        /// <summary>Runs the stored query with the values bound as parameters, never pasted into its text.</summary>
        private List<Dictionary<string, object>> Query(string paramId, IDictionary<string, object> values)
        {
            var query = db.GetData("PWFQUERYPARAM", Where("ParamId", paramId)).FirstOrDefault();
            if (query == null) throw new InvalidOperationException("Stored query " + paramId + " does not exist.");
            return ((DatabaseBase)db).Database.Query(query["QueryText"].ToString(), values.ToDictionary(v => "@" + v.Key, v => v.Value ?? DBNull.Value));
        }

        /// <summary>The courses of the training event, each with its number of exam questions.</summary>
        public SolreraResult GetELearningCourseHeader(string ObjectID, string TrainingEvent, string Token)
        {
            return Run(() =>
            {
                UserData.GetByToken(Token);
                var courses = db.GetData("PWFELCOURSE", Where("ObjectID", ObjectID, "TrainingEvent", TrainingEvent)).OrderBy(c => c["Course"].ToString()).ToList();
                foreach (var course in courses)
                    course["QuestionCount"] = db.GetData("PWFELQUESTION", new[] { "COUNT(*) AS N" }, Where("Course", course["Course"])).First()["N"];
                return courses;
            });
        }

        /// <summary>The materials of the course for the training type, in order.</summary>
        public SolreraResult GetELearningCourseDetail(string Course, string TrainingType, string Token)
        {
            return Run(() =>
            {
                UserData.GetByToken(Token);
                return db.GetData("PWFELMATERIAL", Where("Course", Course, "TrainingType", TrainingType)).OrderBy(m => Seq(m)).ToList();
            });
        }

        /// <summary>
        /// Question Number of the exam of the course (which must be one of the event's), with the
        /// number of questions and without its answer.
        /// </summary>
        public SolreraResult GetExamQuestion(int Number, string Course, string Event, string ObjectID, string Token)
        {
            return Run(() =>
            {
                UserData.GetByToken(Token);
                if (!db.GetData("PWFELCOURSE", Where("ObjectID", ObjectID, "TrainingEvent", Event, "Course", Course)).Any())
                    throw new InvalidOperationException("Course " + Course + " is not part of training event " + Event + ".");
                var question = db.GetData("PWFELQUESTION", Where("Course", Course, "Number", Number)).FirstOrDefault();
                if (question == null) throw new InvalidOperationException("The exam of course " + Course + " has no question " + Number + ".");
                question.Remove("Answer");
                question["TotalQuestion"] = db.GetData("PWFELQUESTION", new[] { "COUNT(*) AS N" }, Where("Course", Course)).First()["N"];
                return question;
            });
        }

        /// <summary>Hands request tasks (Data: JSON array of RegID, Seq, PIC) to other employees.</summary>
        public SolreraResult UpdatePIC(string Data, string Token)
        {
            return Reassign(Data, Token, "E");
        }

        /// <summary>Hands request tasks (Data: JSON array of RegID, Seq, PIC = GroupID) to groups.</summary>
        public SolreraResult UpdatePICGroup(string Data, string Token)
        {
            return Reassign(Data, Token, "G");
        }

        /// <summary>Sets the PIC of the tasks not yet done, all or none; returns the rows changed.</summary>
        private SolreraResult Reassign(string data, string token, string picType)
        {
            return Run(() =>
            {
                UserData user = UserData.GetByToken(token);
                var rows = Rows(data);
                var database = ((DatabaseBase)db).Database;
                database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var given in rows)
                    {
                        var row = new Dictionary<string, object>(given, StringComparer.OrdinalIgnoreCase);
                        var where = Where("RegID", row["RegID"], "Seq", row["Seq"]);
                        where.Add(Clause("Status", WhereClauseOperator.NotEqual, "D"));
                        if (db.UpdateData("PWFREQUESTTASK", Set("PICType", picType, "PIC", row["PIC"]), where) != 1)
                            throw new InvalidOperationException("Request " + row["RegID"] + " has no open task " + row["Seq"] + ".");
                    }
                    database.CommitTransaction();
                }
                finally
                {
                    database.CloseTransaction();
                }
                return rows;
            });
        }

        /// <summary>
        /// Whether the employee is the PIC of the flow's task TaskName at some time from StartDate
        /// to EndDate: named on it, or a member of its group then (of group Group, when given).
        /// </summary>
        public SolreraResult CheckPICEmployeeID(string StartDate, string EndDate, string EmployeeID, string BizFlowID, string TaskName, string Group, string Token)
        {
            return Run(() =>
            {
                UserData.GetByToken(Token);
                var tasks = db.GetData("PWFBIZFLOW", Where("BizFlowID", BizFlowID, "TaskName", TaskName).Concat(ValidOn(StartDate, EndDate)));
                bool isPic = tasks.Any(t => t["PICType"].ToString() == "E" ? t["PIC"].ToString() == EmployeeID
                    : t["PICType"].ToString() == "G" && (string.IsNullOrWhiteSpace(Group) || t["PIC"].ToString() == Group)
                        && InGroup(t["PIC"].ToString(), EmployeeID, StartDate, EndDate));
                return new Dictionary<string, object> { { "IsPIC", isPic } };
            });
        }

        /// <summary>
        /// Adds a sharing approval: the tasks of approver EmployeeID (the user when not given) of
        /// process BizProcID (all when blank) go to ShareTo too from StartDate to EndDate.
        /// </summary>
        public SolreraResult SaveSharingApproval(Dictionary<string, object> data, string Token)
        {
            return Sharing(data, Token, ActionSave.Insert);
        }

        /// <summary>Changes the sharing approval SharingID.</summary>
        public SolreraResult EditSharingApproval(Dictionary<string, object> data, string Token)
        {
            return Sharing(data, Token, ActionSave.Update);
        }

        /// <summary>Deletes the sharing approval SharingID.</summary>
        public SolreraResult DeleteSharingApproval(Dictionary<string, object> data, string Token)
        {
            return Sharing(data, Token, ActionSave.Delete);
        }

        private SolreraResult Sharing(Dictionary<string, object> data, string token, ActionSave action)
        {
            return Run(() =>
            {
                UserData user = UserData.GetByToken(token);
                var row = new Dictionary<string, object>(data, StringComparer.OrdinalIgnoreCase);
                var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (action == ActionSave.Insert)
                {
                    row.Remove("SharingID");
                    if (Text(row, "EmployeeID").Trim() == "") row["EmployeeID"] = user.EmployeeID;
                }
                else
                {
                    merged = db.GetData("PWFSHARING", Where("SharingID", Text(row, "SharingID"))).FirstOrDefault();
                    if (merged == null) throw new InvalidOperationException("Sharing approval " + Text(row, "SharingID") + " does not exist.");
                }
                foreach (var item in row) merged[item.Key] = item.Value;
                if (action != ActionSave.Delete)
                {
                    if (string.CompareOrdinal(Text(merged, "StartDate"), Text(merged, "EndDate")) > 0)
                        throw new InvalidOperationException("The sharing approval ends before it starts.");
                    if (Text(merged, "ShareTo") == Text(merged, "EmployeeID"))
                        throw new InvalidOperationException("An approver cannot share his tasks with himself.");
                }
                var message = new SolreraMessage();
                var saved = InsertData.Instance.SaveTableData("PWFSHARING", new[] { row }, action, token, ref message).ToList();
                if (!string.IsNullOrWhiteSpace(message.text)) throw new InvalidOperationException(message.text);
                return saved;
            });
        }

        private static string Text(Dictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }
    }
}

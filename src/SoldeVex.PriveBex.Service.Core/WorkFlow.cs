using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Service.Core
{
    /// <summary>
    /// The workflow engine. A business process (PWFBIZPROCESS) follows a flow (PWFBIZFLOW) of tasks,
    /// each with its PIC (person in charge: an employee, a group or the requester) and the actions
    /// allowed there (PWFACTION). A request (PWFREQUEST) gets a copy of the flow's tasks
    /// (PWFREQUESTTASK) and moves task by task; the task it waits at is its CurrentSeq. An approver
    /// may share his tasks with another employee for a period (PWFSHARING). Every job returns its
    /// data as a JSON string; a failure leaves success false with the reason in message.
    /// </summary>
    public partial class WorkFlow
    {
        private readonly IDatabase db = DatabaseFactory.Create();

        private static string Today { get { return DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now); } }

        /// <summary>
        /// Opens a new draft request of the process for the user: its number (RegID) and its
        /// first task, which waits for the user.
        /// </summary>
        public SolreraResult GenerateWFrequest(string BizProcID, string Token)
        {
            return Run(() =>
            {
                UserData user = UserData.GetByToken(Token);
                var request = NewRequest(BizProcID, user);
                var task = Tasks(request["RegID"].ToString()).First(t => Seq(t) == Seq(request, "CurrentSeq"));
                return new Dictionary<string, object>
                {
                    { "RegID", request["RegID"] }, { "BizProcID", request["BizProcID"] }, { "BizFlowID", request["BizFlowID"] },
                    { "RequestName", request["RequestName"] }, { "EmployeeID", request["EmployeeID"] }, { "RequestDate", request["RequestDate"] },
                    { "Status", request["Status"] }, { "Seq", task["Seq"] }, { "TaskID", task["TaskID"] }, { "TaskName", task["TaskName"] }
                };
            });
        }

        /// <summary>The actions allowed at the first task of the flow (as valid today).</summary>
        public SolreraResult GetActionSubmit(string BizFlowID)
        {
            return Run(() =>
            {
                var flow = db.GetData("PWFBIZFLOW", Where("BizFlowID", BizFlowID).Concat(ValidOn(Today, Today))).ToList();
                if (flow.Count == 0) throw new InvalidOperationException("Business flow " + BizFlowID + " has no task valid today.");
                return Actions(BizFlowID, flow.Min(t => Seq(t)));
            });
        }

        /// <summary>
        /// The actions allowed at task Seq of the request; none unless the request is waiting there.
        /// </summary>
        public SolreraResult GetActionRunTask(string RegID, string Seq)
        {
            return Run(() =>
            {
                var request = Request(RegID);
                int seq = int.Parse(Seq);
                var task = Tasks(RegID).FirstOrDefault(t => WorkFlow.Seq(t) == seq);
                if (task == null || WorkFlow.Seq(request, "CurrentSeq") != seq || task["Status"].ToString() != "W")
                    return new List<Dictionary<string, object>>();
                return Actions(request["BizFlowID"].ToString(), seq);
            });
        }

        /// <summary>
        /// The request with its Header, Data and Footer, its task Seq, and CanAct: whether the user
        /// may act on that task now (it is the waiting task and the user is its PIC or acts for it).
        /// </summary>
        public SolreraResult GetWFobject(string RegID, string Seq, string Token)
        {
            return Run(() =>
            {
                UserData user = UserData.GetByToken(Token);
                var request = Request(RegID);
                int seq = int.Parse(Seq);
                var task = Tasks(RegID).FirstOrDefault(t => WorkFlow.Seq(t) == seq);
                if (task == null) throw new InvalidOperationException("Request " + RegID + " has no task " + Seq + ".");
                var result = new Dictionary<string, object>(request, StringComparer.OrdinalIgnoreCase);
                foreach (string part in new[] { "Header", "Data", "Footer" })
                    result[part] = string.IsNullOrWhiteSpace(request[part].ToString()) ? null : JToken.Parse(request[part].ToString());
                result["Task"] = task;
                result["CanAct"] = WorkFlow.Seq(request, "CurrentSeq") == seq && task["Status"].ToString() == "W"
                    && IsPIC(user.EmployeeID, task, request["BizProcID"].ToString());
                return result;
            });
        }

        /// <summary>
        /// The requests waiting for the user: their current task's PIC is the user, a group the user
        /// belongs to, or an approver who shares his tasks with the user today (or the member of a
        /// group who does). IsDraft "1"/"true" lists the user's drafts instead of the other requests.
        /// The other arguments filter (RegID and RequestName by part, StartDate/EndDate the request
        /// date); start and limit page the list, newest first; totalRecords counts all.
        /// </summary>
        public SolreraResult LoadDataInbox(string RegID, string BizProc, string StartDate, string EndDate, string RequestName, string OnBehalf, string TaskID, string IsDraft, string start, string limit, string Token)
        {
            int total = 0;
            var result = Run(() =>
            {
                UserData user = UserData.GetByToken(Token);
                string today = Today;
                var sharings = db.GetData("PWFSHARING", Where("ShareTo", user.EmployeeID).Concat(ValidOn(today, today))).ToList();
                var actors = new[] { user.EmployeeID }.Concat(sharings.Select(s => s["EmployeeID"].ToString())).Distinct().ToList();
                var groups = new Dictionary<string, List<string>>();
                var tasks = new List<Dictionary<string, object>>();
                foreach (string actor in actors)
                {
                    tasks.AddRange(db.GetData("PWFREQUESTTASK", Where("PICType", "E", "PIC", actor, "Status", "W")));
                    foreach (var member in db.GetData("PWFGROUP", Where("EmployeeID", actor).Concat(ValidOn(today, today))))
                    {
                        string group = member["GroupID"].ToString();
                        if (!groups.ContainsKey(group))
                        {
                            groups[group] = new List<string>();
                            tasks.AddRange(db.GetData("PWFREQUESTTASK", Where("PICType", "G", "PIC", group, "Status", "W")));
                        }
                        groups[group].Add(actor);
                    }
                }

                var filter = new List<WhereClause>();
                if (!string.IsNullOrWhiteSpace(RegID)) filter.Add(Clause("RegID", WhereClauseOperator.Like, "%" + RegID + "%"));
                if (!string.IsNullOrWhiteSpace(BizProc)) filter.Add(Clause("BizProcID", WhereClauseOperator.Equal, BizProc));
                if (!string.IsNullOrWhiteSpace(StartDate)) filter.Add(Clause("RequestDate", WhereClauseOperator.MoreThanEqual, StartDate));
                if (!string.IsNullOrWhiteSpace(EndDate)) filter.Add(Clause("RequestDate", WhereClauseOperator.LessThanEqual, EndDate));
                if (!string.IsNullOrWhiteSpace(RequestName)) filter.Add(Clause("RequestName", WhereClauseOperator.Like, "%" + RequestName + "%"));
                if (!string.IsNullOrWhiteSpace(OnBehalf)) filter.Add(Clause("OnBehalf", WhereClauseOperator.Equal, OnBehalf));
                bool draft = IsDraft == "1" || string.Equals(IsDraft, "true", StringComparison.OrdinalIgnoreCase);
                filter.Add(Clause("Status", draft ? WhereClauseOperator.Equal : WhereClauseOperator.NotEqual, "D"));

                var rows = new List<Dictionary<string, object>>();
                foreach (var task in tasks.GroupBy(t => t["RegID"] + "/" + t["Seq"]).Select(g => g.First()))
                {
                    if (!string.IsNullOrWhiteSpace(TaskID) && task["TaskID"].ToString() != TaskID) continue;
                    var request = db.GetData("PWFREQUEST", Where("RegID", task["RegID"]).Concat(filter)).FirstOrDefault();
                    if (request == null) continue;
                    string process = request["BizProcID"].ToString();
                    var mine = actors.Where(a => a == user.EmployeeID || sharings.Any(s => s["EmployeeID"].ToString() == a
                        && (s["BizProcID"].ToString() == "" || s["BizProcID"].ToString() == process))).ToList();
                    string pic = task["PIC"].ToString();
                    if (task["PICType"].ToString() == "G" ? !groups[pic].Intersect(mine).Any() : !mine.Contains(pic)) continue;
                    foreach (string part in new[] { "Header", "Data", "Footer" }) request.Remove(part);
                    foreach (string field in new[] { "Seq", "TaskID", "TaskName", "PICType", "PIC" }) request[field] = task[field];
                    rows.Add(request);
                }
                total = rows.Count;
                int skip, take;
                int.TryParse(start, out skip);
                if (!int.TryParse(limit, out take) || take <= 0) take = int.MaxValue;
                return rows.OrderByDescending(r => r["RegID"].ToString()).Skip(skip).Take(take).ToList();
            });
            result.totalRecords = total;
            return result;
        }

        /// <summary>
        /// Saves the request (Header: RegID, RequestName, OnBehalf; Data: the form's row or rows;
        /// Footer: Notes; GuidFiles: the attached files) and applies Action at its current task,
        /// which the user must be PIC of. A new request (no RegID) is opened first. An action of
        /// direction 1 hands the request to the next task's PIC, or finishes it after the last task
        /// and saves its Data rows into the process's target table; -1 sends it back to the task
        /// before (to the requester: status R); 0 only saves. Returns the request's new state.
        /// </summary>
        public SolreraResult SaveWFRequestAsync(string BizProcID, string Header, string Data, string Footer, string Action, string GuidFiles, string Token)
        {
            return Run(() =>
            {
                UserData user = UserData.GetByToken(Token);
                var header = Object(Header);
                var footer = Object(Footer);
                if (!string.IsNullOrWhiteSpace(Data)) Rows(Data);
                string regId = header.ContainsKey("RegID") && header["RegID"] != null ? header["RegID"].ToString() : "";
                if (regId == "") regId = NewRequest(BizProcID, user)["RegID"].ToString();
                var request = Request(regId);
                if (request["BizProcID"].ToString() != BizProcID)
                    throw new InvalidOperationException("Request " + regId + " is not one of business process " + BizProcID + ".");
                int seq = Seq(request, "CurrentSeq");
                var tasks = Tasks(regId);
                var task = tasks.First(t => Seq(t) == seq);
                if (task["Status"].ToString() != "W") throw new InvalidOperationException("Request " + regId + " is finished.");
                if (!IsPIC(user.EmployeeID, task, BizProcID))
                    throw new InvalidOperationException("You are not the person in charge of task " + task["TaskName"] + " of request " + regId + ".");
                var action = db.GetData("PWFACTION", Where("BizFlowID", request["BizFlowID"], "Seq", seq, "ActionID", Action)).FirstOrDefault();
                if (action == null)
                    throw new InvalidOperationException("Action " + Action + " is not allowed at task " + task["TaskName"] + " of request " + regId + ".");
                int direction = Convert.ToInt32(action["Direction"]);
                string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                var changes = Set("ChangeBy", user.UserName, "ChangeDate", now);
                foreach (string field in new[] { "RequestName", "OnBehalf" })
                    if (header.ContainsKey(field)) changes.AddRange(Set(field, header[field]));
                foreach (var part in new[] { Tuple.Create("Header", Header), Tuple.Create("Data", Data), Tuple.Create("Footer", Footer), Tuple.Create("GuidFiles", GuidFiles) })
                    if (!string.IsNullOrWhiteSpace(part.Item2)) changes.AddRange(Set(part.Item1, part.Item2));
                string data = string.IsNullOrWhiteSpace(Data) ? request["Data"].ToString() : Data;

                Dictionary<string, object> next = null;
                string status = request["Status"].ToString();
                if (direction != 0)
                {
                    next = direction > 0
                        ? tasks.Where(t => Seq(t) > seq).OrderBy(t => Seq(t)).FirstOrDefault()
                        : tasks.Where(t => Seq(t) < seq).OrderByDescending(t => Seq(t)).FirstOrDefault();
                    if (next == null && direction < 0) throw new InvalidOperationException("Request " + regId + " has no task before " + task["TaskName"] + ".");
                    status = next == null ? "F" : Seq(next) == tasks.Min(t => Seq(t)) ? "R" : "P";
                    changes.AddRange(Set("Status", status));
                    if (next != null) changes.AddRange(Set("CurrentSeq", Seq(next)));
                }

                var database = ((DatabaseBase)db).Database;
                database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    if (direction != 0)
                    {
                        var done = Set("Status", direction > 0 ? "D" : "", "ActionID", Action, "ActionBy", user.EmployeeID, "ActionDate", now,
                            "Notes", footer.ContainsKey("Notes") ? footer["Notes"] : null);
                        if (db.UpdateData("PWFREQUESTTASK", done, Where("RegID", regId, "Seq", seq, "Status", "W")) != 1)
                            throw new InvalidOperationException("Task " + task["TaskName"] + " of request " + regId + " was handled meanwhile.");
                        if (next != null) db.UpdateData("PWFREQUESTTASK", Set("Status", "W"), Where("RegID", regId, "Seq", Seq(next)));
                    }
                    db.UpdateData("PWFREQUEST", changes, Where("RegID", regId));
                    if (status == "F") Finish(Process(BizProcID), data, Token);
                    database.CommitTransaction();
                }
                finally
                {
                    database.CloseTransaction();
                }
                var current = next ?? task;
                return new Dictionary<string, object>
                {
                    { "RegID", regId }, { "Status", status }, { "Seq", current["Seq"] }, { "TaskID", current["TaskID"] },
                    { "TaskName", current["TaskName"] }, { "PICType", current["PICType"] }, { "PIC", current["PIC"] }
                };
            });
        }

        /// <summary>Saves the Data rows of a finished request into the process's target table, if it has one.</summary>
        private static void Finish(Dictionary<string, object> process, string data, string token)
        {
            string target = process["TargetTable"].ToString();
            if (target == "" || string.IsNullOrWhiteSpace(data)) return;
            var message = new SolreraMessage();
            InsertData.Instance.SaveTableData(target, Rows(data), ActionSave.Default, token, ref message);
            if (!string.IsNullOrWhiteSpace(message.text)) throw new InvalidOperationException(message.text);
        }

        /// <summary>
        /// Numbers and writes a draft request of the process with the tasks of its flow valid today;
        /// the first task (the requester's) waits for the user.
        /// </summary>
        private Dictionary<string, object> NewRequest(string bizProcId, UserData user)
        {
            var process = Process(bizProcId);
            string today = Today;
            var flow = db.GetData("PWFBIZFLOW", Where("BizFlowID", process["BizFlowID"]).Concat(ValidOn(today, today))).OrderBy(t => Seq(t)).ToList();
            if (flow.Count == 0) throw new InvalidOperationException("Business flow " + process["BizFlowID"] + " has no task valid today.");
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            var database = ((DatabaseBase)db).Database;
            database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var numbering = db.GetData("PCMBSENTERPRISENUMBERDOC", Where("TableName", "PWFREQUEST")).First();
                string current = numbering["CurrentID"].ToString();
                string regId = (long.Parse(current) + 1).ToString().PadLeft(current.Length, '0');
                if (db.UpdateData("PCMBSENTERPRISENUMBERDOC", Set("CurrentID", regId, "ChangeBy", user.UserName, "ChangeDate", now),
                        Where("TableName", "PWFREQUEST", "FieldName", numbering["FieldName"], "CurrentID", current)) != 1)
                    throw new InvalidOperationException("The request number was taken meanwhile; please try again.");
                var request = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "RegID", regId }, { "BizProcID", bizProcId }, { "BizFlowID", process["BizFlowID"] }, { "RequestName", process["BizProcName"] },
                    { "EmployeeID", user.EmployeeID }, { "OnBehalf", user.EmployeeID }, { "RequestDate", today }, { "CurrentSeq", flow[0]["Seq"] },
                    { "Status", "D" }, { "CreateBy", user.UserName }, { "CreateDate", now }, { "ChangeBy", user.UserName }, { "ChangeDate", now }
                };
                var tasks = flow.Select((t, i) => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "RegID", regId }, { "Seq", t["Seq"] }, { "TaskID", t["TaskID"] }, { "TaskName", t["TaskName"] },
                    { "PICType", t["PICType"].ToString() == "R" ? "E" : t["PICType"] }, { "PIC", t["PICType"].ToString() == "R" ? user.EmployeeID : t["PIC"] },
                    { "Status", i == 0 ? "W" : "" }
                }).ToList();
                new SolreraDataTable(db, "PWFREQUEST") { NewDataRows = new List<Dictionary<string, object>> { request } }.SaveNonCommit(null);
                new SolreraDataTable(db, "PWFREQUESTTASK") { NewDataRows = tasks }.SaveNonCommit(null);
                database.CommitTransaction();
                return request;
            }
            finally
            {
                database.CloseTransaction();
            }
        }

        /// <summary>
        /// Whether the employee is the PIC of the task today, or acts for its PIC through a sharing
        /// approval valid today for the process.
        /// </summary>
        private bool IsPIC(string employeeId, Dictionary<string, object> task, string bizProcId)
        {
            string today = Today;
            var actors = new List<string> { employeeId };
            actors.AddRange(db.GetData("PWFSHARING", Where("ShareTo", employeeId).Concat(ValidOn(today, today)))
                .Where(s => s["BizProcID"].ToString() == "" || s["BizProcID"].ToString() == bizProcId).Select(s => s["EmployeeID"].ToString()));
            string pic = task["PIC"].ToString();
            if (task["PICType"].ToString() == "G") return actors.Any(a => InGroup(pic, a, today, today));
            return actors.Contains(pic);
        }

        /// <summary>Whether the employee is a member of the group at some time from start to end.</summary>
        private bool InGroup(string groupId, string employeeId, string start, string end)
        {
            return db.GetData("PWFGROUP", Where("GroupID", groupId, "EmployeeID", employeeId).Concat(ValidOn(start, end))).Any();
        }

        private List<Dictionary<string, object>> Actions(string bizFlowId, int seq)
        {
            return db.GetData("PWFACTION", Where("BizFlowID", bizFlowId, "Seq", seq))
                .OrderBy(a => Convert.ToInt32(a["SortNo"])).ThenBy(a => a["ActionID"].ToString()).ToList();
        }

        private Dictionary<string, object> Process(string bizProcId)
        {
            var process = db.GetData("PWFBIZPROCESS", Where("BizProcID", bizProcId)).FirstOrDefault();
            if (process == null) throw new InvalidOperationException("Business process " + bizProcId + " does not exist.");
            return process;
        }

        private Dictionary<string, object> Request(string regId)
        {
            var request = db.GetData("PWFREQUEST", Where("RegID", regId)).FirstOrDefault();
            if (request == null) throw new InvalidOperationException("Request " + regId + " does not exist.");
            return request;
        }

        private List<Dictionary<string, object>> Tasks(string regId)
        {
            return db.GetData("PWFREQUESTTASK", Where("RegID", regId)).OrderBy(t => Seq(t)).ToList();
        }

        private static int Seq(Dictionary<string, object> row, string field = "Seq")
        {
            return Convert.ToInt32(row[field]);
        }

        /// <summary>Runs a job: its value as JSON in data and success, or its error in message.</summary>
        private static SolreraResult Run(Func<object> job)
        {
            var result = new SolreraResult();
            try
            {
                result.data = JsonConvert.SerializeObject(job());
                result.success = true;
                result.message = new SolreraMessage { type = MessageType.Success, text = "" };
            }
            catch (Exception ex)
            {
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.InnerException == null ? ex.Message : ex.InnerException.Message };
            }
            return result;
        }

        /// <summary>A JSON object as a case-insensitive dictionary (empty for blank text).</summary>
        private static Dictionary<string, object> Object(string json)
        {
            var values = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return new Dictionary<string, object>(values ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A JSON object or array of objects as rows.</summary>
        private static List<Dictionary<string, object>> Rows(string json)
        {
            var token = JToken.Parse(json);
            return token is JArray ? token.ToObject<List<Dictionary<string, object>>>() : new List<Dictionary<string, object>> { token.ToObject<Dictionary<string, object>>() };
        }

        /// <summary>Equality clauses from field, value pairs.</summary>
        private static List<WhereClause> Where(params object[] pairs)
        {
            var where = new List<WhereClause>();
            for (int i = 0; i < pairs.Length; i += 2) where.Add(Clause(pairs[i].ToString(), WhereClauseOperator.Equal, pairs[i + 1]));
            return where;
        }

        /// <summary>Rows valid at some time from start to end (StartDate &lt;= end, EndDate &gt;= start).</summary>
        private static List<WhereClause> ValidOn(string start, string end)
        {
            return new List<WhereClause>
            {
                Clause("StartDate", WhereClauseOperator.Greater_Than_Or_Equal, end),
                Clause("EndDate", WhereClauseOperator.Less_Than_Or_Equal, start)
            };
        }

        private static WhereClause Clause(string field, WhereClauseOperator op, object value)
        {
            return new WhereClause { FieldName = field, Operator = op, TargetValue = value };
        }

        /// <summary>UpdateData fields from field, value pairs.</summary>
        private static List<SolreraDataField> Set(params object[] pairs)
        {
            var fields = new List<SolreraDataField>();
            for (int i = 0; i < pairs.Length; i += 2)
                fields.Add(new SolreraDataField { FieldName = pairs[i].ToString(), FieldDataType = DataType.String, DataValue = pairs[i + 1] ?? DBNull.Value });
            return fields;
        }
    }
}

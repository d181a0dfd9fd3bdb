/*
 * Exercises the workflow web API, and once WorkFlowService directly, against the shared test
 * database. Flow seeds a fresh three-task process under unique ids, and the tests log in the
 * requester, the task-2 employee and a member of the task-3 group through
 * AuthenticationTests.Login, then follow a request through saves and inbox queries. Whole, Save
 * and Inbox unwrap the double-encoded JSON the web methods return. Other tests cover sharing a
 * PIC's tasks with a delegate, reassigning the PIC, stored parameterised queries and e-learning
 * data.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class WorkFlowTests
    {
        /// <summary>
        /// Flow names TWFTARGET as the process's TargetTable, so the table must exist before any
        /// request finishes; IF NOT EXISTS lets this run again against a database that already has
        /// it.
        /// </summary>
        static WorkFlowTests()
        {
            TestDb.Sql("CREATE TABLE IF NOT EXISTS TWFTARGET (ID VARCHAR(20) NOT NULL PRIMARY KEY, Amount DECIMAL(18,2), CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14))");
        }

        /// <summary>
        /// A process whose flow has three tasks: the requester's (SUBMIT, DRAFT), employee A's and
        /// group G's (APPROVE, REJECT). Returns process, flow, A, group, member of G.
        /// </summary>
        private static string[] Flow()
        {
            string p = TestDb.Unique("P"), f = TestDb.Unique("F"), a = TestDb.Unique("A"), g = TestDb.Unique("G"), b = TestDb.Unique("B");
            TestDb.Sql("INSERT INTO PWFBIZPROCESS (BizProcID, BizProcName, BizFlowID, TargetTable) VALUES ('" + p + "', 'Leave', '" + f + "', 'TWFTARGET')");
            // Task 1 is of kind 'R' with no assignee, task 2 of kind 'E' assigned to employee a,
            // and task 3 of kind 'G' assigned to group g.
            TestDb.Sql("INSERT INTO PWFBIZFLOW VALUES ('" + f + "', 1, '20000101', '99991231', 'REQ', 'Request', 'R', NULL), ('" + f + "', 2, '20000101', '99991231', 'MGR', 'Manager', 'E', '" + a + "'), ('" + f + "', 3, '20000101', '99991231', 'HR', 'HR', 'G', '" + g + "')");
            // The fifth value is 1 for SUBMIT and APPROVE, 0 for DRAFT and -1 for REJECT; the
            // sixth orders each task's actions, which is why GetActionSubmit lists SUBMIT before
            // DRAFT.
            TestDb.Sql("INSERT INTO PWFACTION VALUES ('" + f + "', 1, 'SUBMIT', 'Submit', 1, 1), ('" + f + "', 1, 'DRAFT', 'Save', 0, 2), ('" + f + "', 2, 'APPROVE', 'Approve', 1, 1), ('" + f + "', 2, 'REJECT', 'Reject', -1, 2), ('" + f + "', 3, 'APPROVE', 'Approve', 1, 1), ('" + f + "', 3, 'REJECT', 'Reject', -1, 2)");
            // Member b belongs to group g for the whole period, so b sees and may act on task 3.
            TestDb.Sql("INSERT INTO PWFGROUP VALUES ('" + g + "', '" + b + "', '20000101', '99991231')");
            return new[] { p, f, a, g, b };
        }

        /// <summary>The data of a result whose whole self the web method serialised.</summary>
        private static JToken Whole(SolreraResult web)
        {
            // The web result's data is a string holding a serialised result object whose own
            // "data" is again a JSON string, hence the two parses; a null inner data gives null.
            var inner = JObject.Parse((string)web.data);
            return inner["data"].Type == JTokenType.Null ? null : JToken.Parse((string)inner["data"]);
        }

        private static JToken Save(string process, string regId, string data, string action, string token)
        {
            // An empty RegID starts a new request, and the Notes and the empty sixth argument are
            // fixed. The data is a JSON-encoded string that is decoded before parsing; it decodes
            // to null when the save is refused, which the tests use to detect a wrong actor or
            // action.
            var web = new WorkFlow().SaveWFRequestAsync(process, "{\"RegID\":\"" + regId + "\"}", data, "{\"Notes\":\"n\"}", action, "", token);
            string json = JsonConvert.DeserializeObject<string>((string)web.data);
            return json == null ? null : JToken.Parse(json);
        }

        private static JArray Inbox(string token, string isDraft = "0", string regId = "")
        {
            // Asks for the first page of up to 50 rows; isDraft "1" lists drafts instead of open
            // tasks, and regId narrows the list to one request.
            return (JArray)Whole(new WorkFlow().LoadDataInbox(regId, "", "", "", "", "", "", isDraft, "0", "50", token));
        }

        private static bool Has(JArray inbox, string reg)
        {
            return inbox.Any(r => (string)r["RegID"] == reg);
        }

        [Fact]
        public void Request_IsGenerated_WithItsFormDataAndSubmitActions()
        {
            var f = Flow();
            string employee = TestDb.Unique("E");
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('" + employee + "', '20000101', '99991231', 'Ann')");
            TestDb.Sql("INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, Organization) VALUES ('" + employee + "', '20000101', '99991231', '" + employee + "')");
            TestDb.Sql("INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, ObjectDescription) VALUES ('" + employee + "', 'O', '20000101', '99991231', 'Sales')");
            string token = AuthenticationTests.Login(employee);
            var web = new WorkFlow();
            Assert.Equal("Hello World", web.HelloWorld());

            // Replacing the plus signs with spaces still lets the token through. A generated
            // request starts as a draft at the requester's task and shows up once in the draft
            // inbox.
            var request = Whole(web.GenerateWFrequest(f[0], token.Replace("+", " ")));
            Assert.Equal("Request", (string)request["TaskName"]);
            Assert.Equal("D", (string)request["Status"]);
            Assert.True(new WorkFlowService().GenerateWFrequest(f[0], token).success);
            Assert.Single(Inbox(token, "1", (string)request["RegID"]));

            // Business data joins the employee's record in PHRPA0001 with the organisation from
            // PHRPA0002, whose description comes from the 'O' object in PHROM0001.
            var data = Whole(web.GenerateBizData(f[0], token));
            Assert.Equal("Ann", (string)data["FullName"]);
            Assert.Equal("Sales", (string)data["OrganizationName"]);

            // GetActionSubmit takes the flow id and returns task 1's actions in their configured
            // order.
            var actions = (JArray)Whole(web.GetActionSubmit(f[1]));
            Assert.Equal(new[] { "SUBMIT", "DRAFT" }, actions.Select(a => (string)a["ActionID"]));
        }

        [Fact]
        public void Request_RoutesThroughThreeTasks_BackOnReject_AndIsWrittenWhenFinished()
        {
            var f = Flow();
            string requester = TestDb.Unique("E"), id = TestDb.Unique("T");
            string mine = AuthenticationTests.Login(requester), a = AuthenticationTests.Login(f[2]), b = AuthenticationTests.Login(f[4]);
            string data = "[{\"ID\":\"" + id + "\",\"Amount\":12.5}]";
            var web = new WorkFlow();

            // SUBMIT on a new request moves it to task 2, pending with employee a as PIC.
            var state = Save(f[0], "", data, "SUBMIT", mine);
            string reg = (string)state["RegID"];
            Assert.Equal("P", (string)state["Status"]);
            Assert.Equal(f[2], (string)state["PIC"]);
            // Both saves are refused: b is not task 2's PIC, and SUBMIT is not one of task 2's
            // actions.
            Assert.Null(Save(f[0], reg, data, "APPROVE", b));
            Assert.Null(Save(f[0], reg, data, "SUBMIT", a));
            Assert.Equal(new[] { "APPROVE", "REJECT" }, ((JArray)Whole(web.GetActionRunTask(reg, "2"))).Select(x => (string)x["ActionID"]));
            // Only the task the request currently stands at yields actions, so task 1 gives none.
            Assert.Empty((JArray)Whole(web.GetActionRunTask(reg, "1")));
            Assert.True((bool)Whole(web.GetWFobject(reg, "2", a))["CanAct"]);
            Assert.False((bool)Whole(web.GetWFobject(reg, "2", b))["CanAct"]);

            // REJECT moves the request back to the requester with status R, and it reappears in
            // the requester's inbox.
            Assert.Equal("R", (string)Save(f[0], reg, "", "REJECT", a)["Status"]);
            Assert.True(Has(Inbox(mine), reg));
            Save(f[0], reg, "", "SUBMIT", mine);
            // After resubmission and a's approval the PIC becomes group g, and member b's inbox
            // shows the request at task HR.
            Assert.Equal(f[3], (string)Save(f[0], reg, "", "APPROVE", a)["PIC"]);
            Assert.Contains(Inbox(b), r => (string)r["RegID"] == reg && (string)r["TaskID"] == "HR");
            Assert.Equal("F", (string)Save(f[0], reg, "", "APPROVE", b)["Status"]);

            // Finishing writes the data from the first save into the target table; the later saves
            // with empty data left it intact. An approval after the request is finished is
            // refused.
            Assert.Equal(12.5m, (decimal)TestDb.Sql("SELECT Amount FROM TWFTARGET WHERE ID = '" + id + "'")[0]["Amount"]);
            Assert.Null(Save(f[0], reg, "", "APPROVE", b));
        }

        [Fact]
        public void SharingApproval_PutsTheApproversTasksInTheDelegatesInbox_ForItsPeriod()
        {
            var f = Flow();
            string delegate_ = TestDb.Unique("D");
            string mine = AuthenticationTests.Login(TestDb.Unique("E")), a = AuthenticationTests.Login(f[2]), d = AuthenticationTests.Login(delegate_);
            string reg = (string)Save(f[0], "", "", "SUBMIT", mine)["RegID"];
            Assert.False(Has(Inbox(d), reg));

            var web = new WorkFlow();
            // The token's owner, a, shares a's tasks with the delegate for the given period; the
            // result holds the new SharingID.
            var saved = web.SaveSharingApproval("{\"ShareTo\":\"" + delegate_ + "\",\"StartDate\":\"20000101\",\"EndDate\":\"99991231\"}", a);
            Assert.True(saved.success, saved.message.text);
            string sharing = (string)JArray.Parse((string)saved.data)[0]["SharingID"];
            Assert.True(Has(Inbox(d), reg));
            // An end date earlier than the start date is refused.
            Assert.False(web.EditSharingApproval("{\"SharingID\":\"" + sharing + "\",\"EndDate\":\"19991231\"}", a).success);

            // Once the period has passed, the request leaves the delegate's inbox; restoring the
            // end date brings it back, and the delegate's approval moves it on to task 3, still
            // pending.
            Assert.True(web.EditSharingApproval("{\"SharingID\":\"" + sharing + "\",\"StartDate\":\"20000101\",\"EndDate\":\"20000102\"}", a).success);
            Assert.False(Has(Inbox(d), reg));
            Assert.True(web.EditSharingApproval("{\"SharingID\":\"" + sharing + "\",\"EndDate\":\"99991231\"}", a).success);
            Assert.Equal("P", (string)Save(f[0], reg, "", "APPROVE", d)["Status"]);

            Assert.True(web.DeleteSharingApproval("{\"SharingID\":\"" + sharing + "\"}", a).success);
            Assert.Empty(TestDb.Sql("SELECT * FROM PWFSHARING WHERE SharingID = '" + sharing + "'"));
        }

        [Fact]
        public void UpdatePIC_ReassignsOpenTasks_AndCheckPICEmployeeID_AnswersForThePeriod()
        {
            var f = Flow();
            string other = TestDb.Unique("O"), mine = AuthenticationTests.Login(TestDb.Unique("E"));
            string reg = (string)Save(f[0], "", "", "SUBMIT", mine)["RegID"];
            var web = new WorkFlow();

            // Task 2 can be reassigned to another employee or to a group, and the new PIC or a
            // group member then sees the request.
            Assert.True(web.UpdatePIC("[{\"RegID\":\"" + reg + "\",\"Seq\":2,\"PIC\":\"" + other + "\"}]", mine).success);
            Assert.True(Has(Inbox(AuthenticationTests.Login(other)), reg));
            Assert.True(web.UpdatePICGroup("[{\"RegID\":\"" + reg + "\",\"Seq\":2,\"PIC\":\"" + f[3] + "\"}]", mine).success);
            Assert.True(Has(Inbox(AuthenticationTests.Login(f[4])), reg));
            // Task 1 is already done, so reassigning it is refused.
            Assert.False(web.UpdatePIC("[{\"RegID\":\"" + reg + "\",\"Seq\":1,\"PIC\":\"" + other + "\"}]", mine).success);

            // Ending the group membership makes the period checks below differ before and after
            // that end.
            TestDb.Sql("UPDATE PWFGROUP SET EndDate = '20101231' WHERE GroupID = '" + f[3] + "'");
            bool IsPIC(string start, string end, string employee, string task, string group) =>
                (bool)JObject.Parse((string)web.CheckPICEmployeeID(start, end, employee, f[1], task, group, mine).data)["IsPIC"];
            // Employee a is the Manager task's PIC for any period; b is not.
            Assert.True(IsPIC("20240101", "20241231", f[2], "Manager", ""));
            Assert.False(IsPIC("20240101", "20241231", f[4], "Manager", ""));
            // b counts as the HR PIC only for a period within the membership and only when the
            // group argument matches the task's group.
            Assert.True(IsPIC("20100101", "20110101", f[4], "HR", f[3]));
            Assert.False(IsPIC("20110101", "20111231", f[4], "HR", ""));
            Assert.False(IsPIC("20100101", "20110101", f[4], "HR", "OTHER"));
        }

        [Fact]
        public void StoredQuery_RunsWithItsValuesAsParameters()
        {
            string id = TestDb.Unique("Q"), employee = TestDb.Unique("E");
            TestDb.Sql("INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('" + employee + "', '20000101', '99991231', 'Bo')");
            TestDb.Sql("INSERT INTO PWFQUERYPARAM VALUES ('" + id + "', 'name', 'SELECT FullName FROM PHRPA0001 WHERE EmployeeID = @EmployeeID')");
            // The session's token is rewritten to begin with a plus sign, so the calls below check
            // that both the raw token and the form with the plus replaced by a space are accepted.
            string token = AuthenticationTests.Login(), plus = "+" + token.Substring(1);
            TestDb.Sql("UPDATE SSESSION SET Token = '" + plus + "' WHERE Token = '" + token + "'");
            token = plus;
            var web = new WorkFlow();

            // The values object fills @EmployeeID in the stored statement; ExecuteDataQuery takes
            // the same values as "ParamId:id;Name:value" pairs.
            var rows = JArray.Parse(JsonConvert.DeserializeObject<string>((string)web.LoadQueryParam(id, "{\"EmployeeID\":\"" + employee + "\"}", token.Replace("+", " ")).data));
            Assert.Equal("Bo", (string)rows.Single()["FullName"]);
            Assert.Contains("Bo", (string)web.ExecuteDataQuery("ParamId:" + id + ";EmployeeID:" + employee, token.Replace("+", " ")).data);
            // The quoted text is bound as a parameter value, so it matches no employee and no rows
            // come back.
            rows = JArray.Parse(JsonConvert.DeserializeObject<string>((string)web.LoadQueryParam(id, "{\"EmployeeID\":\"x' OR '1'='1\"}", token).data));
            Assert.Empty(rows);
        }

        [Fact]
        public void ELearning_GivesCoursesMaterialsAndExamQuestionsWithoutAnswers()
        {
            string course = TestDb.Unique("C"), ev = TestDb.Unique("V");
            TestDb.Sql("INSERT INTO PWFELCOURSE VALUES ('OBJ', '" + ev + "', '" + course + "', 'Safety', 'EL', 60, 70)");
            // Materials are inserted out of sequence, and the detail is expected back ordered by
            // their sequence numbers.
            TestDb.Sql("INSERT INTO PWFELMATERIAL VALUES ('" + course + "', 'EL', 2, 'Two', 'PDF', 'b'), ('" + course + "', 'EL', 1, 'One', 'VIDEO', 'a')");
            TestDb.Sql("INSERT INTO PWFELQUESTION VALUES ('" + course + "', 1, 'Q1', 'x', 'y', NULL, NULL, 'A'), ('" + course + "', 2, 'Q2', 'x', 'y', NULL, NULL, 'B')");
            string token = AuthenticationTests.Login();
            var web = new WorkFlow();

            var header = JArray.Parse((string)web.GetELearningCourseHeader("OBJ", ev, token).data);
            Assert.Equal(2, (int)header.Single()["QuestionCount"]);
            var detail = JArray.Parse((string)web.GetELearningCourseDetail(course, "EL", token).data);
            Assert.Equal(new[] { "One", "Two" }, detail.Select(m => (string)m["Title"]));
            // A question is fetched by its number and returned without its Answer; a missing
            // number or a different event gives a failed result.
            var question = JObject.Parse((string)web.GetExamQuestion(2, course, ev, "OBJ", token).data);
            Assert.Equal("Q2", (string)question["Question"]);
            Assert.Null(question["Answer"]);
            Assert.False(web.GetExamQuestion(3, course, ev, "OBJ", token).success);
            Assert.False(web.GetExamQuestion(1, course, "OTHER", "OBJ", token).success);
        }
    }
}

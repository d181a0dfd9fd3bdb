/*
 * Exercises the training services: the status steps of an event, recording attendance after an
 * event, deleting one evaluation, and maintaining a course. Each test uses a unique event or
 * course ID and checks the tables directly through TestDb.
 */
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class TrainingTests
    {
        [Fact]
        public void HelloWorld_OfEachService()
        {
            // Each service answers Hello World.
            foreach (var hello in new System.Func<string>[] { new Training().HelloWorld, new TRN().HelloWorld, new Medical().HelloWorld, new HRLoan().HelloWorld, new OnlineHelp().HelloWorld })
                Assert.Equal("Hello World", hello());
        }

        [Fact]
        public void ActionTrainingEvent_FollowsOnlyAllowedSteps_AlsoThroughTRN()
        {
            string token = AuthenticationTests.Login(), evt = TestDb.Unique("EV");
            var web = new Training();
            // Step keeps every argument fixed except the status.
            bool Step(string status) => web.ActionTrainingEvent(evt, "C1", "E", "20240101", "20240102", status, token).success;
            // Status 2 cannot come first; 1 can.
            Assert.False(Step("2"));
            Assert.True(Step("1"));
            // From status 1 the event cannot jump to 3.
            Assert.Contains("cannot take this status", web.ActionTrainingEvent(evt, "C1", "E", "20240101", "20240102", "3", token).message.text);
            // TRN moves the same event to 2, and Training's next step to 3 then succeeds, so both
            // services act on the one stored status.
            Assert.True(new TRN().ActionTrainingEvent(evt, "C1", "E", "20240101", "20240102", "2", token).success);
            Assert.True(Step("3"));
            // No step beyond 3 is accepted.
            Assert.False(Step("4"));
            var row = TestDb.Sql("SELECT * FROM PHRTRNEVENT WHERE ObjectID = '" + evt + "'")[0];
            // The stored event keeps status 3 and has course C1 as Parent.
            Assert.Equal("3C1", row["EventStatus"] + "" + row["Parent"]);
            // An invalid token fails.
            Assert.False(web.ActionTrainingEvent(evt, "C1", "E", "", "", "1", "no token").success);
        }

        [Fact]
        public void SavePostTrainingEvent_RecordsTheAttendeesOfAHeldEvent()
        {
            string token = AuthenticationTests.Login(), evt = TestDb.Unique("EV");
            TestDb.Sql("INSERT INTO PHRTRNPARTICIPANT (ObjectID, ObjectType, EmployeeID, Attendance) VALUES ('" + evt + "', 'E', 'A1', '1'), ('" + evt + "', 'E', 'A2', '0')");
            TestDb.Sql("INSERT INTO PHRTRNEVENT (ObjectID, ObjectType, EventStatus) VALUES ('" + evt + "', 'E', '2')");
            var web = new Training();
            // While the event has status 2 the save fails; at status 3 it succeeds.
            Assert.False(web.SavePostTrainingEvent(evt, "E", "C1", "D", "20240101", "20240102", token).success);
            TestDb.Sql("UPDATE PHRTRNEVENT SET EventStatus = '3' WHERE ObjectID = '" + evt + "'");
            Assert.True(web.SavePostTrainingEvent(evt, "E", "C1", "D", "20240101", "20240102", token).success);
            // The repeat save also succeeds. With rows ordered by employee, A2 must come second
            // with attendance 0, which holds only if A1 is not stored twice.
            Assert.True(web.SavePostTrainingEvent(evt, "E", "C1", "D", "20240101", "20240102", token).success);
            var rows = TestDb.Sql("SELECT * FROM PHRTRNHISTORY WHERE ObjectID = '" + evt + "' ORDER BY EmployeeID");
            Assert.Equal("C1 0", rows[0]["Course"] + " " + rows[1]["Attendance"]);
        }

        [Fact]
        public void DeleteTrainingEvaluation_DeletesHeaderAndDetailOfThatEvaluation()
        {
            string token = AuthenticationTests.Login(), evt = TestDb.Unique("EV");
            TestDb.Sql("INSERT INTO PHRTRNEVALH (ObjectID, ObjectType, HeaderSequence, EmployeeID) VALUES ('" + evt + "', 'E', 1, 'A1'), ('" + evt + "', 'E', 1, 'A2')");
            TestDb.Sql("INSERT INTO PHRTRNEVALD (ObjectID, ObjectType, HeaderSequence, EmployeeID, Sequence) VALUES ('" + evt + "', 'E', 1, 'A1', 1), ('" + evt + "', 'E', 1, 'A1', 2), ('" + evt + "', 'E', 1, 'A2', 1)");
            // Deletes header sequence 1 for A1.
            Assert.True(new Training().DeleteTrainingEvaluation("PHRTRNEVALD", "PHRTRNEVALH", evt, "E", "1", "A1", token).success);
            // The count of 2 is A2's header plus A2's detail row, so A1's header is gone and A2's
            // rows remain.
            Assert.Equal(2, TestDb.Sql("SELECT EmployeeID FROM PHRTRNEVALH WHERE ObjectID = '" + evt + "' UNION ALL SELECT EmployeeID FROM PHRTRNEVALD WHERE ObjectID = '" + evt + "' AND EmployeeID = 'A2'").Count);
        }

        [Fact]
        public void MaintainCourse_CreatesChangesAndDeletesACourse()
        {
            string token = AuthenticationTests.Login(), course = TestDb.Unique("C");
            string rows = "SELECT CourseName AS x FROM PHRTRNCOURSE WHERE ObjectID = '" + course + "' UNION ALL SELECT Topic FROM PHRTRNCOURSEDTL WHERE ObjectID = '" + course + "' UNION ALL SELECT MaterialName FROM PHRTRNCOURSEMAT WHERE ObjectID = '" + course + "'";
            var web = new Training();
            // Action 1 creates the course with two topics and one material, which makes four rows.
            Assert.True(web.MaintainCourse(course, "{'CourseName':'Safety'}", "[{'Sequence':1,'Topic':'A'},{'Sequence':2,'Topic':'B'}]", "[{'Sequence':1,'MaterialName':'M'}]", "1", token).success);
            Assert.Equal(4, TestDb.Sql(rows).Count);
            // Creating the course again fails.
            Assert.False(web.MaintainCourse(course, "{}", "", "", "1", token).success);
            // Action 2 replaces the name and topics, and with an empty material list the material
            // row is gone too.
            Assert.True(web.MaintainCourse(course, "{'CourseName':'Safety 2'}", "[{'Sequence':3,'Topic':'C'}]", "", "2", token).success);
            Assert.Equal("Safety 2,C", string.Join(",", TestDb.Sql(rows).ConvertAll(r => r["x"])));
            // Action 3 deletes the course together with all its rows.
            Assert.True(web.MaintainCourse(course, "", "", "", "3", token).success);
            Assert.Empty(TestDb.Sql(rows));
        }
    }
}

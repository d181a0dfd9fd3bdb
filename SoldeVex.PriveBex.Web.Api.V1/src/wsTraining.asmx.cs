/*
 * Exposes SOAP web methods for training events, post-training records, evaluation deletion and
 * course maintenance, each delegating to a new Business.TRN.Training object. Every method presets
 * mr.success to true and hands mr to the business call by ref. The final flag, message and data
 * are whatever that call leaves, and the wrapper does not inspect them afterwards. MaintainCourse
 * first turns its JSON string arguments into lists of dictionaries.
 */
using SoldeVex.PriveBex.Business.TRN;
using SoldeVex.PriveBex.Core.Application.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for wsTraining
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Training : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult ActionTrainingEvent(string ObjectID, string Parent, string ObjectType, string StartDate, string EndDate, string Status, string Token)
        {
            // The type is fully qualified because this service class is also named Training and
            // would otherwise be picked.
            var TrainingEvent = new SoldeVex.PriveBex.Business.TRN.Training();
            var mr = new SolreraResult();

            mr.success = true;

            TrainingEvent.ActionTrainingEvent(ObjectID, Parent, ObjectType, StartDate, EndDate, Status, Token, ref mr);

            return mr;
        }

        [WebMethod]
        public SolreraResult SavePostTrainingEvent(string ObjectID, string ObjectType, string ParObjectID, string ParObjectType, string ParStartDate, string ParEndDate, string Token)
        {
            var TrainingEvent = new SoldeVex.PriveBex.Business.TRN.Training();
            var mr = new SolreraResult();

            mr.success = true;

            TrainingEvent.SavePostTrainingEvent(ObjectID, ObjectType, ParObjectID, ParObjectType, ParStartDate, ParEndDate, Token, ref mr);

            return mr;
        }

        [WebMethod]
        public SolreraResult DeleteTrainingEvaluation(string TableDetail, string TableHeader, string ObjectID, string ObjectType, string HeaderSequence, string EmployeeID, string Token)
        {
            var TrainingEvent = new SoldeVex.PriveBex.Business.TRN.Training();
            var mr = new SolreraResult();

            mr.success = true;

            TrainingEvent.DeleteTrainingEvaluation(TableDetail, TableHeader, ObjectID, ObjectType, HeaderSequence, EmployeeID, Token, ref mr);

            return mr;
        }
        [WebMethod]
        public SolreraResult MaintainCourse(string ObjectID, string CourseHeader, string CourseDetail, string CourseMateri, string Action, string Token)
        {
            var TrainingEvent = new SoldeVex.PriveBex.Business.TRN.Training();
            var mr = new SolreraResult();
            // Each list starts empty, so a null or empty argument reaches the business call as an
            // empty list rather than null.
            var CourseH = new List<Dictionary<string, object>>();
            var CourseD = new List<Dictionary<string, object>>();
            var CourseM = new List<Dictionary<string, object>>();

            mr.success = true;

            if (!string.IsNullOrEmpty(CourseHeader))
            {
                // The header arrives as a single JSON object and is wrapped in brackets so it
                // reads as a one-element list. For example, {"a":1} becomes [{"a":1}] and yields
                // one dictionary.
                CourseH = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>("[" + CourseHeader + "]");
            }
            if (!string.IsNullOrEmpty(CourseDetail))
            {
                // Detail and material strings are not wrapped, so they must already be JSON arrays
                // of objects.
                CourseD = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(CourseDetail);
            }
            if (!string.IsNullOrEmpty(CourseMateri))
            {
                CourseM = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(CourseMateri);
            }
            TrainingEvent.MaintainCourse(ObjectID, CourseH, CourseD, CourseM, Action, Token, ref mr);

            return mr;
        }
    }
}

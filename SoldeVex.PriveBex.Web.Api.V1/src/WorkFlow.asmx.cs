/*
 * ASMX endpoint exposing workflow, query, e-learning, PIC and approval-sharing operations. Each
 * method creates a new Service.Core.WorkFlow and forwards its arguments, and the class holds no
 * fields. Results come back in one of two shapes: the earlier methods JSON-serialize the service
 * result, or only its data member, into the data field of a fresh SolreraResult, and the later
 * ones return the service's SolreraResult unchanged. Many methods first turn spaces in Token back
 * into plus signs, and others pass it as received.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for WorkFlow
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class WorkFlow : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult GenerateWFrequest(string BizProcID, string Token)
        {
            var solreraResult = new SolreraResult();
            // Turns each space in Token back into a plus sign, undoing form decoding of '+'; for
            // example, "ab cd" becomes "ab+cd". A null Token throws before any workflow call.
            var realToken = Token.Replace(" ", "+");
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.GenerateWFrequest(BizProcID, realToken);
            // The whole service result is serialized, so data holds its full JSON and not just its
            // data member.
            solreraResult.data = JsonConvert.SerializeObject(result);
            return solreraResult;
        }

        /// <summary>
        /// Same token handling and whole-result serialization as GenerateWFrequest, calling
        /// GenerateBizData.
        /// </summary>
        [WebMethod]
        public SolreraResult GenerateBizData(string BizProcID, string Token)
        {
            var solreraResult = new SolreraResult();
            var realToken = Token.Replace(" ", "+");
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.GenerateBizData(BizProcID, realToken);
            solreraResult.data = JsonConvert.SerializeObject(result);
            return solreraResult;
        }

        /// <summary>
        /// Takes no token; the flow ID goes to the service as is, and the whole result is
        /// serialized into data.
        /// </summary>
        [WebMethod]
        public SolreraResult GetActionSubmit(string BizFlowID)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.GetActionSubmit(BizFlowID);
            solreraResult.data = JsonConvert.SerializeObject(result);
            return solreraResult;
        }

        /// <summary>
        /// Also takes no token; RegID and Seq are passed as strings unchanged, and the whole result
        /// is serialized into data.
        /// </summary>
        [WebMethod]
        public SolreraResult GetActionRunTask(string RegID, string Seq)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.GetActionRunTask(RegID, Seq);
            solreraResult.data = JsonConvert.SerializeObject(result);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult GetWFobject(string RegID, string Seq, string Token)
        {
            var solreraResult = new SolreraResult();
            var realToken = Token.Replace(" ", "+");
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.GetWFobject(RegID, Seq, realToken);
            solreraResult.data = JsonConvert.SerializeObject(result);
            return solreraResult;
        }

        /// <summary>
        /// Token is passed as received, without the space-to-plus replacement, and start and limit
        /// are passed as strings unchanged.
        /// </summary>
        [WebMethod]
        public SolreraResult LoadDataInbox(string RegID, string BizProc, string StartDate, string EndDate, string RequestName, string OnBehalf, string TaskID, string IsDraft, string start, string limit, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.LoadDataInbox(RegID, BizProc,StartDate, EndDate, RequestName, OnBehalf, TaskID, IsDraft, start, limit, Token);
            solreraResult.data = JsonConvert.SerializeObject(result);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult SaveWFRequestAsync(string BizProcID, string Header, string Data, string Footer, string Action, string GuidFiles, string Token)
        {
            var solreraResult = new SolreraResult();
            var realToken = Token.Replace(" ", "+");
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.SaveWFRequestAsync(BizProcID, Header, Data, Footer, Action, GuidFiles, realToken);
            // Only result.data is serialized here, unlike the methods above that serialize the
            // whole result, so the service's success and message are not passed on.
            solreraResult.data = JsonConvert.SerializeObject(result.data);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult LoadQueryParam(string ParamId, string Params, string Token)
        {
            var solreraResult = new SolreraResult();
            var realToken = Token.Replace(" ", "+");
            var workFlow = new Service.Core.WorkFlow();
            var result = workFlow.LoadQueryParam(ParamId, Params, realToken);
            // Likewise, only result.data is serialized.
            solreraResult.data = JsonConvert.SerializeObject(result.data);
            return solreraResult;
        }


        [WebMethod]
        public SolreraResult ExecuteDataQuery(string paramKey, string Token)
        {
            var solreraResult = new SolreraResult();
            var realToken = Token.Replace(" ", "+");
            var workFlow = new Service.Core.WorkFlow();
            Dictionary<string, object> requestParam = new Dictionary<string, object>();
            // Example trace: "a:1;b:x:y;c;;a:2" splits on ';' into four pairs, skipping the empty
            // one. Splitting each pair at its first ':' gives a="1", b="x:y" and c="", and then
            // a:2 overwrites a with "2".
            string[] paramPairs = paramKey.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            // An empty paramKey yields no pairs, so an empty dictionary is passed to the service.
            if (paramPairs.Count() > 0)
            {
                foreach (string paramPair in paramPairs)
                {
                    string[] keyValue = paramPair.Split(new[] { ':' }, 2);
                    // A pair without ':' gets an empty-string value, and the indexer lets a
                    // repeated key replace the earlier value instead of throwing as Add would.
                    requestParam[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : "";
                }
            }
            var result = workFlow.ExecuteDataQuery(requestParam, realToken);
            solreraResult.data = JsonConvert.SerializeObject(result.data);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult GetELearningCourseHeader(string ObjectID, string TrainingEvent, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();

            // Returns the service's SolreraResult as is, with no JSON wrapping, and passes Token
            // without replacing spaces.
            solreraResult = workFlow.GetELearningCourseHeader(ObjectID, TrainingEvent, Token);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult GetELearningCourseDetail(string Course, string TrainingType, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();

            solreraResult = workFlow.GetELearningCourseDetail(Course, TrainingType, Token);
            return solreraResult;
        }

        /// <summary>
        /// Number is the only integer parameter here; it and the other values go straight to the
        /// service, whose result is returned unchanged.
        /// </summary>
        [WebMethod]
        public SolreraResult GetExamQuestion(int Number, string Course, string Event, string ObjectID, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();

            solreraResult = workFlow.GetExamQuestion(Number, Course, Event, ObjectID, Token);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult UpdatePIC(string Data, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();
            var realToken = Token.Replace(" ", "+");
            // The service result replaces the local one, so the caller gets the service's
            // SolreraResult in full; only the token is adjusted first.
            solreraResult = workFlow.UpdatePIC(Data, realToken);
      
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult UpdatePICGroup(string Data, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();
            var realToken = Token.Replace(" ", "+");
            solreraResult = workFlow.UpdatePICGroup(Data, realToken);

            return solreraResult;
        }

        [WebMethod]
        public SolreraResult SaveSharingApproval(string Data, string Token)
        {
            var solreraResult = new SolreraResult();
            // Data must be a single JSON object, and its top-level members become dictionary
            // entries, with nested objects or arrays left as Json.NET token objects. Token is
            // passed unchanged.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(Data);
            var workFlow = new Service.Core.WorkFlow();
            solreraResult = workFlow.SaveSharingApproval(data, Token);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult EditSharingApproval(string Data, string Token)
        {
            var solreraResult = new SolreraResult();
            // Parses Data the same way as SaveSharingApproval.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(Data);
            var workFlow = new Service.Core.WorkFlow();
            solreraResult = workFlow.EditSharingApproval(data, Token);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult DeleteSharingApproval(string Data, string Token)
        {
            var solreraResult = new SolreraResult();
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(Data);
            var workFlow = new Service.Core.WorkFlow();
            solreraResult = workFlow.DeleteSharingApproval(data, Token);
            return solreraResult;
        }

        [WebMethod]
        public SolreraResult CheckPICEmployeeID(string StartDate, string EndDate, string EmployeeID,string BizFlowID,string TaskName,  string Group, string Token)
        {
            var solreraResult = new SolreraResult();
            var workFlow = new Service.Core.WorkFlow();
            // All seven arguments go to the service as strings, Token included without space
            // replacement, and the service's result is returned directly.
            solreraResult = workFlow.CheckPICEmployeeID(StartDate, EndDate, EmployeeID, BizFlowID, TaskName, Group, Token);
            return solreraResult;
        }

    }
}

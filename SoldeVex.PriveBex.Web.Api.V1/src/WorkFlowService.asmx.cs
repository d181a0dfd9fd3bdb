/*
 * WCF implementation of IWorkFlowService: GenerateWFrequest forwards to Service.Core.WorkFlow and
 * returns its SolreraResult directly, unlike the ASMX version, which serializes the result and
 * restores plus signs in the token.
 */
using System.Web;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    public class WorkFlowService : IWorkFlowService
    {
        public void DoWork()
        {
        }
        [System.Web.Services.WebMethod()]
        public SolreraResult GenerateWFrequest(string BizProcID, string Token)
        {
            var regResult = new SolreraResult();


            var wsWorkFlow = new Service.Core.WorkFlow();
            regResult = wsWorkFlow.GenerateWFrequest(BizProcID, Token);
            return regResult;
        }
    }
}

/*
 * WCF contract implemented by WorkFlowService: DoWork, and GenerateWFrequest, which returns a
 * SolreraResult for a business process ID and a token.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using System.ServiceModel;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [ServiceContract]
    public interface IWorkFlowService
    {
        [OperationContract]
        void DoWork();

        [OperationContract]
        SolreraResult GenerateWFrequest(string BizProcID, string Token);
    }
}

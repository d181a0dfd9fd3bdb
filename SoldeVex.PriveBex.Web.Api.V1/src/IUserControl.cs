/*
 * WCF service contract with one operation, DoWork, which takes no arguments and returns nothing.
 */
using System.ServiceModel;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [ServiceContract]
    public interface IUserControl
    {
        [OperationContract]
        void DoWork();
    }
}

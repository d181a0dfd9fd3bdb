/*
 * WCF service contract with two operations: one maps an integer to text, and the other takes and
 * returns a CompositeType.
 */
using System.ServiceModel;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        string GetData(int value);

        [OperationContract]
        CompositeType GetDataUsingDataContract(CompositeType composite);
    }
}

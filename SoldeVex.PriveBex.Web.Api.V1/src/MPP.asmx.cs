/*
 * Exposes two SOAP lookups. Each builds a Business.Budget.MPP object, runs one query by date,
 * object class and object ID, and returns the query's return value serialized by Json.NET into
 * data.
 */
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Business.Development;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Core.Application.Server;
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    /// <summary>
    /// Summary description for MPP
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class MPP : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        //Headcount            
        [WebMethod]
        public SolreraResult MPPHeadCount(string now, string ObjectClass, string ObjectID)
        {
            // The qualified name is needed because this service class is also called MPP. A new
            // business object is made for each request.
            var MP = new SoldeVex.PriveBex.Business.Budget.MPP();
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            result.success = true;


            // The three strings go to the business layer as received; no parsing happens here.
            var HeadCount = MP.MPPHeadCount(now, ObjectClass, ObjectID);


                if (!string.IsNullOrWhiteSpace(msg.text))
                {
                    result.success = false;
                    return result;
                }
                else
                {
                    // Json.NET serializes whatever the query returns. A null return becomes the
                    // text "null".
                    result.data = JsonConvert.SerializeObject(HeadCount);
                    return result;
                }

           
        }

       //Vacant            
        [WebMethod]
        public SolreraResult MPPVacant(string now, string ObjectClass, string ObjectID)
        {
            // A separate business object is created for the vacancy lookup as well.
            var MP = new SoldeVex.PriveBex.Business.Budget.MPP();
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            result.success = true;


            var Vacant = MP.MPPVacant(now, ObjectClass, ObjectID);


            if (!string.IsNullOrWhiteSpace(msg.text))
            {
                result.success = false;
                return result;
            }
            else
            {
                // The vacancy value is serialized the same way as the headcount one.
                result.data = JsonConvert.SerializeObject(Vacant);
                return result;
            }


        }

    }
}

/*
 * Serves budget work over ASMX: two methods fetch row sets from the MPP business class and return
 * them as JSON text, and two others run or store a budget calculation for a scenario and date
 * range. The calculation methods parse a JSON parameter object, map its ObjectType code to an
 * ObjectType value, build a BudgetCalculation from the user, scenario and dates, then call it with
 * a ref error string. A non-empty error string sets success to false, and that text is returned as
 * the message either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Business.Budget;
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Budget : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult MPPHeadCount(string now,string ObjectClass,string ObjectID)
        {
            SoldeVex.PriveBex.Business.Budget.MPP mpp = new SoldeVex.PriveBex.Business.Budget.MPP();
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            result.success = true;

            IEnumerable<Dictionary<string, object>> records = mpp.MPPHeadCount(now, ObjectClass, ObjectID);
            if(!string.IsNullOrWhiteSpace(message.text))
            {
                result.success = false;
                return result;
            }

            // Each record is one row as a column-name-to-value dictionary, and the whole sequence
            // becomes a single JSON array string in data, e.g. two rows give "[{...},{...}]".
            result.data = JsonConvert.SerializeObject(records);

            return result;
        }

        [WebMethod]
        public SoldeVex.PriveBex.Core.Application.Message.SolreraResult MPPVacant(string now, string ObjectClass, string ObjectID)
        {
            SoldeVex.PriveBex.Business.Budget.MPP mpp = new SoldeVex.PriveBex.Business.Budget.MPP();
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            result.success = true;

            // Same flow as MPPHeadCount, with MPPVacant as the row source.
            IEnumerable<Dictionary<string, object>> records = mpp.MPPVacant(now, ObjectClass, ObjectID);
            if (!string.IsNullOrWhiteSpace(message.text))
            {
                result.success = false;
                return result;
            }

            result.data = JsonConvert.SerializeObject(records);

            return result;
        }

        /// <summary>
        /// Function buat running budget
        /// </summary>
        /// <param name="param">{"Scenario","StartDate","EndDate", "ObjectType", "CostObjectID1", "CostObjectID2"}</param>
        /// <param name="userid">api key user</param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult calculatebudget(string param, string userid)
        {
            SolreraResult result = new SolreraResult();
            result.success = true;

            // All six keys must be present with non-null values; a missing key throws
            // KeyNotFoundException and a null value throws on ToString before any budget work
            // starts.
            var paramOnJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            string logUser = userid;
            string Scenario = paramOnJSON["Scenario"].ToString();
            string StartDate = paramOnJSON["StartDate"].ToString();
            string EndDate = paramOnJSON["EndDate"].ToString();
            string ObjectTypeCode = paramOnJSON["ObjectType"].ToString();
            string CostObjectID1 = paramOnJSON["CostObjectID1"].ToString();
            string CostObjectID2 = paramOnJSON["CostObjectID2"].ToString();

            BudgetCalculation calculate = new BudgetCalculation(logUser, Scenario, StartDate, EndDate);

            // The comparison is exact and case-sensitive: "CC" gives COST, "O" OUTPUT, "P"
            // POSITION, and any other code, such as "cc" or an empty string, leaves NONE, which is
            // still passed on to RunBudget.
            ObjectType objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.NONE;
            if (ObjectTypeCode == "CC")
            {
                objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.COST;
            }
            else if (ObjectTypeCode == "O")
            {
                objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.OUTPUT;
            }
            else if (ObjectTypeCode == "P")
            {
                objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.POSITION;
            }

            string error = string.Empty;
            // StartDate and EndDate go both to the constructor and again to RunBudget, and
            // RunBudget reports failure only through the ref error string, since no return value
            // is read.
            calculate.RunBudget(objecttype, StartDate, EndDate, CostObjectID1, CostObjectID2, ref error);
            
            // Check Error
            if (!String.IsNullOrEmpty(error))
            {
                result.success = false;
            }
            // The message is attached even on success, carrying an empty text.
            result.message = new SolreraMessage { text = error };

            return result; 
        }

        /// <summary>
        /// Function to store Data Adjusted
        /// </summary>
        /// <param name="param">Selected Criteria</param>
        /// <param name="data">Array Selected Items</param>
        /// <param name="userid">User's API-KEY from DB</param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult SaveAdjusted(string param, string data, string userid)
        {
            SolreraResult result = new SolreraResult();
            string Error = "";
            result.success = true;
            var paramOnJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            // data must be a JSON array of objects, each parsed into one row dictionary, and param
            // needs only Scenario, StartDate, EndDate and ObjectType here.
            var jsonData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(data);

            string logUser = userid;

            string Scenario = paramOnJSON["Scenario"].ToString();
            string StartDate = paramOnJSON["StartDate"].ToString();
            string EndDate = paramOnJSON["EndDate"].ToString();
            string ObjectTypeCode = paramOnJSON["ObjectType"].ToString();

            ObjectType objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.NONE;
            if(ObjectTypeCode == "CC")
            {
                objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.COST;
            }
            else if(ObjectTypeCode == "O")
            {
                objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.OUTPUT;
            }
            else if (ObjectTypeCode == "P")
            {
                objecttype = SoldeVex.PriveBex.Business.Budget.ObjectType.POSITION;
            }

            BudgetCalculation calculate = new BudgetCalculation(logUser, Scenario, StartDate, EndDate);
            // SaveBudget receives null for its fifth argument and the parsed rows as the adjusted
            // data; only a non-empty Error marks the save as failed.
            calculate.SaveBudget(Scenario, StartDate, EndDate, objecttype, null, jsonData, ref Error);
            if (!String.IsNullOrEmpty(Error))
            {
                result.success = false;
            }
            result.message = new SolreraMessage { text = Error };

            return result;
        }
    }
}

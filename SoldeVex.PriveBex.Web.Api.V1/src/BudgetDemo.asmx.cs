/*
 * Repeats the budget calculation and adjusted-data save of the Budget service without a user
 * argument, passing an empty string as the log user to BudgetCalculation. Each method parses the
 * JSON parameters, maps the ObjectType code, calls the business class with a ref error string and
 * reports a non-empty error as success false with that text as the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Business.Budget; // contoh implementasi
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    // Contoh penggunaan kelas, metode, dan prosedur untuk implementasi penambahan service ini
    // File ini hanya salah satu implementasi opsional

    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class BudgetDemo : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult calculatebudget(string param)
        {
            SolreraResult result = new SolreraResult();
            result.success = true;

            // Get Parameter from client
            var paramOnJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            // The log user is empty here, so BudgetCalculation gets no caller identity for this
            // run.
            string logUser = "";
            // Scenario, StartDate, EndDate, ObjectType, CostObjectID1 and CostObjectID2 must all
            // exist with non-null values, or the lookup or ToString throws.
            string Scenario = paramOnJSON["Scenario"].ToString();
            string StartDate = paramOnJSON["StartDate"].ToString();
            string EndDate = paramOnJSON["EndDate"].ToString();
            string ObjectTypeCode = paramOnJSON["ObjectType"].ToString();
            string CostObjectID1 = paramOnJSON["CostObjectID1"].ToString();
            string CostObjectID2 = paramOnJSON["CostObjectID2"].ToString();

            // Pass Parameter from client to Business component
            BudgetCalculation calculate = new BudgetCalculation(logUser, Scenario, StartDate, EndDate);

            // Codes match exactly: "CC" maps to COST, "O" to OUTPUT and "P" to POSITION, while
            // anything else, including lower case, stays NONE.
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

            // error starts empty so that, if RunBudget leaves it unchanged, the check below keeps
            // success true.
            string error = string.Empty;
            calculate.RunBudget(objecttype, StartDate, EndDate, CostObjectID1, CostObjectID2, ref error);

            // Check Error
            if (!String.IsNullOrEmpty(error))
            {
                result.success = false;
            }
            // The message is attached in both outcomes, with empty text on success.
            result.message = new SolreraMessage { text = error };

            return result;
        }

        /// <summary>
        /// Function to store Data Adjusted
        /// </summary>
        /// <param name="param">Fyear, start date, end date, etc.</param>
        /// <param name="data">table</param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult SaveAdjusted(string param, string data)
        {
            SolreraResult result = new SolreraResult();
            string Error = "";
            result.success = true;
            var paramOnJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            // data must be a JSON array of objects, and each object becomes one row dictionary
            // passed to SaveBudget.
            var jsonData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(data);

            string Scenario = paramOnJSON["Scenario"].ToString();
            string StartDate = paramOnJSON["StartDate"].ToString();
            string EndDate = paramOnJSON["EndDate"].ToString();
            string ObjectTypeCode = paramOnJSON["ObjectType"].ToString();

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

            // As in calculatebudget, the log user is an empty string, and SaveBudget receives null
            // for its fifth argument.
            BudgetCalculation calculate = new BudgetCalculation("", Scenario, StartDate, EndDate);
            calculate.SaveBudget(Scenario, StartDate, EndDate, objecttype, null, jsonData, ref Error);
            if (!String.IsNullOrEmpty(Error))
            {
                result.success = false;
            }
            result.message = new SolreraMessage { text = Error };

        // success is false only when SaveBudget left a non-empty Error.
        return result;
        }
    }
}

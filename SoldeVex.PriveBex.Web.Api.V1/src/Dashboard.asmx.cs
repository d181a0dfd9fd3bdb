/*
 * Serves dashboard data and saves dashboard variants over ASMX. GetData parses a JSON request into
 * a DashboardDataContract and builds query text from a named query plus appended where conditions
 * when the name is known. Otherwise it asks DashboardService for a table read built from table
 * name, fields, sort and conditions. It then serializes the resulting DataSet as JSON or XML. The
 * variant methods pass their arguments to DashboardService and wrap or return its answer.
 */
using SoldeVex.PriveBex.Business.Core;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Service.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Services;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
#pragma warning disable IDE1006 // Naming Styles
    /// <summary>
    /// Request shape for GetData: the query name plus the QuerParams read from the request's
    /// "QuerParams" key.
    /// </summary>
    public class DashboardDataContract
    {
        public string QueryName { get; set; }
        public QuerParams Parameters { get; set; }
    }

    /// <summary>
    /// Inputs for a dashboard query: QueryValueParameters feed the named queries, TableName, fields
    /// and sortFields feed the table read, and whereConditions serve both paths.
    /// </summary>
    public class QuerParams
    {
        public string TableName { get; set; }
        public string[] fields { get; set; }
        public string[] whereConditions { get; set; }
        public string[] sortFields { get; set; }
        public string[] QueryValueParameters { get; set; }
        public string data { get; set; }
    }

    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Dashboard : System.Web.Services.WebService
    {
        [WebMethod]
        public SolreraResult GetData(string Parameters, string OutputType)
        {
            var Query = QueryFactory.Get();
            // Parameters must hold a string "QueryName"; a missing key throws
            // KeyNotFoundException, and a non-string value fails the cast.
            var objDict = JsonConvert.DeserializeObject<Dictionary<object, object>>(Parameters);
            
            DashboardDataContract p = new DashboardDataContract();
            p.QueryName = (string)objDict["QueryName"];
            // The QuerParams value is turned back into JSON text and parsed again, so it may
            // arrive as a nested object or as a JSON string. Without the key, or with a JSON null,
            // the method stops with an exception-type failure result.
            p.Parameters = objDict.ContainsKey("QuerParams") ? JsonConvert.DeserializeObject<QuerParams>(objDict["QuerParams"].ToString()) : null;

            if (p.Parameters == null)
            {
                return new SolreraResult
                {
                    success = false,
                    message = new SolreraMessage { type = SoldeVex.PriveBex.Core.Application.Message.MessageType.Exception, text = "Error: can not deserialize parameters."}
                };
            }

            var selectExp = "";
            // The same dictionary is passed to every DashboardService.Condition call while
            // conditions are appended, and then to GetDataSet together with selectExp.
            var parameters = new Dictionary<string, object>();
            DataSet ds = new DataSet();
            switch (p.QueryName)
            {
                case "Query_ListOfDataset":
                    selectExp = Query.Query_ListOfDataset(p.Parameters.QueryValueParameters);
                    break;
                case "Query_ListOfColumnsAttributes":
                    selectExp = Query.Query_ListOfColumnsAttributes(p.Parameters.QueryValueParameters);
                    // whereConditions must not be null for this query; each entry appends " AND "
                    // plus its condition, e.g. two entries give base + " AND c1" + " AND c2".
                    if (p.Parameters.whereConditions.Length > 0)
                    {
                        foreach (string where in p.Parameters.whereConditions)
                        {
                            selectExp = selectExp + " AND " + DashboardService.Condition(where, parameters);
                        }
                    }
                    break;
                case "Query_ListOfColumnsStatistic":
                    selectExp = Query.Query_ListOfColumnsStatistic(p.Parameters.QueryValueParameters);
                    if (p.Parameters.whereConditions.Length > 0)
                    {
                        foreach (string where in p.Parameters.whereConditions)
                        {
                            selectExp = selectExp + " AND " + DashboardService.Condition(where, parameters);
                        }
                    }
                    break;
                default:
                    break;
            }

            // An unknown QueryName, or a named query that yields empty text, falls back to the
            // table-based read.
            if (String.IsNullOrEmpty(selectExp))
            {
               ds = DashboardService.GetDataSet(
                    p.Parameters.TableName,
                    p.Parameters.fields,
                    p.Parameters.sortFields,
                    p.Parameters.whereConditions
                );
            }
            else
            {
                ds = DashboardService.GetDataSet(selectExp, parameters);
            }
            
            var output = "";
            // Only "JSON" and "XML" produce output; any other OutputType still returns success
            // with an empty data string.
            switch (OutputType)
            {
                case "JSON":
                    output = JSONHelper.DatasetToJson(ds);
                    break;
                case "XML":
                    output = XMLHelper.SerializeStringify(ds);
                    break;
                default:
                    break;
            }

            SolreraResult result = new SolreraResult()
            {
                success = true,
                data = output
            };

            return result;
        }

        [WebMethod]
        public string GetDataByTableName(
            string ClientID,
            string User,
            string Parameters,
            string OutputType
        )
        {
            // The service's string is returned directly, without a SolreraResult wrapper.
            return DashboardService.GetDataByTableName(Parameters, OutputType);
        }

        /// <summary>
        /// SAVE DATA
        /// </summary>
        /// <param name="VariantName"></param>
        /// <param name="page_name"></param>
        /// <param name="Version"></param>
        /// <param name="VariantGroup"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult SaveVariantData(string VariantName, string page_name, string Version, string VariantGroup, string Data)
        {
            var result = DashboardService.SaveDataVariant(VariantName, page_name, Version, VariantGroup, Data);

            SolreraResult minovaresult = new SolreraResult();
            // Success means the service returned exactly "OK"; any other text, such as an error
            // description, becomes an exception-type message with success false.
            minovaresult.success = (result == "OK");
            minovaresult.message = new SolreraMessage 
            { 
                type = result != "OK" ? MessageType.Exception : MessageType.Success,
                text = result
            };

            return minovaresult;
        }

        /// <summary>
        /// SAVE DATA
        /// </summary>
        /// <param name="VariantName"></param>
        /// <param name="VariantDesc"></param>
        /// <param name="Data"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        [WebMethod]
        public SolreraResult SaveVariantToMenu(string VariantName, string VariantDesc, string Data, string Token)
        {
            SolreraResult result = new SolreraResult();
            // The service result replaces the empty one created above and is returned unchanged.
            result = DashboardService.SaveVariantToMenu(VariantName, VariantDesc, Data, Token);

            return result;
        }
    }

    /// <summary>
    /// Field set for a saved variant: name, version, group, page and the serialized data.
    /// </summary>
    public class VariantData
    {
        public string variant_name { get; set; }
        public string variant_version { get; set; }
        public string variant_group { get; set; }
        public string page_name { get; set; }
        public string data { get; set; }
    }
#pragma warning restore IDE1006 // Naming Styles
}

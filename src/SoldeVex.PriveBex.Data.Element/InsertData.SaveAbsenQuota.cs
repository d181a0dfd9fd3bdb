using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Element
{
    public partial class InsertData
    {
        /// <summary>
        /// Saves the absence quota rows of Data (a JSON array, e.g. GenerateAbsenceQuota's rows)
        /// into TableName in one transaction: a row whose key exists is changed, any other added.
        /// Errors go to message.
        /// </summary>
        public void SaveAbsenQuota(string TableName, string Data, string Token, ref SolreraMessage message)
        {
            try
            {
                SaveTableData(TableName, JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(Data), ActionSave.Default, Token, ref message);
            }
            catch (Exception ex)
            {
                message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }
        }
    }
}

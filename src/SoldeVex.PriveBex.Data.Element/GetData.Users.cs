using System;
using System.Data;
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Data.Element
{
    public partial class GetData
    {
        /// <summary>
        /// The rows of a result given as a JSON array (e.g. of GenerateMassUser) as a table named
        /// Tablename, for a user with a live session. Errors go to msg.
        /// </summary>
        public DataTable ExportMassUserResult(string Tablename, string UserData, string Token, ref string msg)
        {
            try
            {
                Element.UserData.GetByToken(Token);
                DataTable table = JsonConvert.DeserializeObject<DataTable>(UserData) ?? new DataTable();
                table.TableName = Tablename;
                return table;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return new DataTable(Tablename);
            }
        }
    }
}

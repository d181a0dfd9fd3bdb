/*
 * Exports the rows of an ORM table by passing every filter to ExportTable, with ObjectID as the
 * column that objStart and objEnd bound.
 */
using System.Data;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Data.Element
{
    public partial class GetData
    {
        /// <summary>The rows of the ORM table tableName as ExportMDDataExecute, with objStart..objEnd a range of ObjectID.</summary>
        public DataTable ExportORMMDTypeDataExecute(string tableName, string periodSt, string periodEnd, string objStart, string objEnd, string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd, bool content, out SolreraMessage message, string Token)
        {
            // An out parameter must be assigned before it can be passed by ref to ExportTable.
            message = new SolreraMessage();
            return ExportTable(tableName, "ObjectID", periodSt, periodEnd, objStart, objEnd, createBy, createSt, createEnd, changeBy, changeSt, changeEnd, content, ref message, Token);
        }
    }
}

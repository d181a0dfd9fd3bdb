using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Data.Element
{
    public partial class UploadData
    {
        /// <summary>The first sheet of the file into the ORM table tableName (PHROM...), as UploadMDDataExecute; Module is not used.</summary>
        public UploadResult UploadORMDataExecute(string tableName, string Module, string tmpFilePath, string Token, bool forceAction, bool simulate, out SolreraMessage message)
        {
            message = new SolreraMessage();
            return Upload(tableName, tmpFilePath, Token, forceAction, simulate, ref message);
        }
    }
}

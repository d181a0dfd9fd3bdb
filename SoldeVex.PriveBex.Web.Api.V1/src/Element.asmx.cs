/*
 * Exposes master-data maintenance for the Element area as ASMX web methods. These cover
 * spreadsheet uploads, table exports, a file-catalog ID, the server date, bulk picture upload and
 * delimiting an object tree. Each method calls a singleton in the data layer (UploadData, GetData
 * or InsertData) and packs the answer into a SolreraResult, usually encoded as JSON or XML
 * according to OutputType. The methods judge failure differently: the uploads report success
 * whatever their message says, ExportMasterData fails only on an Error message, DelimitObjectTree
 * fails unless it gets a Confirmation, and the rest rely on try/catch.
 */
using Solrera.Business.ORM.Factory;
using Solrera.Business.ORM.JoinData;
using Solrera.Business.ORM.Result;
using SoldeVex.PriveBex.Business;
using SoldeVex.PriveBex.Business.Cyrorio;
using SoldeVex.PriveBex.Business.ORM;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Upload;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Service.Core;
using SoldeVex.PriveBex.Service.Core.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Services;
using SoldeVex.PriveBex.Data;

namespace SoldeVex.PriveBex.Web.Api.V._1
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Element : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns a constant and touches no data.
        /// </summary>
        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        [WebMethod]
        public SolreraResult UploadMasterData(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType)
        {
            // The message is passed by ref so that UploadMDDataExecute can fill it, but it is not
            // read afterwards, so success below is true whatever the upload recorded. forceAction
            // and simulate go straight through, so the upload layer defines their effect.
            SolreraMessage message = new SolreraMessage();
            UploadResult result = UploadData.Instance.UploadMDDataExecute(tableName, tmpFilePath, Token, forceAction, simulate, ref message);
            string data = "";
            switch (OutputType)
            {
                case "JSON":
                    data = JSONHelper.objectToJson(result);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(result).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;

        }

        [WebMethod]
        public SolreraResult ExportMasterData(string tableName,
            string periodSt, string periodEnd,
            string empStart, string empEnd,
            string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd,
            bool content, string OutputType, string Token)
        {
            SolreraMessage message = new SolreraMessage(); //output message
            // Every filter bound arrives as a string and is forwarded untouched, so
            // ExportMDDataExecute decides what an empty string means. Token is passed after the
            // ref message, following the data-layer signature rather than this method's parameter
            // order.
            DataTable ext = GetData.Instance.ExportMDDataExecute(tableName, periodSt, periodEnd, empStart, empEnd,
                createBy, createSt, createEnd, changeBy, changeSt, changeEnd,
                content, ref message, Token);
            string data = "";
            switch (OutputType)
            {
                case "JSON":
                    data = JSONHelper.objectToJson(ext);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(ext).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            // Only an Error message turns the result into a failure, and even then data already
            // holds the encoded table. For example, OutputType "JSON" with an Error message gives
            // success false, the message attached, and data still the JSON of whatever table came
            // back. Any other message type leaves success true and no message set.
            if (message.type == MessageType.Error)
            {
                hasil.success = false;
                hasil.message = message;
            }
            return hasil;
        }

        [WebMethod]
        public SolreraResult UploadMultiSheetMasterData(string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType)
        {
            SolreraMessage message = new SolreraMessage();
            // No table name is passed here, so UploadMultiSheetMDDataExecute decides which tables
            // are loaded. As with the single-table upload, the message is not examined.
            UploadResult result = UploadData.Instance.UploadMultiSheetMDDataExecute(tmpFilePath, Token, forceAction, simulate, ref message);
            string data = "";
            switch (OutputType)
            {
                case "JSON":
                    data = JSONHelper.objectToJson(result);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(result).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;

        }

        [WebMethod]
        public SolreraResult GetMaxIdFile(string tbl)
        {
            SolreraResult result = new SolreraResult();
            result.success = true;
            try
            {
                int ID = 0;
                string Mes = "";
                // ID and Mes are filled by ref; a non-empty Mes counts as failure even if ID was
                // written.
                Data.Element.GetData.Instance.GetMaxIdFileCatalog(ref ID, ref Mes);
                if (!string.IsNullOrEmpty(Mes))
                {
                    result.success = false;
                    result.message.text = Mes;
                }
                else
                {
                    // On success, data is a one-entry dictionary: an ID of 42 gives the key "ID"
                    // with the value "42", held as a string.
                    Dictionary<string,string> Res = new Dictionary<string, string>();
                    Res.Add("ID",ID.ToString());
                    result.data = Res;
                }
            }
            catch (Exception Ex)
            {
                result.success = false;
                result.message.text = Ex.Message;
            }
            // The returned result is built fresh from success and the JSON encoding of data; this
            // method has no OutputType, so JSON is the only format.
            SolreraResult hasil = new SolreraResult();
            hasil.success = result.success;
            hasil.data = JSONHelper.objectToJson(result.data);
            return hasil;
        }

        [WebMethod]
        public SolreraResult GetNowDate()
        {
            SolreraResult result = new SolreraResult();
            result.success = true;
            try
            {
                // Formats the server's local DateTime.Now. If the formatter returns an empty
                // string, data stays null rather than becoming empty.
                string Date = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                if (!string.IsNullOrEmpty(Date))
                {
                    result.data = Date;
                }
            }
            catch (Exception Ex)
            {
                result.success = false;
                result.message.text = Ex.Message;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = result.success;
            hasil.data = JSONHelper.objectToJson(result.data);
            return hasil;
        }

        [WebMethod]
        public SolreraResult UploadMassPicture(string ExtractFolder, string isUploadEmpPicture, string Token, bool forceAction, bool simulate)
        {
            SolreraResult result = new SolreraResult();
            result.success = true;
            try
            {
                // The upload result is always encoded as JSON because there is no OutputType
                // parameter, and on success the method returns from inside the try.
                UploadResult res = UploadData.Instance.UploadMassPicture(ExtractFolder, isUploadEmpPicture, Token, forceAction, simulate);

                string data = "";
                data = JSONHelper.objectToJson(res);

                SolreraResult hasil = new SolreraResult();
                hasil.success = true;
                hasil.data = data;
                return hasil;
            }
            catch (Exception Ex)
            {
                // This is reached only when UploadMassPicture throws. data is still null here, so
                // the fallback result carries success false and the JSON encoding of null.
                result.success = false;
                result.message.text = Ex.Message;
            }
            SolreraResult hasilBack = new SolreraResult();
            hasilBack.success = result.success;
            hasilBack.data = JSONHelper.objectToJson(result.data);
            return hasilBack;
        }

        [WebMethod]
        public SolreraResult ExportMD(string tableName,
            string periodSt, string periodEnd,
            string empStart, string empEnd,
            string createBy, string createSt, string createEnd,
            string changeBy, string changeSt, string changeEnd,
            bool content, string OutputType, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage(); //output message
            result.success = true;
            try
            {
                // The result from ExportMDNew replaces the one prepared above, so success and data
                // come entirely from the data layer, and the message it fills by ref is not
                // consulted. If the call throws, the pre-made object is kept and its success is
                // set to false.
                result = GetData.Instance.ExportMDNew(tableName, periodSt, periodEnd, empStart, empEnd,
                createBy, createSt, createEnd, changeBy, changeSt, changeEnd,
                content, ref message, Token);
            }
            catch (Exception Ex)
            {
                result.success = false;
                result.message.text = Ex.Message;
            }
            return result;
        }

        [WebMethod]
        public SolreraResult DelimitObjectTree(string ObjectID, string ObjectClass, string StartDate, string EndDate, string DelimitDate, string _Action, string Token)
        {
            SolreraMessage message = new SolreraMessage();
            SolreraResult ms = new SolreraResult();
            ms.success = true;
            // _Action is forwarded as given, and the data layer decides what each value does.
            InsertData.Instance.DeleteObjectWithChild(ObjectID, ObjectClass, StartDate, EndDate, DelimitDate, _Action, Token, ref message);
            // Success requires a Confirmation message, so DeleteObjectWithChild must set that type
            // explicitly. Any other outcome returns success false with the full message.
            if (message.type != MessageType.Confirmation)
            {
                ms.success = false;
                ms.message = message;
            }
            return ms;
        }

        [WebMethod]
        public SolreraResult UploadInitPayCumm(string tableName, string tmpFilePath, string Token, bool forceAction, bool simulate, string OutputType)
        {
            SolreraMessage message = new SolreraMessage();

            // The message filled by ref is not examined here, so success is always true; the
            // outcome is only what the serialized UploadResult holds.
            UploadResult result = UploadData.Instance.UploadInitPayCumm(tableName, tmpFilePath, Token, forceAction, simulate, ref message);
            string data = "";
            switch (OutputType)
            {
                case "JSON":
                    data = JSONHelper.objectToJson(result);
                    break;
                case "XML":
                    data = Common.XMLHelper.Serialize(result).data.ToString();
                    break;
            }
            SolreraResult hasil = new SolreraResult();
            hasil.success = true;
            hasil.data = data;
            return hasil;
        }
    }
}

/*
 * Builds a new document from a reference document by a table-to-table field mapping, and writes
 * the header and detail log rows of a mass posting run. GenerateDoc reads the mapping rows and
 * loads the source rows of each mapped table pair. It fills one shared header row and one item row
 * per source row, then passes both to SaveDocument on the shared instance. The three log methods
 * save through SolreraDataTable on the class's db: SaveHeaderLogPosting inserts a run row and
 * returns its ID through Id, SaveDetailLogPosting keys its detail row by that ID, and UpdateHeader
 * changes a run's Status. The log methods report failure in Message, while GenerateDoc rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        #region Instance
        #endregion

        /// <summary>
        /// Builds one new document of TransType/DocType from reference document DocNoRef, using the
        /// PCMBSDOCREFITEM field mapping, then saves it through SaveDocument. A failed save, or any
        /// exception, is thrown to the caller after rolling back the transaction on dbnew.
        /// </summary>
        public void GenerateDoc(string TransType, string DocType, string DocStatus, string TransTypeRef, string DocTypeRef, string DocNoRef, string Token)
        {
            UserData userData = UserData.GetByToken(Token);
            // dbnew is a separate database object from the class's db field; it serves every read
            // in this method and the rollback in the catch block.
            IDatabase dbnew = DatabaseFactory.Create();
            SoldeVex.PriveBex.Core.Application.Message.SolreraMessage Message = new SoldeVex.PriveBex.Core.Application.Message.SolreraMessage();
            // Only dataHeader is ever added here, so this list holds at most one header row.
            List<Dictionary<string, Object>> headerRows = new List<Dictionary<string, Object>>(); ;
            List<WhereClause> whereClauses = new List<WhereClause>();
            // Created once for the whole method, so every header table pair writes into this same
            // dictionary.
            Dictionary<string, Object> dataHeader = new Dictionary<string, Object>();
            List<Dictionary<string, Object>> dataDetail = new List<Dictionary<string, Object>>();
            try
            {
                // Mapping rows are selected by the target transaction and document type together
                // with the reference transaction and document type.
                whereClauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = TransType });
                whereClauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = DocType });
                whereClauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = TransTypeRef });
                whereClauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = DocTypeRef });

                // Each mapping row says that column ItemFieldRef of table TableItemRef feeds
                // column ItemField of table TableItem.
                IList<Dictionary<string, Object>> DocRefItem = dbnew.GetData("PCMBSDOCREFITEM", whereClauses).ToList();
                // Distinct on an anonymous type compares by value, so each table pair is visited
                // once however many field rows it has. For example, five mapping rows all for the
                // pair (H, HR) give a single loop pass.
                var tblHeadDetails =
                DocRefItem.Select(s => new
                {
                    tableItem = s["TableItem"].ToString(),
                    tableItemRef = s["TableItemRef"].ToString()
                }).Distinct();

                List<Dictionary<string, Object>> listdataDetail;
                foreach (var tblItem in tblHeadDetails)
                {
                    // Reset on each pass, so a pair with a blank TableItemRef has no source rows:
                    // its header fields get only defaults, and an item table gets no rows.
                    listdataDetail = new List<Dictionary<string, object>>();
                    //get Data Item by Table name Ref
                    if (!string.IsNullOrWhiteSpace(tblItem.tableItemRef))
                    {
                        // whereClauses is reused across queries, so it is cleared first; otherwise
                        // the conditions would accumulate and narrow the next query.
                        whereClauses.Clear();
                        // Source rows are matched on DocNo alone, so every row of the reference
                        // table with that document number is taken.
                        whereClauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = DocNoRef });
                        listdataDetail = dbnew.GetData(tblItem.tableItemRef, whereClauses).ToList();
                    }
                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause() { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tblItem.tableItem });
                    //Get TableField from sdatatablefield
                    IList<Dictionary<string, Object>> dataTableField = dbnew.GetData("SDATATABLEFIELD", whereClauses).ToList();
                    // A pair with a blank TableItem is skipped entirely, even when it has source
                    // rows.
                    if (!string.IsNullOrWhiteSpace(tblItem.tableItem))
                    {
                        //cek header Table Name
                        whereClauses.Clear();
                        whereClauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = TransType });
                        whereClauses.Add(new WhereClause() { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tblItem.tableItem });
                        // A target table counts as a header table only when PCMBSTRANSHEADER lists
                        // it for this TransType; any other target table is filled as an item
                        // table.
                        var tblv = dbnew.GetData("PCMBSTRANSHEADER", whereClauses).FirstOrDefault();
                        string tblheadername = "";
                        if (tblv != null)
                        {
                            tblheadername = tblv["TableName"].ToString();
                        }
                        if (!string.IsNullOrWhiteSpace(tblheadername))
                        {
                            // Holds this pair's source values as strings, keyed by target field
                            // name.
                            Dictionary<string, object> mappedValues = new Dictionary<string, object>();
                            // Only the mapping rows of this table pair apply; a source with more
                            // than one row gives the value of its first row.
                            foreach (var mapping in DocRefItem)
                            {
                                var s = mapping;
                                if (s["TableItem"].ToString() != tblItem.tableItem || s["TableItemRef"].ToString() != tblItem.tableItemRef) continue;
                                string ItemField = s["ItemField"].ToString();
                                string ItemFieldRef = s["ItemFieldRef"].ToString();
                                foreach (Dictionary<string, object> i in listdataDetail)
                                {
                                    // A mapping whose source column is missing from every source
                                    // row adds nothing, so that field falls through to the default
                                    // branch below.
                                    if (i.ContainsKey(ItemFieldRef) && !mappedValues.ContainsKey(ItemField))
                                    {
                                        mappedValues.Add(ItemField, i[ItemFieldRef].ToString());
                                    }
                                }
                            }
                            //create HeaderData
                            foreach (var itemFieldHeader in dataTableField)
                            {
                                var s = itemFieldHeader;

                                string headerFieldName = s["FieldName"].ToString();
                                if (mappedValues.ContainsKey(headerFieldName))
                                {
                                    // A mapped value is written by index, so a later pair that
                                    // maps the same field overwrites an earlier pair's value,
                                    // while defaults never overwrite.
                                    dataHeader[headerFieldName] = mappedValues[headerFieldName].ToString();
                                }
                                // A field that an earlier source table of the header filled keeps
                                // its value.
                                else if (!dataHeader.ContainsKey(headerFieldName))
                                {
                                    // DataType "0" gets an empty string, except DocType, DocDate
                                    // and DocStatus, which are filled below whatever their type.
                                    if (s["DataType"].ToString() == "0" && headerFieldName != "DocType" && headerFieldName != "DocDate" && headerFieldName != "DocStatus")
                                    {
                                        dataHeader.Add(headerFieldName, "");
                                    }
                                    else if (headerFieldName == "DocType")
                                    {
                                        dataHeader.Add(headerFieldName, DocType);
                                    }
                                    else if (headerFieldName == "DocDate")
                                    {
                                        // DocDate is the current local time, formatted by
                                        // DatetimeToDateStrDB8.
                                        dataHeader.Add(headerFieldName, DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now));
                                    }
                                    else if (headerFieldName == "DocStatus")
                                    {
                                        if(string.IsNullOrWhiteSpace(DocStatus))
                                        {
                                            // The parameter itself is replaced, so a blank
                                            // DocStatus becomes "1" for the rest of the call.
                                            DocStatus = "1";
                                        }
                                        dataHeader.Add(headerFieldName, DocStatus);
                                    }
                                    else
                                    {
                                        // Any field whose DataType is not "0" defaults to the
                                        // number 0, not to a string.
                                        dataHeader.Add(headerFieldName, 0);
                                    }
                                }
                            }
                            // dataHeader is created once for the whole method, so a header table
                            // mapped from several source tables gives one header row.
                            if (!headerRows.Contains(dataHeader))
                                headerRows.Add(dataHeader);
                        }
                        else
                        {
                            // Produces one item row per source row in source order; an empty
                            // source table produces none.
                            for (int i = 0; i < listdataDetail.Count();i++ )
                            {
                                Dictionary<string, object> mappedValues = new Dictionary<string, object>();
                                Dictionary<string, object> detailEntry = new Dictionary<string, object>();
                                Dictionary<string, object> detailHeaderData = new Dictionary<string, object>();
                                foreach (var mapping in DocRefItem)
                                {
                                    var s = mapping;
                                    if (s["TableItem"].ToString() != tblItem.tableItem || s["TableItemRef"].ToString() != tblItem.tableItemRef) continue;
                                    string ItemField = s["ItemField"].ToString();
                                    string ItemFieldRef = s["ItemFieldRef"].ToString();
                                    foreach (KeyValuePair<string, object> items in listdataDetail[i])
                                    {
                                        // Here only the current source row is scanned, so each
                                        // item row takes its values from its own source row, by
                                        // the mapping rows of this table pair.
                                        if (items.Key == ItemFieldRef)
                                        {
                                            // Add throws when two mapping rows of this pair target
                                            // the same ItemField and both source columns are
                                            // present; the catch block then rolls back and
                                            // rethrows.
                                            mappedValues.Add(ItemField, items.Value.ToString());
                                        }
                                    }
                                }
                                foreach (var itemFieldHeader in dataTableField)
                                {
                                    var s = itemFieldHeader;

                                    string headerFieldName = s["FieldName"].ToString();
                                    if (mappedValues.ContainsKey(headerFieldName))
                                    {
                                        detailHeaderData.Add(headerFieldName, mappedValues[headerFieldName].ToString());
                                    }
                                    else
                                    {
                                        // Item rows have no special case for DocType, DocDate or
                                        // DocStatus: an unmapped field is "" when DataType is "0"
                                        // and 0 otherwise.
                                        if (s["DataType"].ToString() == "0")
                                        {
                                            detailHeaderData.Add(headerFieldName, "");
                                        }
                                        else
                                        {
                                            detailHeaderData.Add(headerFieldName, 0);
                                        }
                                    }
                                }
                                // Every generated item row is marked "I"; because this is set
                                // after the fields are filled, it replaces any mapped FlagCrud
                                // value.
                                detailHeaderData["FlagCrud"] = "I";
                                // Each entry wraps one row under its table name, so rows of
                                // different item tables can share the single dataDetail list.
                                detailEntry.Add(tblItem.tableItem, detailHeaderData);
                                dataDetail.Add(detailEntry);
                            }
                        }
                    }
                }
                // DocNoRef and Message are passed by ref, so whatever SaveDocument writes back to
                // them is visible on the next lines.
                instance.SaveDocument(TransType, DocType, headerRows, dataDetail, ActionSave.Save, false, false, Token, ref DocNoRef, ref Message, "WinSvc");
                // SaveDocument signals failure through Message.text rather than by throwing, so
                // non-empty text is turned into an exception to reach the rollback.
                if (!string.IsNullOrWhiteSpace(Message.text))
                    throw new Exception(Message.text);
            }
            catch (Exception ex)
            {
                ((DbInstance)((DatabaseBase)dbnew).Database).RollBackTransaction();
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Sets the Status of one CFILOMASSPOSTLOGHEADER row, found by ID, and saves it as an
        /// update. Failures are not thrown; Message.type becomes Error and Message.text holds the
        /// message.
        /// </summary>
        public void UpdateHeader(int Id, string Status, ref SoldeVex.PriveBex.Core.Application.Message.SolreraMessage Message)
        {

            try
            {
                List<Dictionary<string, Object>> filopostlog = new List<Dictionary<string, Object>>(); ;
                List<WhereClause> whereClauses = new List<WhereClause>();

                string tablename = "CFILOMASSPOSTLOGHEADER";
                // FormSave is set up front and stays unless the catch block replaces it with
                // Error.
                Message.type = MessageType.FormSave;

                SolreraDataTable a = new SolreraDataTable(db, tablename);

                /*
                 * update table   
                 */

                whereClauses.Add(new WhereClause() { FieldName = "ID", Operator = WhereClauseOperator.Equal, TargetValue = Id });
                IEnumerable<Dictionary<string, Object>> DocHeader = db.GetData(tablename, whereClauses);
                // When no row has this ID, FirstOrDefault gives null, the next line throws, and
                // the catch block reports the error in Message.
                Dictionary<string, object> dataHeader = DocHeader.FirstOrDefault();
                dataHeader["Status"] = Status;

                filopostlog.Add(dataHeader);
                // The field structure is loaded onto the table object before Save.
                List<TableStructure> tblstrctheader = a.FieldStructure = db.GetTableStructure(tablename).ToList();
                // The pending row lists are cleared so that only the one row given below is saved.
                if (a.DeleteDataRows != null) a.DeleteDataRows.Clear();
                if (a.UpdateDataRows != null) a.UpdateDataRows.Clear();
                if (a.NewDataRows != null) a.NewDataRows.Clear();
                // Putting the row into UpdateDataRows makes Save update the existing row instead
                // of inserting it.
                a.UpdateDataRows = filopostlog;
                a.Save();
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                // Reports the deepest of up to two nested exceptions. For example, an exception
                // wrapping A, which wraps B, yields B's message; a single exception with no inner
                // one yields its own.
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }

        /// <summary>
        /// Inserts a new CFILOMASSPOSTLOGHEADER run row with the table name, current time, status
        /// and the token's user name, and returns the new run ID through Id. Failures are reported
        /// in Message, as in UpdateHeader.
        /// </summary>
        public void SaveHeaderLogPosting(string tabelName, string status, string Token, ref int Id, ref SoldeVex.PriveBex.Core.Application.Message.SolreraMessage Message)
        {
            try
            {
                Message.type = MessageType.FormSave;
                List<WhereClause> whereClauses = new List<WhereClause>();
                Dictionary<string, Object> dataHeader = new Dictionary<string, Object>();
                List<Dictionary<string, Object>> filopostlog = new List<Dictionary<string, Object>>(); ;
                UserData userData = UserData.GetByToken(Token);

                string tablename = "CFILOMASSPOSTLOGHEADER";

                // The run ID is the highest ID plus 1, so an empty table gives 1 and IDs 1, 2 and 4
                // give 5. Runs started at the same time can still compute the same ID.
                var runId = 1;
                // RunDate is the current local time, formatted by DatetimeToDateStrDB14.
                var runDate = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                //getting runId

                IEnumerable<Dictionary<string, Object>> DocHeader = db.GetData(tablename, new List<string>() { "MAX(ID) AS ID" }, whereClauses);
                // MAX over an empty table returns DBNull, so runId stays 1 in that case.
                if (!(DocHeader.First()["ID"] is DBNull)) runId = Convert.ToInt32(DocHeader.First()["ID"]) + 1;

                // Id is assigned before the insert, so the caller receives the computed ID even
                // when Save fails afterwards.
                Id = runId;
                dataHeader.Add("ID", runId);
                dataHeader.Add("TableName", tabelName);
                dataHeader.Add("RunDate", runDate);
                dataHeader.Add("Status", status);
                // The user name comes from the user data that Token resolves to.
                dataHeader.Add("UserName", userData.UserName);
                filopostlog.Add(dataHeader);
                SolreraDataTable a = new SolreraDataTable(db, tablename);

                List<TableStructure> tblstrctheader = a.FieldStructure = db.GetTableStructure(tablename).ToList();
                if (a.DeleteDataRows != null) a.DeleteDataRows.Clear();
                if (a.UpdateDataRows != null) a.UpdateDataRows.Clear();
                if (a.NewDataRows != null) a.NewDataRows.Clear();
                // Putting the row into NewDataRows makes Save insert it.
                a.NewDataRows = filopostlog;
                a.Save();
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }

        /// <summary>
        /// Inserts one CFILOMASSPOSTLOGDETAIL row for a document under the run ID given in Id.
        /// Failures are reported in Message, as in UpdateHeader.
        /// </summary>
        public void SaveDetailLogPosting(string DocNo, string DocType, string Status, string Notes, ref int Id, ref SoldeVex.PriveBex.Core.Application.Message.SolreraMessage Message)
        {
            try
            {
                Message.type = MessageType.FormSave;
                List<WhereClause> whereClauses = new List<WhereClause>();
                Dictionary<string, Object> dataHeader = new Dictionary<string, Object>();
                List<Dictionary<string, Object>> filopostlog = new List<Dictionary<string, Object>>(); ;

                string tablename = "CFILOMASSPOSTLOGDETAIL";

                // Id is only read here; it ties this detail row to the header row that
                // SaveHeaderLogPosting created.
                dataHeader.Add("ID", Id);
                dataHeader.Add("DocNo", DocNo);
                dataHeader.Add("DocType", DocType);
                dataHeader.Add("Status", Status);
                dataHeader.Add("Notes", Notes);
                filopostlog.Add(dataHeader);
                SolreraDataTable a = new SolreraDataTable(db, tablename);

                List<TableStructure> tblstrctheader = a.FieldStructure = db.GetTableStructure(tablename).ToList();
                if (a.DeleteDataRows != null) a.DeleteDataRows.Clear();
                if (a.UpdateDataRows != null) a.UpdateDataRows.Clear();
                if (a.NewDataRows != null) a.NewDataRows.Clear();
                // The row goes in as a new row, so each call adds one more detail entry under the
                // run.
                a.NewDataRows = filopostlog;
                a.Save();
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }
    }
}

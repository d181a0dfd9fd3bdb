/*
 * Saves a transaction document inside one database transaction, driven by configuration rows.
 * SaveDocument looks up the transaction type, runs the PRE_CYRORIO_VALID hook methods listed in
 * PCMEPSYSACTMETH through reflection, reads matching PTRSALESHEADER rows, writes the header and
 * detail through SaveDocHeader and SaveDocDetail, and then runs the POST_CYRORIO_VALID hooks. It
 * then applies allocation, purchase or stock updates chosen by docType or transType. It commits,
 * or rolls back when simulating or when anything throws. All hooks share one dictionary that
 * carries the db, user, types, first header row, detail and action. GetLastDocItemID returns the
 * highest DocItemID stored for a document number.
 */
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Implementation.CYRORIO.Material;
using SoldeVex.PriveBex.Implementation.CYRORIO.Purchase;
using SoldeVex.PriveBex.Service.Data.Contract;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        /// <summary>
        /// The result comes back through the ref parameters: docNo receives the number returned by
        /// SaveDocHeader, and errorMessage receives either a hook's response or a message built
        /// from message code 000005. Nothing is thrown to the caller, because every exception is
        /// caught here and turned into errorMessage.
        /// </summary>
        public void SaveDocument(string transType, string docType, IEnumerable<Dictionary<string, Object>> header, IEnumerable<Dictionary<string, Object>> detail, ActionSave action,
            bool forceAction, bool simulate, String Token, ref String docNo, ref SolreraMessage errorMessage, string aksesFrom)
        {
            // warningerror is a field shared across calls. Clearing it here keeps a message from
            // an earlier call from overriding this call's exception text in the catch block.
            warningerror = "";
            (db as DatabaseBase).EnableTransaction = true;
            // Every path through this try reaches the finally block, which closes the transaction.
            // This includes the early return from a failing pre-hook and the unknown-transType
            // branch, and neither of those commits nor rolls back.
            try
            {
                ((DbInstance)(db as DatabaseBase).Database).BeginTransaction(IsolationLevel.ReadUncommitted);

                List<WhereClause> wc = new List<WhereClause>();
                wc.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                // Only the first matching configuration row is used; its TableName decides which
                // table SaveDocHeader writes the header into.
                Dictionary<string, Object> trans = db.GetData("PCMBSTRANSHEADER", wc).FirstOrDefault();
                // An unknown transType saves nothing and is reported through errorMessage.
                if (trans != null)
                {
                    UserData ud = UserData.GetByToken(Token);
                    string TableName = trans["TableName"].ToString();
                    // Only the first header row is used throughout. An empty header, or a first
                    // row without DocNo, throws here, and the outer catch rolls back.
                    string DocNo = header.FirstOrDefault()["DocNo"].ToString();

                    // This context dictionary is handed to every hook, pre and post, in order. A
                    // hook may replace it through the ref array, and later hooks then see the
                    // replacement.
                    Dictionary<string, Object> retVal = new Dictionary<string, Object>();
                    retVal.Add("db", db);
                    retVal.Add("user", ud);
                    retVal.Add("transType", transType);
                    retVal.Add("docType", docType);
                    retVal.Add("header", header.FirstOrDefault());
                    retVal.Add("detail", detail);
                    retVal.Add("action", action);

                    wc.Clear();
                    wc.Add(new WhereClause() { FieldName = "RegionExec", Operator = WhereClauseOperator.Equal, TargetValue = "PRE_CYRORIO_VALID" });
                    // The hooks run in whatever order GetData returns the rows. They run before
                    // anything is written, so they check the incoming data rather than stored
                    // changes.
                    IEnumerable<Dictionary<string, Object>> methodList = db.GetData("PCMEPSYSACTMETH", wc);
                    foreach (Dictionary<string, Object> method in methodList)
                    {
                        string DllName = method["DllName"].ToString();
                        string NameSpace = method["Namespace"].ToString();
                        string ClassName = method["ClassName"].ToString();
                        string MethodName = method["MethodName"].ToString();
                        string MethodDesc = method["MethodDesc"].ToString();
                        string ClassFullName = string.Format("{0}.{1}", NameSpace, ClassName);

                        try
                        {
                            Object[] param = new Object[] { retVal };
                            // The hook is named entirely by the database row (DLL, namespace,
                            // class and method), and the context travels in a one-element array so
                            // the callee can hand back a different dictionary in param[0].
                            ReflectionUtil.Instance.InvokeMethod(DllName, ClassFullName, MethodName, 1, ref param, aksesFrom);
                            retVal = (Dictionary<string, Object>)param[0];

                            // A hook reports a problem by adding a "response" key holding a
                            // SolreraMessage. When forceAction is false, any message whose type is
                            // not Information stops the save here.
                            if (retVal.ContainsKey("response"))
                            {
                                errorMessage = (SolreraMessage)retVal["response"];
                                if (!forceAction)
                                {
                                    if (errorMessage.type != MessageType.Information)
                                        return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A hook that throws only sets errorMessage. The loop continues with
                            // the next hook and the save goes on, so a later response or a later
                            // step can overwrite this message.
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", ex.Message);
                        }
                    }

                    // These three lookups read PTRSALESHEADER under the document number taken from
                    // the incoming header, before SaveDocHeader writes. They reflect the rows as
                    // they stood before this save, within the same transaction. Later branches
                    // test each list only for Count > 0.
                    wc.Clear();
                    wc.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = DocNo });
                    wc.Add(new WhereClause() { FieldName = "DocStatus", Operator = WhereClauseOperator.Equal, TargetValue = "7" });
                    List<Dictionary<string, Object>> Invoice = db.GetData("PTRSALESHEADER", wc).ToList();

                    wc.Clear();
                    wc.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = DocNo });
                    wc.Add(new WhereClause() { FieldName = "DocStatus", Operator = WhereClauseOperator.Equal, TargetValue = "9" });
                    List<Dictionary<string, Object>> InvoiceCancel = db.GetData("PTRSALESHEADER", wc).ToList();

                    wc.Clear();
                    wc.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = DocNo });
                    wc.Add(new WhereClause() { FieldName = "DocStatus", Operator = WhereClauseOperator.Equal, TargetValue = "10" });
                    List<Dictionary<string, Object>> FakturPajak = db.GetData("PTRSALESHEADER", wc).ToList();


                   
                    // The number returned here, not the local DocNo from the header, is the one
                    // used for the detail save, the post-hooks and all stock and allocation
                    // updates below.
                    docNo = SaveDocHeader(TableName, transType, header, action, forceAction, simulate, ud, Token);
                    SaveDocDetail(transType, detail, ud, Token, docNo, docType);

                    wc.Clear();
                    wc.Add(new WhereClause() { FieldName = "RegionExec", Operator = WhereClauseOperator.Equal, TargetValue = "POST_CYRORIO_VALID" });
                    // Post-hooks receive the context as it was left by the pre-hooks. Their
                    // failures also only set errorMessage, and no response key is checked here, so
                    // they cannot stop the save.
                    IEnumerable<Dictionary<string, Object>> methodList2 = db.GetData("PCMEPSYSACTMETH", wc);
                    foreach (Dictionary<string, Object> method in methodList2)
                    {
                        string DllName = method["DllName"].ToString();
                        string NameSpace = method["Namespace"].ToString();
                        string ClassName = method["ClassName"].ToString();
                        string MethodName = method["MethodName"].ToString();
                        string MethodDesc = method["MethodDesc"].ToString();
                        string ClassFullName = string.Format("{0}.{1}", NameSpace, ClassName);

                        try
                        {
                            Object[] param = new Object[] { retVal };
                            ReflectionUtil.Instance.InvokeMethod(DllName, ClassFullName, MethodName, 1, ref param, aksesFrom);
                            retVal = (Dictionary<string, Object>)param[0];
                        }
                        catch (Exception ex)
                        {
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", ex.Message);
                        }
                    }

                    // These locals are declared once, outside the loops below. A later allocation
                    // entry that lacks a key keeps the value left by the previous entry;
                    // StockAllocation and MAP start at "0" so Convert.ToDecimal still gets a
                    // number on the first entry.
                    string CompanyID = "";
                    string LogisticAreaID = "";
                    string WareHouse = "";
                    string Storage = "";
                    string Bin = "";
                    string MaterialID = "";
                    string StockAllocation = "0";
                    string MAP = "0";
                    // Both keys must exist in the first header row for every document type, or the
                    // lookup throws and the save rolls back.
                    string IntDocRef = header.FirstOrDefault()["IntDocRef"].ToString();
                    string docTypeRef = header.FirstOrDefault()["DocTypeRef"].ToString();
                    string DocStatus = "";

                    // This default company is used unless an allocation entry carries its own
                    // CompanyID.
                    CompanyID = "1000";

                    // The branches test docType first and transType only after that. A document
                    // with docType "SORD" or "PO" therefore never reaches the MTR or MTRI stock
                    // updates, even when transType matches.
                    if (docType == "SORD")
                    {
                        DocStatus = header.FirstOrDefault()["DocStatus"].ToString();
                        // With header status "9", allocations are removed only when the pre-save
                        // lookup found the document with status "7" or "10". Otherwise the whole
                        // save is rolled back with a fixed message.
                        if (DocStatus == "9")
                        {
                            if (Invoice.Count() > 0 || FakturPajak.Count() > 0)
                            {
                                DeleteAlocMAT4(docType, transType, docNo, Token, "");
                            }
                            else
                            {
                                warningerror = "Can not cancel data from this status";
                                throw new System.Exception(warningerror);
                            }
                        }
                        else
                        {
                            // Any other status is refused when a stored row with status "9" exists
                            // for this number. The thrown message reaches errorMessage through
                            // warningerror.
                            if (InvoiceCancel.Count() > 0)
                            {
                                warningerror = "Can not edit from canceled document";
                                throw new System.Exception(warningerror);
                            }
                            else
                            {
                                Dictionary<string, Object> data = new Dictionary<string, object>();
                                // Each detail dictionary is flattened into key/value pairs. For
                                // example, two detail rows with three keys each give six entries,
                                // and only the entries whose key is "PTRALLOCATION" are kept
                                // below.
                                List<VDataCollection> so = detail.SelectMany(items => items, (items, item) => new VDataCollection()
                                {
                                    Key = item.Key,
                                    Value = item.Value
                                }).ToList();
                                if (so.Count > 0)
                                {
                                    List<Dictionary<string, Object>> updALOCs = new List<Dictionary<string, object>>();
                                    List<VDataCollection> allocationEntries = so.Where(f => f.Key == "PTRALLOCATION").ToList();

                                    foreach (var allocationEntry in allocationEntries)
                                    {
                                        // The value under a PTRALLOCATION key must itself be a
                                        // dictionary, or this cast throws and the save rolls back.
                                        data = (Dictionary<string, Object>)allocationEntry.Value;
                                        updALOCs.Add(data);
                                    }
                                    foreach (Dictionary<string, Object> updALOC in updALOCs)
                                    {
                                        Dictionary<string, Object> itemnya = updALOC;

                                        if (itemnya.ContainsKey("CompanyID"))
                                        {
                                            CompanyID = itemnya["CompanyID"].ToString();
                                        }

                                        if (itemnya.ContainsKey("MaterialID"))
                                        {
                                            MaterialID = itemnya["MaterialID"].ToString();
                                        }
                                        if (itemnya.ContainsKey("LogisticAreaID"))
                                        {
                                            LogisticAreaID = itemnya["LogisticAreaID"].ToString();
                                        }
                                        if (itemnya.ContainsKey("WareHouse"))
                                        {
                                            WareHouse = itemnya["WareHouse"].ToString();
                                        }
                                        if (itemnya.ContainsKey("Storage"))
                                        {
                                            Storage = itemnya["Storage"].ToString();
                                        }
                                        if (itemnya.ContainsKey("Bin"))
                                        {
                                            Bin = itemnya["Bin"].ToString();
                                        }
                                        if (itemnya.ContainsKey("StockAllocation"))
                                        {
                                            StockAllocation = itemnya["StockAllocation"].ToString();
                                        }
                                        if (itemnya.ContainsKey("MAP"))
                                        {
                                            MAP = itemnya["MAP"].ToString();
                                        }
                                        // Every allocation entry must carry ItemStatus, or the
                                        // indexer throws. Only entries with ItemStatus "1" update
                                        // allocation, using whatever values are current after this
                                        // entry's keys are read.
                                        if (itemnya["ItemStatus"].ToString() == "1")
                                        {
                                            UpdateALOC(docType, CompanyID, LogisticAreaID, WareHouse, Storage, Bin, MaterialID, Convert.ToDecimal(MAP), Convert.ToDecimal(StockAllocation), transType, docNo, Token, "");
                                        }
                                    }
                                }
                                else
                                {
                                    // This branch runs only when the detail has no key/value pairs
                                    // at all. It then rebuilds allocation from the stored
                                    // PTRALLOCATION rows, and only when the pre-save lookup found
                                    // status "7" and the header status is "10".
                                    if (Invoice.Count() > 0 && DocStatus == "10")
                                    {
                                        wc.Clear();
                                        wc.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                                        wc.Add(new WhereClause() { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                                        // Unlike the branch above, the ItemStatus "1" filter is
                                        // applied in the query, so every returned row updates
                                        // allocation.
                                        List<Dictionary<string, Object>> updALOCs = db.GetData("PTRALLOCATION", wc).ToList();

                                        foreach (Dictionary<string, Object> updALOC in updALOCs)
                                        {
                                            Dictionary<string, Object> itemnya = updALOC;

                                            if (itemnya.ContainsKey("CompanyID"))
                                            {
                                                CompanyID = itemnya["CompanyID"].ToString();
                                            }

                                            if (itemnya.ContainsKey("MaterialID"))
                                            {
                                                MaterialID = itemnya["MaterialID"].ToString();
                                            }
                                            if (itemnya.ContainsKey("LogisticAreaID"))
                                            {
                                                LogisticAreaID = itemnya["LogisticAreaID"].ToString();
                                            }
                                            if (itemnya.ContainsKey("WareHouse"))
                                            {
                                                WareHouse = itemnya["WareHouse"].ToString();
                                            }
                                            if (itemnya.ContainsKey("Storage"))
                                            {
                                                Storage = itemnya["Storage"].ToString();
                                            }
                                            if (itemnya.ContainsKey("Bin"))
                                            {
                                                Bin = itemnya["Bin"].ToString();
                                            }
                                            if (itemnya.ContainsKey("StockAllocation"))
                                            {
                                                StockAllocation = itemnya["StockAllocation"].ToString();
                                            }
                                            if (itemnya.ContainsKey("MAP"))
                                            {
                                                MAP = itemnya["MAP"].ToString();
                                            }


                                            UpdateALOC(docType, CompanyID, LogisticAreaID, WareHouse, Storage, Bin, MaterialID, Convert.ToDecimal(MAP), Convert.ToDecimal(StockAllocation), transType, docNo, Token, "");
                                        }

                                    }
                                }
                            }

                        }
                    }
                    else if (docType == "PO")
                    {
                        Purchase pc = new Purchase();
                        // Both purchase updates receive the full header and detail collections
                        // rather than the first header row, and their string results do not affect
                        // commit or rollback.
                        string PurchaseRealization = pc.UpdatePurchaseRealization(header, detail, Token, docType);
                        string headerStatus = pc.UpdatePurchaseStatus(header, detail, Token);
                    }

                    else if (transType == "MTR")
                    {
                        Material pcm = new Material();
                        // The literal "OVERQTY" is the only result that aborts the save. Throwing
                        // sends control to the catch block, which rolls back the header and detail
                        // already written.
                        string stockInfo = pcm.UpdateMDStockInfo(detail, Token, docType, header);
                        if (stockInfo == "OVERQTY")
                        {
                            warningerror = "Can not save stock because over quantity";
                            throw new System.Exception(warningerror);
                        }
                    }
                    else if (transType == "MTRI")
                    {
                        string stockInfoMTRI = string.Empty;
                        DocStatus = header.FirstOrDefault()["DocStatus"].ToString();
                        // Whitespace-only warehouse values are replaced by an empty string.
                        // WareHouse is reused to carry the receiving warehouse into the stock
                        // update.
                        String SendWarehouse = !String.IsNullOrWhiteSpace(header.FirstOrDefault()["SendWarehouse"].ToString()) ? header.FirstOrDefault()["SendWarehouse"].ToString() : "";
                        WareHouse = !String.IsNullOrWhiteSpace(header.FirstOrDefault()["ReceiverWarehouse"].ToString()) ? header.FirstOrDefault()["ReceiverWarehouse"].ToString() : "";
                        // INTR and GINT make the same call with the same arguments. Any other
                        // docType under MTRI skips the stock update and still commits.
                        if (docType == "INTR")
                        {
                            Material pcm = new Material();
                            // Unlike the MTR branch, this call receives the saved docNo and the
                            // header status, not the header collection.
                            stockInfoMTRI = pcm.UpdateMDStockInfoMTRI(detail, Token, docType, docNo, intDocStatus: DocStatus, sendWarehouse: SendWarehouse,receiverWarehouse:WareHouse);
                            if (stockInfoMTRI == "OVERQTY")
                            {
                                warningerror = "Can not save stock because over quantity";
                                throw new System.Exception(warningerror);
                            }

                        }
                        if (docType == "GINT")
                        {
                            Material pcm = new Material();
                            stockInfoMTRI = pcm.UpdateMDStockInfoMTRI(detail, Token, docType, docNo, intDocStatus: DocStatus, sendWarehouse: SendWarehouse, receiverWarehouse: WareHouse);

                            if (stockInfoMTRI == "OVERQTY")
                            {
                                warningerror = "Can not save stock because over quantity";
                                throw new System.Exception(warningerror);
                            }

                        }

                    }

                    // A simulated save runs every hook and every update, then discards them. docNo
                    // still holds the number SaveDocHeader returned, even though nothing was kept.
                    if (simulate)
                    {
                        ((DbInstance)(db as DatabaseBase).Database).RollBackTransaction();
                    }
                    else
                    {
                        ((DbInstance)(db as DatabaseBase).Database).CommitTransaction();
                    }
                }
                else
                {
                    // The transaction begun above is left without commit or rollback on this path,
                    // and the finally block closes it.
                    errorMessage = GetMessage.GetMessageWithParam("000005", "EN", "Unknown trans type " + transType);
                }
            }
            catch (Exception ex)
            {
                // An explicit business message set before the throw takes priority over the
                // exception text. warningerror is cleared at the start of every call.
                if (warningerror == "")
                {
                    warningerror = ex.Message;
                }

                // The rollback undoes everything written in this call, including hook side effects
                // that went through the same db instance.
                errorMessage = GetMessage.GetMessageWithParam("000005", "EN", warningerror);
                ((DbInstance)(db as DatabaseBase).Database).RollBackTransaction();
            }
            finally
            {
                ((DbInstance)(db as DatabaseBase).Database).CloseTransaction();
            }
        }

        #region Method
        /// <summary>
        /// Returns the highest DocItemID stored for docNo in the given table, or 0 when there is
        /// none. For example, stored items 1, 2 and 5 give 5, and a caller adding a line would use
        /// the result plus one.
        /// </summary>
        public int GetLastDocItemID(string tableName, string docNo)
        {
            int DocItemID = 0;

            List<WhereClause> wc = new List<WhereClause>();
            wc.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });

            List<string> fields = new List<string>();
            // The aggregate is given the alias DocItemID so the result row can be read under the
            // same key as the column.
            fields.Add("MAX(DocItemID) AS DocItemID");

            Dictionary<string, Object> result = db.GetData(tableName, fields, wc).FirstOrDefault();

            if (result != null)
            {
                // MAX over no matching rows still gives one row, but its value is blank, so
                // DocItemID stays 0 instead of failing in Convert.ToInt32.
                if (!string.IsNullOrWhiteSpace(result["DocItemID"].ToString()))
                {
                    DocItemID = Convert.ToInt32(result["DocItemID"].ToString());
                }
            }

            return DocItemID;
        }
        #endregion
    }
}

/*
 * Wraps the data layer's save, lookup and posting calls behind one shared instance. Master rows go
 * to InsertData.SaveTableData and documents to SysCore.SaveDocument, each under its own static
 * lock, so calls of the same kind run one at a time within the process. The string-based entry
 * points turn header and detail text into dictionary lists through ServiceDictionary and the
 * action text into an ActionSave number, then call the typed save methods. Mass posting reloads
 * each listed header, checks it against the company's PTRACCCONTROL row, saves the ones that pass
 * with DocStatus 9, and writes one log entry per document between a Started header log and a
 * Finish update.
 */
using SoldeVex.PriveBex.Business.Logistic;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Web;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeVex.PriveBex.CyroRio.Element
{
    public class InitData
    {
        #region Singleton
        /// <summary>
        /// Created on the first read of Instance. The public constructor still allows separate
        /// instances, and those share the static lock objects below.
        /// </summary>
        private static InitData instance = null;
        public static InitData Instance
        {
            get
            {
                if (instance == null) instance = new InitData();
                return instance;
            }
        }
        public InitData() { }
        #endregion

        /// <summary>
        /// Static, so SaveTableMaster calls are serialized across every instance, not just the
        /// shared one.
        /// </summary>
        private static object objSave = new object();
        /// <summary>
        /// IDNo ends up as the first entry, in the dictionary's enumeration order, of the last row
        /// that SaveTableData returns. If no rows come back, IDNo keeps the caller's value. For
        /// example, returned rows {ID=5} and {ID=6} leave IDNo as "6".
        /// </summary>
        public void SaveTableMaster(string tableName, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, string Token, ref string IDNo, ref SolreraMessage errorMessage)
        {
            lock (objSave)
            {
                IEnumerable<Dictionary<string, object>> resultData = InsertData.Instance.SaveTableData(tableName, data, action, forceAction, simulate, Token, ref errorMessage);
                foreach (var vResult in resultData)
                {
                    KeyValuePair<string, object> model = vResult.ElementAt(0);
                    IDNo = model.Value.ToString();
                }
            }
        }

        private static object saveDoc = new object();
        /// <summary>
        /// Passes straight through to SysCore.SaveDocument under the saveDoc lock. docNo and
        /// errorMessage carry back whatever that call writes.
        /// </summary>
        public void SaveTableDoc(string transType, string docType, List<Dictionary<string, object>> header, List<Dictionary<string, object>> detail, ActionSave action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage)
        {
            lock (saveDoc)
            {
                SysCore.Instance.SaveDocument(transType, docType, header, detail, action, forceAction, simulate, Token, ref docNo, ref errorMessage);
            }
        }

        /// <summary>
        /// Blank header or detail text yields an empty list without calling the deserializer. The
        /// action text must be an integer such as "1"; non-numeric text makes Convert.ToInt32
        /// throw. A blank action only sets errorMessage and saves nothing.
        /// </summary>
        public void SaveTableDocument(string transType, string docType, string header, string detail, string action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage)
        {
            ActionSave _Action = ActionSave.NoAction;
            List<Dictionary<string, object>> headerDictionary = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> detailDictionary = new List<Dictionary<string, object>>();

            if (!string.IsNullOrEmpty(header))
            {
                headerDictionary = ServiceDictionary.Instance.DeserializeDictionary(header).ToList();
            }
            if (!string.IsNullOrEmpty(detail))
            {
                detailDictionary = ServiceDictionary.Instance.DeserializeDictionary(detail).ToList();
            }

            if (!string.IsNullOrWhiteSpace(action))
            {
                _Action = (ActionSave)Convert.ToInt32(action);
                SaveTableDoc(transType, docType, headerDictionary, detailDictionary, _Action, forceAction, simulate, Token, ref docNo, ref errorMessage);
            }
            else
            {
                errorMessage.type = MessageType.Error;
                errorMessage.text = "Action not assign";
            }
        }

        /// <summary>
        /// Maintains the company's accounting period control row in PTRACCCONTROL (the open
        /// FiscalYear and FiscalPeriod and their Status, which mass posting checks) as the action
        /// number says: 1 adds it, 2 changes it, 3 removes it, 4 adds or changes it.
        /// </summary>
        public void AccountingPeriodControl(string company, string period, string year, string action, string status, string Token, ref SolreraMessage errorMessage)
        {
            // The check comes before the row is built, so a blank action touches no table.
            if (string.IsNullOrWhiteSpace(action))
            {
                errorMessage.type = MessageType.Error;
                errorMessage.text = "Action not assign";
                return;
            }
            var row = new Dictionary<string, object>
            {
                { "CompanyID", company }, { "FiscalYear", year }, { "FiscalPeriod", period }, { "Status", status }
            };
            // IDNo only receives SaveTableMaster's output, and the returned key is discarded.
            string IDNo = string.Empty;
            // forceAction and simulate are fixed to false, so period control changes are never
            // simulated.
            SaveTableMaster("PTRACCCONTROL", new List<Dictionary<string, object>> { row }, (ActionSave)Convert.ToInt32(action), false, false, Token, ref IDNo, ref errorMessage);
        }

        private static object objIDSeq = new object();
        /// <summary>
        /// Returns the highest SeqID among the rows of tableName whose keyField equals keyValue, or
        /// 0 when no row or an empty SeqID comes back. For example, matching rows with SeqID 1, 2
        /// and 4 return 4. The objIDSeq lock keeps concurrent calls within this process from
        /// reading at the same time.
        /// </summary>
        public int GetLastIDSequence(string tableName, string keyField, string keyValue)
        {
            lock (objIDSeq)
            {
                int result = 0;

                IDatabase Database;
                List<WhereClause> WhereClauses;
                List<string> Fields;

                // A new database handle is created on each call.
                Database = DatabaseFactory.Create();

                WhereClauses = new List<WhereClause>
                {
                    new WhereClause()
                    {
                        FieldName = keyField,
                        Operator = WhereClauseOperator.EqualTo,
                        TargetValue = keyValue
                    }
                };

                Fields = new List<string>();
                // The field is a raw select expression aliased SeqID, so the result row can be
                // read under that key.
                Fields.Add("MAX(SeqID) AS SeqID");

                var maxData = Database.GetData(tableName, Fields, WhereClauses).FirstOrDefault();

                if (maxData != null)
                {
                    // An empty SeqID text leaves result at 0 instead of reaching Convert.ToInt32.
                    if (!string.IsNullOrWhiteSpace(maxData["SeqID"].ToString()))
                    {
                        result = Convert.ToInt32(maxData["SeqID"].ToString());
                    }
                }
                return result;
            }
        }

        public RefDoc GetReferenceDoc(string transType, string docType, string transTypeRef, string docTypeRef, string docNo)
        {
            return SysCore.Instance.GetReferenceDoc(transType, docType, transTypeRef, docTypeRef, docNo);
        }

        /// <summary>
        /// Same as GetReferenceDoc, but it also hands tableItem to SysCore.
        /// </summary>
        public RefDoc GetReferenceDocNew(string transType, string docType, string transTypeRef, string docTypeRef, string docNo, string tableItem)
        {
            return SysCore.Instance.GetReferenceDocNew(transType, docType, transTypeRef, docTypeRef, docNo, tableItem);
        }

        /// <summary>
        /// Delegates to SysCore without taking any of this class's locks, unlike the save methods.
        /// </summary>
        public void GenerateDoc(string transType, string docType, string docStatus, string transTypeRef, string docTypeRef, string docNo, string Token)
        {
            SysCore.Instance.GenerateDoc(transType, docType, docStatus, transTypeRef, docTypeRef, docNo, Token);
        }

        /// <summary>
        /// Only DocNo and DocType are read from each input header; every other field comes from the
        /// row stored in tabelName under that DocNo. Logged status is "1" when the checks pass and
        /// the save returns no message text, "2" when the period or status rule rejects the
        /// document, and "0" for an unknown DocNo or a save that reports text.
        /// </summary>
        public void SaveMassPosting(string tabelName, string transType, string header, string detail, string action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage)
        {
            IDatabase database = DatabaseFactory.Create();
            ActionSave _Action = ActionSave.NoAction;
            // logMessage only collects the results of the log calls and is never copied into
            // errorMessage.
            SolreraMessage logMessage = new SolreraMessage();
            string docType = string.Empty;
            string headerDocNo = string.Empty;
            // "1" is the default for a passing document; it and errLog are reset at the top of
            // each iteration so one header's outcome does not carry into the next.
            string statusLog = "1";
            string errLog = string.Empty;

            List<Dictionary<string, object>> headerDictionary = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> detailDictionary = new List<Dictionary<string, object>>();

            if (!string.IsNullOrEmpty(header))
            {
                headerDictionary = ServiceDictionary.Instance.DeserializeDictionary(header).ToList();
            }
            if (!string.IsNullOrEmpty(detail))
            {
                detailDictionary = ServiceDictionary.Instance.DeserializeDictionary(detail).ToList();
            }

            if (!string.IsNullOrWhiteSpace(action))
            {
                _Action = (ActionSave)Convert.ToInt32(action);

                int runId = 0;
                // runId is set by the header log call. The same value links every detail log
                // entry and the final UpdateHeader to this run.
                SysCore.Instance.SaveHeaderLogPosting(tabelName, "Started", Token, ref runId, ref logMessage);

                foreach (var dictHeader in headerDictionary)
                {
                    var dictParamHeader = new Dictionary<string, object>();
                    // Holds just this header, so each SaveTableDoc call saves one document.
                    List<Dictionary<string, object>> dictHeaderFinish = new List<Dictionary<string, object>>();
                    statusLog = "1";
                    errLog = string.Empty;

                    //Get Header Data
                    headerDocNo = dictHeader["DocNo"].ToString();

                    List<WhereClause> where = new List<WhereClause>();
                    where.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.EqualTo,
                        TargetValue = headerDocNo
                    });
                    // The stored row, not the input header, is what gets checked and saved.
                    dictParamHeader = database.GetData(tabelName, where).FirstOrDefault();
                    docType = dictHeader["DocType"].ToString();
                    // A DocNo with no stored row gets a "0" log entry and the batch goes on.
                    if (dictParamHeader == null)
                    {
                        SysCore.Instance.SaveDetailLogPosting(headerDocNo, docType, "0", GetMessage.GetMessageWithParam("000005", "EN", "Unknown document " + headerDocNo).text, ref runId, ref logMessage);
                        continue;
                    }
                    // Only the first six characters of PostingDate are compared with FiscalYear
                    // followed by FiscalPeriod. The two must line up in width, e.g. a four-digit
                    // year with a two-digit period. A PostingDate shorter than six characters is
                    // outside the period.
                    string date = dictParamHeader["PostingDate"].ToString();

                    where.Clear();
                    where.Add(new WhereClause()
                    {
                        FieldName = "CompanyID",
                        Operator = WhereClauseOperator.EqualTo,
                        TargetValue = dictParamHeader["CompanyID"].ToString()
                    });

                    // The accounting control row is looked up by the document's CompanyID. Only
                    // the first matching row is used; a company without one has no open period.
                    var fiscal = database.GetData("PTRACCCONTROL", where).FirstOrDefault();
                    // With no control row, year and period are null and concatenate to an empty
                    // string. No six-character prefix equals that, so every document fails the
                    // period check.
                    string fiscalYear = fiscal?["FiscalYear"].ToString();
                    string fiscalPeriod = fiscal?["FiscalPeriod"].ToString();
                    // The period check runs first, so a document outside the open period is logged
                    // with CYRORIO09 even if the status would also reject it.
                    string fiscalStatus = fiscal?["Status"].ToString();

                    //Check Rule Periode Akuntansi
                    if (date.Length < 6 || date.Substring(0, 6) != fiscalYear + fiscalPeriod)
                    {
                        where.Clear();
                        where.Add(new WhereClause()
                        {
                            FieldName = "MessageId",
                            Operator = WhereClauseOperator.EqualTo,
                            TargetValue = "CYRORIO09"
                        });
                        where.Add(new WhereClause()
                        {
                            FieldName = "LangId",
                            Operator = WhereClauseOperator.EqualTo,
                            TargetValue = "EN"
                        });

                        // The English text of message CYRORIO09 becomes the log entry's error text.
                        var getMsg = database.GetData("SMESSAGECATALOG", where).FirstOrDefault();

                        // A rejected document is logged with "2" and is not saved.
                        statusLog = "2";
                        errLog = getMsg["Message"].ToString();
                    }
                    //Check Rule Status Financial
                    else if (fiscalStatus == "R" || fiscalStatus == "C1" || fiscalStatus == "F")
                    {
                        where.Clear();
                        where.Add(new WhereClause()
                        {
                            FieldName = "MessageId",
                            Operator = WhereClauseOperator.EqualTo,
                            TargetValue = "CYRORIO13"
                        });
                        where.Add(new WhereClause()
                        {
                            FieldName = "LangId",
                            Operator = WhereClauseOperator.EqualTo,
                            TargetValue = "EN"
                        });

                        // The English text of message CYRORIO13 is logged when the control status is
                        // R, C1 or F.
                        var getMsg = database.GetData("SMESSAGECATALOG", where).FirstOrDefault();

                        // As with the period rule, the document is logged with "2" and skipped.
                        statusLog = "2";
                        errLog = getMsg["Message"].ToString();
                    }
                    else
                    {
                        // The stored row is saved with DocStatus set to "9".
                        dictParamHeader["DocStatus"] = "9";
                        dictHeaderFinish.Add(dictParamHeader);

                        // Every header in the batch is saved with the same detail list.
                        // docNo is shared by reference across the whole loop; each save reports
                        // into its own message, and a failed one is passed on in errorMessage.
                        SolreraMessage saveMessage = new SolreraMessage();
                        SaveTableDoc(transType, docType, dictHeaderFinish, detailDictionary, _Action, forceAction, simulate, Token, ref docNo, ref saveMessage);
                        // Any non-blank text in the save's message marks this entry "0" with that
                        // text.
                        if (!string.IsNullOrWhiteSpace(saveMessage.text))
                        {
                            statusLog = "0";
                            errLog = saveMessage.text;
                            // errorMessage holds only the most recent failing save's message;
                            // later successful saves do not clear it.
                            errorMessage = saveMessage;
                        }
                    }

                    // Every header found in tabelName gets exactly one detail entry, with the
                    // status and text left by whichever branch ran.
                    SysCore.Instance.SaveDetailLogPosting(headerDocNo, docType, statusLog, errLog, ref runId, ref logMessage);
                }

                // Runs after the loop even when some documents failed, so the run is always marked
                // Finish. An empty header list still logs both Started and Finish.
                SysCore.Instance.UpdateHeader(runId, "Finish", ref logMessage);
            }
            else
            {
                // With a blank action no log run is started at all.
                errorMessage.type = MessageType.Error;
                errorMessage.text = "Action not assign";
            }
        }
    }
}

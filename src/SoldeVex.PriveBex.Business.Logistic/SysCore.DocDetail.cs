using SoldeVex.PriveBex.Core.Application;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Implementation.CYRORIO.Material;
using SoldeVex.PriveBex.Implementation.CYRORIO.Purchase;
using SoldeVex.PriveBex.Implementation.CYRORIO.Sales;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;
using SoldeVex.PriveBex.Service.Data.Contract.Lines;
using SoldeVex.PriveBex.Service.Data.Contract.POStandardize;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using System.Security.Cryptography.X509Certificates;
using SoldeVex.PriveBex.Core.Application.Constanta;
using SoldeVex.PriveBex.Service.Business.Universal;
using SoldeVex.PriveBex.Service.Data.Contract;
using SoldeVex.PriveBex.Core.Exsception;


using SoldeVex.PriveBex.Common.IoT;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Audit;

namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        /// <summary>
        /// Writes detail rows to every table listed in PCMBSTRANSLIST for this transType and
        /// docType. Deletes go first, then inserts, then updates, each through SaveNonCommit, so
        /// nothing here commits.
        /// </summary>
        public void SaveDocDetail(string transType, IEnumerable<Dictionary<string, object>> detail, UserData user, string Token, string docNo, string docType)
        {
            var wheresTrans = new List<WhereClause>();
            wheresTrans.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            wheresTrans.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
            var transList = db.GetData("PCMBSTRANSLIST", wheresTrans);

            Dictionary<string, object> detailRow = new Dictionary<string, object>();

            List<VDataCollection> details = detail.SelectMany(items => items, (items, item) => new VDataCollection
            {
                Key = item.Key,
                Value = item.Value
            }).ToList();

            // With no detail entries, nothing is written, not even deletes.
            if (details.Count > 0)
            {
                foreach (Dictionary<string, object> dict in transList)
                {
                    string tblItem = dict["TableName"].ToString();
                    var rows = new List<Dictionary<string, object>>();
                    var rowsAdd = new List<Dictionary<string, object>>();
                    var rowsRemove = new List<Dictionary<string, object>>();
                    var rowsUpdate = new List<Dictionary<string, object>>();

                    var table = new SolreraDataTable(this.db, tblItem);
                    table.FieldStructure = db.GetTableStructure(tblItem).ToList();

                    // Rows keyed by a table that is not in transList are never saved.
                    List<VDataCollection> detailItems = details.Where(dtl => dtl.Key == tblItem).ToList();
                    foreach (VDataCollection item in detailItems)
                    {
                        detailRow = (Dictionary<string, object>)item.Value;
                        rows.Add(detailRow);
                    }

                    wheresTrans.Clear();
                    wheresTrans.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    var existingRows = db.GetData(tblItem, wheresTrans);
                    int filledDocNoCount = rows.Count(a => a["DocNo"].ToString() != "");

                    int newItemCount = 0;
                    // Every row needs non-null FlagCrud and DocNo values, or the lookups here and
                    // above throw. Rows whose FlagCrud is not I, U or D are skipped.
                    List<Dictionary<string, object>> rowsInsert = rows.Where(a => a["FlagCrud"].ToString() == "I").ToList();
                    foreach (Dictionary<string, object> rowNew in rowsInsert)
                    {
                        // Only insert rows that carry both keys and have a blank DocNo are
                        // numbered. Rows that already have a DocNo are inserted with their own
                        // DocItemID.
                        if (rowNew.ContainsKey("DocNo") && rowNew.ContainsKey("DocItemID"))
                            if (string.IsNullOrWhiteSpace(rowNew["DocNo"].ToString()))
                            {
                                newItemCount++;
                                // The new rows are not saved yet, so this lookup returns the same
                                // value on each pass. Adding the running count keeps the IDs
                                // consecutive: if the last stored ID is 5, three new rows get 6, 7
                                // and 8.
                                int lastDocItemID = GetLastDocItemID(tblItem, docNo);
                                rowNew["DocNo"] = docNo;
                                rowNew["DocItemID"] = lastDocItemID + newItemCount;
                            }

                        rowsAdd.Add(rowNew);
                    }

                    rowsUpdate.AddRange(rows.Where(a => a["FlagCrud"].ToString() == "U").ToList());

                    rowsRemove.AddRange(rows.Where(a => a["FlagCrud"].ToString() == "D").ToList());

                    // One table object takes all three batches. Each batch clears the other row
                    // lists first, so each SaveNonCommit sees only one kind of change. The copies
                    // made by ToList are what get cleared, not the local lists.
                    if (rowsRemove.Count > 0)
                    {
                        if (table.DeleteDataRows != null)
                            table.DeleteDataRows.Clear();

                        if (table.UpdateDataRows != null)
                            table.UpdateDataRows.Clear();

                        if (table.NewDataRows != null)
                            table.NewDataRows.Clear();

                        table.DeleteDataRows = rowsRemove.ToList();

                        table.SaveNonCommit(Token);
                    }

                    if (rowsAdd.Count > 0)
                    {
                        foreach (Dictionary<string, object> item in rowsAdd)
                        {
                            var dicts = item;

                            // Audit fields are set only when the row already has the key. Inserts
                            // stamp both Create and Change fields with local time. Updates stamp
                            // only the Change fields.
                            if (dicts.ContainsKey("CreateBy"))
                                dicts["CreateBy"] = user.UserName;

                            if (dicts.ContainsKey("CreateDate"))
                                dicts["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                            if (dicts.ContainsKey("ChangeBy"))
                                dicts["ChangeBy"] = user.UserName;

                            if (dicts.ContainsKey("ChangeDate"))
                                dicts["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                            // IsAllocated becomes "1" only when ItemStatus is "1" or "2". It
                            // becomes "0" otherwise, including when ItemStatus is absent.
                            if (dicts.ContainsKey("IsAllocated"))
                            {
                                string statusItem = string.Empty;

                                if (dicts.ContainsKey("ItemStatus"))
                                    statusItem = dicts["ItemStatus"].ToString();

                                if (statusItem == "1" || statusItem == "2")
                                    dicts["IsAllocated"] = "1";
                                else
                                    dicts["IsAllocated"] = "0";
                            }
                        }

                        if (table.DeleteDataRows != null)
                            table.DeleteDataRows.Clear();

                        if (table.UpdateDataRows != null)
                            table.UpdateDataRows.Clear();

                        if (table.NewDataRows != null)
                            table.NewDataRows.Clear();

                        table.NewDataRows = rowsAdd.ToList();

                        table.SaveNonCommit(Token);
                    }

                    if (rowsUpdate.Count > 0)
                    {
                        foreach (Dictionary<string, object> item in rowsUpdate)
                        {
                            var dicts = item;

                            if (dicts.ContainsKey("ChangeBy"))
                                dicts["ChangeBy"] = user.UserName;

                            if (dicts.ContainsKey("ChangeDate"))
                                dicts["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                            if (dicts.ContainsKey("IsAllocated"))
                            {
                                string statusItem = string.Empty;

                                if (dicts.ContainsKey("ItemStatus"))
                                    statusItem = dicts["ItemStatus"].ToString();

                                if (statusItem == "1" || statusItem == "2")
                                    dicts["IsAllocated"] = "1";
                                else
                                    dicts["IsAllocated"] = "0";
                            }
                        }

                        if (table.DeleteDataRows != null)
                            table.DeleteDataRows.Clear();

                        if (table.UpdateDataRows != null)
                            table.UpdateDataRows.Clear();

                        if (table.NewDataRows != null)
                            table.NewDataRows.Clear();

                        table.UpdateDataRows = rowsUpdate.ToList();

                        table.SaveNonCommit(Token);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the full overload, with "Web" passed as the final argument.
        /// </summary>
        public void SaveDocument(string transType, string docType,
            IEnumerable<Dictionary<string, object>> header,
            IEnumerable<Dictionary<string, object>> detail, ActionSave action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage)
        {
            SaveDocument(transType, docType, header, detail, action, forceAction, simulate, Token, ref docNo, ref errorMessage, "Web");
        }
    }
}

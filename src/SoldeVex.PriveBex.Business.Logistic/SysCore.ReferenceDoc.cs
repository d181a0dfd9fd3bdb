/*
 * Builds a prefilled header and item list for a new document from an existing reference document,
 * driven by configuration tables. GetReferenceDoc first resolves the header and item tables for
 * both transaction types. It then reads the reference header row and its item rows, using filters
 * that depend on the transaction and document type pair. Field mappings from PCMBSDOCREFITEM copy
 * reference values into the result header and into one new dictionary per item row. Some type
 * pairs add computed fields: remaining journal amounts, invoice totals with tax adjustment lines,
 * or leftover quantities. All reads go through the shared db object and one reused clauses list.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Data.Core;
namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        /// <summary>
        /// Returns a RefDoc whose Header and Items start empty and are filled only from rows found.
        /// transType and docType describe the document being created, transTypeRef and docTypeRef
        /// the referenced one, and docNo identifies the referenced document. Every query reuses the
        /// single clauses list, so each block clears it before adding its own filters. Except on
        /// the PROD/SORD path, the header always receives TransTypeRef and TotSalesRef even when
        /// nothing else matches.
        /// </summary>
        public RefDoc GetReferenceDoc(string transType, string docType, string transTypeRef, string docTypeRef, string docNo)
        {
            // Table names resolved below: tableName is the target header table, tablenameRef the
            // reference header table, tablenameItem the target item table with Sequence "1", and
            // tablenameItemRef the reference item table. Each stays empty when no configuration
            // row is found.
            string tableName = string.Empty;
            string tablenameRef = string.Empty;
            string tablenameItem = string.Empty;
            string tablenameItemRef = string.Empty;
            // totSalesRef is the NetAmount sum of the referenced sales or purchase items, and is
            // set only for FIN against SLS or PUR. totInvRef is a running sum of Amount over item
            // rows with Status "1", and balanceRef is their difference. All three stay 0 for other
            // pairs.
            decimal totSalesRef = 0;
            decimal totInvRef = 0;
            decimal balanceRef = 0;
            // taxtype is read from the first referenced sales or purchase item and picks the tax
            // adjustment mode later. It stays empty for every other pair, so no adjustment is made
            // for them.
            string taxtype = "";

            RefDoc result = new RefDoc() { Header = new Dictionary<string, object>(), Items = new List<Dictionary<string, object>>() };
            // dt holds the single reference header row and dtItem the reference item rows. Both
            // start empty, so the later ContainsKey checks and foreach loops do nothing when no
            // data is found.
            Dictionary<string, object> dt = new Dictionary<string, object>();
            List<Dictionary<string, object>> dtItem = new List<Dictionary<string, object>>();
            List<WhereClause> clauses = new List<WhereClause>();
            clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            // Only the first matching configuration row is used. If several rows share a
            // TransType, which one wins depends on the order GetData returns them.
            var headerTransType = db.GetData("PCMBSTRANSHEADER", clauses).FirstOrDefault();
            if (headerTransType != null)
            {
                tableName = headerTransType["TableName"].ToString();
            }

            clauses.Clear();
            clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            // The reference header table is resolved the same way, from transTypeRef.
            var headerTransTypeReff = db.GetData("PCMBSTRANSHEADER", clauses).FirstOrDefault();
            if (headerTransTypeReff != null)
            {
                tablenameRef = headerTransTypeReff["TableName"].ToString();
            }

            clauses.Clear();
            clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            // The target item table is taken only from the list entry with Sequence "1"; other
            // sequences of the target type are ignored.
            clauses.Add(new WhereClause() { FieldName = "Sequence", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
            var ListTransType = db.GetData("PCMBSTRANSLIST", clauses).FirstOrDefault();
            if (ListTransType != null)
            {
                tablenameItem = ListTransType["TableName"].ToString();
            }

            clauses.Clear();
            clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });

            // Every list table of the reference type is tested against PCMBSDOCREFITEM for this
            // docType/docTypeRef pair. The loop does not stop on a match, so when several tables
            // qualify, tablenameItemRef ends up as the last one returned.
            var refListTables = db.GetData("PCMBSTRANSLIST", clauses);
            foreach (var items in refListTables)
            {
                //tableitemref
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                // This test matches on DocType, DocTypeRef and TableItemRef only, without the
                // TransType columns used by the later mapping queries.
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = items["TableName"].ToString() });

                var HeaderTableItemRef = db.GetData("PCMBSDOCREFITEM", clauses).FirstOrDefault();
                if (HeaderTableItemRef != null)
                {
                    tablenameItemRef = items["TableName"].ToString();
                }
            }



            // The header query runs only when a reference header table is configured. The ?? keeps
            // the empty dictionary when no row has this DocNo and DocType, so the header mapping
            // below finds no keys instead of failing.
            if (!string.IsNullOrWhiteSpace(tablenameRef))
            {
                //get data header reference
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                dt = db.GetData(tablenameRef, clauses).FirstOrDefault() ?? dt;
            }

            // Item rows are fetched only when a reference item table was found. The else-if chain
            // is checked in order and the first match wins, so FIN pairs are decided by transType
            // before any docType pair is tried. For example, docType RCSP with docTypeRef PO takes
            // the ItemStatus "1" branch before the PRD branch is reached.
            if (!string.IsNullOrWhiteSpace(tablenameItemRef))
            {
                //get data item reference
                if (transType == "FIN" && transTypeRef == "FIN")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // For FIN against FIN, reference lines whose ItemStatus is already "2" are
                    // left out.
                    clauses.Add(new WhereClause() { FieldName = "ItemStatus", Operator = WhereClauseOperator.NotEqual, TargetValue = "2" });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                }
                else if (transType == "FIN" && transTypeRef == "SLS")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();

                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // The NetAmount total and TaxType come from PTRSALESITEMS by DocNo, separately
                    // from the reference item table loaded just before. For example, NetAmount
                    // rows of 3000 and 2000 give totSalesRef 5000. Convert.ToDecimal on the string
                    // form follows the current culture's number format.
                    var invItems = db.GetData("PTRSALESITEMS", clauses).ToList();
                    if (invItems.Count > 0)
                    {
                        taxtype = invItems.FirstOrDefault()["TaxType"].ToString();
                    }
                    totSalesRef = invItems.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (transType == "FIN" && transTypeRef == "PUR")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();

                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // Same as the sales case, but totals and TaxType are read from PTRPURCHITEM.
                    // The result still goes into totSalesRef, so both cases share the header and
                    // balance logic below.
                    var invItems = db.GetData("PTRPURCHITEM", clauses).ToList();
                    if (invItems.Count > 0)
                    {
                        taxtype = invItems.FirstOrDefault()["TaxType"].ToString();
                    }
                    totSalesRef = invItems.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (docType == "GICU" && docTypeRef == "SORD")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    clauses.Add(new WhereClause() { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                }
                else if (docType == "GINT" && docTypeRef == "SORD")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // Only rows in warehouse "0001" with QtyPurchase equal to "0" are loaded here.
                    // The GINT/SORD item loop later looks up rows of the same DocNo with
                    // QtyPurchase not equal to "0" to work out remaining quantities.
                    clauses.Add(new WhereClause() { FieldName = "Warehouse", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                    clauses.Add(new WhereClause() { FieldName = "QtyPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                }
                else if (docType == "RCSP" && docTypeRef == "PO")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    clauses.Add(new WhereClause() { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                }
                else if (docType == "PO" && docTypeRef == "SORD")
                {
                    // Items are loaded only when the resolved reference item table is
                    // PTRALLOCATION; otherwise dtItem stays empty and no item lines are produced.
                    // The PROD/SORD branch below uses the same kind of filters with
                    // IsProductionPurchase "0001" instead of "0002".
                    if (tablenameItemRef == "PTRALLOCATION")
                    {
                        clauses.Clear();
                        clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        clauses.Add(new WhereClause() { FieldName = "IsProductionPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0002" });
                        clauses.Add(new WhereClause() { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                        dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                    }
                }
                else if (docType == "PROD" && docTypeRef == "SORD")
                {
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    clauses.Add(new WhereClause() { FieldName = "IsProductionPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                    clauses.Add(new WhereClause() { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                }
                else if (docType == "RCSP" && transTypeRef == "PRD")
                {
                    // Items are loaded only when the reference item table is PTRPRODUCTIONITEM,
                    // restricted to Status "1" and FlowType "RCPT". Any other table leaves dtItem
                    // empty.
                    if (tablenameItemRef == "PTRPRODUCTIONITEM")
                    {
                        clauses.Clear();
                        clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        clauses.Add(new WhereClause() { FieldName = "Status", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                        clauses.Add(new WhereClause() { FieldName = "FlowType", Operator = WhereClauseOperator.Equal, TargetValue = "RCPT" });
                        dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                    }
                }
                else
                {
                    //get data item reference
                    clauses.Clear();
                    // Any pair not listed above takes every reference item row of docNo without
                    // further filtering.
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dtItem = db.GetData(tablenameItemRef, clauses).ToList();
                }
            }

            // For PROD against SORD, the header mapping is matched without a TableItemRef filter.
            // Two target fields come from the first item row instead of the header: MaterialID
            // from the same column and Quantity from StockAllocation. Both reads expect dtItem to
            // hold at least one row.
            if (docType == "PROD" && docTypeRef == "SORD")
            {
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableName });

                var ListInfo = db.GetData("PCMBSDOCREFITEM", clauses);

                foreach (var mItem in ListInfo)
                {
                    var item = mItem;
                    string columnItem = item["ItemField"].ToString();
                    string columnItemRef = item["ItemFieldRef"].ToString();

                    if (columnItem == "MaterialID")
                    {
                        result.Header[columnItem] = dtItem.FirstOrDefault()[columnItem].ToString();
                    }
                    else if (columnItem == "Quantity")
                    {
                        result.Header[columnItem] = dtItem.FirstOrDefault()["StockAllocation"].ToString();
                    }
                    else if (dt.ContainsKey(columnItemRef))
                    {
                        // Other mapped fields are copied only when the reference header row has
                        // the source column; mapping rows pointing at missing columns are skipped.
                        // Values are stored as strings.
                        result.Header[columnItem] = dt[columnItemRef].ToString();
                    }
                }
            }
            else
            {
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
                // Header mappings are matched on the header tables, tableName and tablenameRef,
                // while the item mappings below are matched on the item tables.
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tablenameRef });

                var ListInfo = db.GetData("PCMBSDOCREFITEM", clauses);

                foreach (var mItem in ListInfo)
                {
                    var item = mItem;
                    string columnItem = item["ItemField"].ToString();
                    string columnItemRef = item["ItemFieldRef"].ToString();

                    // Because dt is empty when no header row was found, no mapped field is set in
                    // that case. The indexer lets a later mapping row for the same ItemField
                    // overwrite an earlier one.
                    if (dt.ContainsKey(columnItemRef))
                    {
                        result.Header[columnItem] = dt[columnItemRef].ToString();
                    }
                }

                // These two keys are set after the mapping loop, so they replace any mapped field
                // of the same name. TotSalesRef is stored as a decimal, unlike the string values
                // from the mapping. TotInvoiceRef and BalanceRef are added later, inside the item
                // loop, for the SLS and PUR pairs.
                result.Header["TransTypeRef"] = transTypeRef;
                result.Header["TotSalesRef"] = totSalesRef;
            }

            // FIN against FIN, SLS or PUR builds one line per reference item row, plus a tax
            // adjustment line in some SLS/PUR cases. The item mappings are looked up by the item
            // tables resolved earlier.
            if (transType == "FIN" && (transTypeRef == "FIN" || transTypeRef == "SLS" || transTypeRef == "PUR"))
            {
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItem });
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItemRef });

                var ListInfoItem = db.GetData("PCMBSDOCREFITEM", clauses);

                // Each source line is appended after its tax adjustment line, with the computed
                // amounts and accounts.
                foreach (var row in dtItem)
                {
                    var item = row;

                    var itemnew = new Dictionary<string, object>();

                    foreach (var mItem in ListInfoItem)
                    {
                        var itemDoc = mItem;
                        string columnItem = itemDoc["ItemField"].ToString();
                        string columnItemRef = itemDoc["ItemFieldRef"].ToString();

                        if (item.ContainsKey(columnItemRef))
                        {
                            // Add is used instead of the indexer, so two mapping rows with the
                            // same ItemField make Add throw ArgumentException. Values are copied
                            // as strings.
                            itemnew.Add(columnItem, item[columnItemRef].ToString());
                        }
                    }

                    // DocNo and DocItemID are blanked after the mapping so values copied from the
                    // reference row are not carried into the new line. The link back is kept in
                    // DocItemRef, which is set just before the line is added.
                    itemnew["DocNo"] = "";
                    itemnew["DocItemID"] = "";

                    if (transType == "FIN" && transTypeRef == "FIN")
                    {
                        // These keys are read with the indexer, so the FIN/FIN mapping must
                        // produce ItemStatus, RefDocID, DocItemRef, AmountDebet and AmountCredit,
                        // or a KeyNotFoundException is thrown. Blank amounts count as 0.
                        string itemstat = itemnew["ItemStatus"].ToString();
                        string refdocid = itemnew["RefDocID"].ToString();
                        string refitemid = itemnew["DocItemRef"].ToString();

                        //for FIN and then reference by AUDT-ACCR
                        decimal histdebet = 0;
                        decimal histcredit = 0;
                        decimal debetaval = 0;
                        decimal creditaval = 0;

                        debetaval = !string.IsNullOrWhiteSpace(itemnew["AmountDebet"].ToString()) ? Convert.ToDecimal(itemnew["AmountDebet"].ToString()) : 0;
                        creditaval = !string.IsNullOrWhiteSpace(itemnew["AmountCredit"].ToString()) ? Convert.ToDecimal(itemnew["AmountCredit"].ToString()) : 0;

                        // For lines with ItemStatus "1", all rows of the reference item table with
                        // the same RefDocID and DocItemRef are summed to find how much has been
                        // booked so far. Only a side whose counterpart is zero is reduced by that
                        // history.
                        if (itemstat == "1")
                        {
                            clauses.Clear();
                            clauses.Add(new WhereClause() { FieldName = "RefDocID", Operator = WhereClauseOperator.Equal, TargetValue = refdocid });
                            clauses.Add(new WhereClause() { FieldName = "DocItemRef", Operator = WhereClauseOperator.Equal, TargetValue = refitemid });
                            var dtItemJournal = db.GetData(tablenameItemRef, clauses);

                            if (dtItemJournal != null)
                            {
                                foreach (var journalRow in dtItemJournal)
                                {
                                    histdebet += !string.IsNullOrWhiteSpace(journalRow["AmountDebet"].ToString()) ? Convert.ToDecimal(journalRow["AmountDebet"].ToString()) : 0;
                                    histcredit += !string.IsNullOrWhiteSpace(journalRow["AmountCredit"].ToString()) ? Convert.ToDecimal(journalRow["AmountCredit"].ToString()) : 0;
                                }

                                // For example, AmountCredit 500 and AmountDebet 0 with history
                                // credits of 200 and 100 give AmountCredit 200. If the history
                                // exceeded 500, the mapped value would be left unchanged. The
                                // company-currency column receives the same remainder, replacing
                                // whatever was mapped there.
                                if (debetaval == 0)
                                {
                                    if (histcredit <= creditaval)
                                    {
                                        decimal rescredit = creditaval - histcredit;
                                        itemnew["AmountCredit"] = rescredit;
                                        itemnew["AmountCreditCompCurr"] = rescredit;
                                    }
                                }

                                if (creditaval == 0)
                                {
                                    if (histdebet <= debetaval)
                                    {
                                        decimal resdebet = debetaval - histdebet;
                                        itemnew["AmountDebet"] = resdebet;
                                        itemnew["AmountDebetCompCurr"] = resdebet;
                                    }
                                }
                            }


                        }
                        // Every FIN/FIN output line is marked ItemStatus "2" and RefType "01",
                        // whatever its source status.
                        itemnew["ItemStatus"] = "2";
                        itemnew["RefType"] = "01";
                    }
                    else if (transType == "FIN" && (transTypeRef == "SLS" || transTypeRef == "PUR"))
                    {
                        // totInvRef grows across the row loop and the header is rewritten on each
                        // iteration, so after the loop TotInvoiceRef and BalanceRef reflect all
                        // rows. For example, totSalesRef 5000 and two Status "1" rows with Amount
                        // 1200 and 800 give TotInvoiceRef 2000 and BalanceRef 3000. Rows with
                        // another Status add nothing.
                        if (item["Status"].ToString() == "1")
                        {
                            totInvRef += !string.IsNullOrWhiteSpace(item["Amount"].ToString()) ? Convert.ToDecimal(item["Amount"].ToString()) : 0;
                        }

                        balanceRef = totSalesRef - totInvRef;
                        result.Header["TotInvoiceRef"] = totInvRef;
                        result.Header["BalanceRef"] = balanceRef;
                        //for FIN and then reference by INVOI
                        clauses.Clear();
                        // The empty clause list reads the whole default account table again on
                        // every row. The first row flagged TAX supplies the adjustment account and
                        // the first row with any other flag supplies the main line's account. Both
                        // are indexed directly below, so each must exist.
                        var defaultaccountref = db.GetData("PCMFILODEFAULTACCREF", clauses).ToList();
                        var dtDefAccRefTax = defaultaccountref.Where(a => a["Flag"].ToString() == "TAX").FirstOrDefault();
                        var dtDefAccRef = defaultaccountref.Where(a => a["Flag"].ToString() != "TAX").FirstOrDefault();
                        decimal reftaxnetamount = 0;
                        decimal totalAmountRef = 0;
                        totalAmountRef = !string.IsNullOrWhiteSpace(item["Amount"].ToString()) ? Convert.ToDecimal(item["Amount"].ToString()) : 0;

                        Dictionary<string, object> itemadj = new Dictionary<string, object>();// karena ini buat item adjustment, maka harus new item
                        itemadj["DocNo"] = "";
                        itemadj["DocItemID"] = "";
                        itemadj["ItemStatus"] = "0";
                        itemadj["RefType"] = "01";
                        // The adjustment line points back to the referenced document and item
                        // through RefDocID and DocItemRef, and records the reference trans type
                        // and doc type.
                        itemadj["RefDocID"] = docNo;
                        itemadj["DocItemRef"] = item["DocItemID"].ToString();
                        itemadj["RefDocTr"] = transTypeRef;
                        itemadj["RefDocTy"] = docTypeRef;

                        string amntActDebit = string.Empty;
                        string amntCompDebit = string.Empty;
                        string amntActCredit = string.Empty;
                        string amntCompCredit = string.Empty;

                        // DebitKredit "K" swaps the column roles: the debit-named variables then
                        // hold the credit columns and the credit-named variables hold the debit
                        // columns. Amounts are written through the debit-named variable, so "K"
                        // puts them on the credit side. The tax account decides the adjustment
                        // line's side, and the default account decides the main line's side just
                        // below.
                        if (dtDefAccRefTax["DebitKredit"].ToString() == "K")
                        {
                            amntActDebit = "AmountCredit";
                            amntCompDebit = "AmountCreditCompCurr";
                            amntActCredit = "AmountDebet";
                            amntCompCredit = "AmountDebetCompCurr";
                        }
                        else
                        {
                            amntActDebit = "AmountDebet";
                            amntCompDebit = "AmountDebetCompCurr";
                            amntActCredit = "AmountCredit";
                            amntCompCredit = "AmountCreditCompCurr";
                        }

                        string amntActDebitAdj = string.Empty;
                        string amntCompDebitAdj = string.Empty;
                        string amntActCreditAdj = string.Empty;
                        string amntCompCreditAdj = string.Empty;

                        if (dtDefAccRef["DebitKredit"].ToString() == "K")
                        {
                            amntActDebitAdj = "AmountCredit";
                            amntCompDebitAdj = "AmountCreditCompCurr";
                            amntActCreditAdj = "AmountDebet";
                            amntCompCreditAdj = "AmountDebetCompCurr";
                        }
                        else
                        {
                            amntActDebitAdj = "AmountDebet";
                            amntCompDebitAdj = "AmountDebetCompCurr";
                            amntActCreditAdj = "AmountCredit";
                            amntCompCreditAdj = "AmountCreditCompCurr";
                        }
                        // Mode "1" splits the tax out of an amount that already contains it:
                        // docref is the amount divided by 1.1 and rounded, and the tax is the
                        // difference. For example, 1100 gives 1000 and tax 100, while 1000 gives
                        // 909.09, rounded to 909, and tax 91. The main line keeps its mapped gross
                        // amount, and only its opposite side is set to "0".
                        if (taxtype == "1")
                        {
                            //undo
                            decimal taxperc = Decimal.Parse("1.1", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                            // The divisor above is parsed with a fixed en-US culture, so "1.1"
                            // reads with a dot as the decimal separator whatever the server locale
                            // is.
                            decimal docref = totalAmountRef / taxperc;
                            // Math.Round on a decimal with 0 digits uses banker's rounding, so an
                            // exact .5 goes to the nearest even whole number.
                            docref = Math.Round(docref, 0);
                            reftaxnetamount = totalAmountRef - docref;
                            itemadj["GLAccountID"] = dtDefAccRefTax["AccountID"].ToString();
                            itemadj["AccountGroup"] = dtDefAccRefTax["AccountClass"].ToString();
                            itemadj[amntActDebit] = reftaxnetamount;
                            itemadj[amntCompDebit] = reftaxnetamount;
                            itemadj[amntActCredit] = "0";
                            itemadj[amntCompCredit] = "0";
                            itemnew[amntActCreditAdj] = "0";
                            itemnew[amntCompCreditAdj] = "0";
                            result.Items.Add(itemadj);
                        }
                        else if (taxtype == "2")
                        {
                            //add
                            decimal taxperc = Decimal.Parse("0.1", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                            // Mode "2" adds tax on top of the amount: the tax is the amount times
                            // 0.1, rounded to a whole number. For example, 1000 gives tax 100, and
                            // 1005 gives 100.5, which rounds to the even 100.
                            reftaxnetamount = totalAmountRef * taxperc;
                            reftaxnetamount = Math.Round(reftaxnetamount, 0);
                            itemadj["GLAccountID"] = dtDefAccRefTax["AccountID"].ToString();
                            itemadj["AccountGroup"] = dtDefAccRefTax["AccountClass"].ToString();
                            itemadj[amntActDebit] = reftaxnetamount;
                            itemadj[amntCompDebit] = reftaxnetamount;
                            itemadj[amntActCredit] = "0";
                            itemadj[amntCompCredit] = "0";
                            result.Items.Add(itemadj);

                            // The main line's own side then holds the amount plus tax, for example
                            // 1000 + 100 = 1100, and its opposite side is set to "0".
                            totalAmountRef = totalAmountRef + reftaxnetamount;
                            itemnew[amntActDebitAdj] = totalAmountRef;
                            itemnew[amntCompDebitAdj] = totalAmountRef;
                            itemnew[amntActCreditAdj] = "0";
                            itemnew[amntCompCreditAdj] = "0";
                        }

                        // With a taxtype other than "1" or "2", no adjustment line is made and the
                        // main line keeps its mapped amounts. In every case, though, the main line
                        // gets ItemStatus "2", RefType "01" and the default account.
                        itemnew["ItemStatus"] = "2";
                        itemnew["RefType"] = "01";
                        itemnew["GLAccountID"] = dtDefAccRef["AccountID"].ToString();
                        itemnew["AccountGroup"] = dtDefAccRef["AccountClass"].ToString();

                    }
                    // DocItemRef is set on every FIN line from the source row's DocItemID,
                    // replacing any mapped value, so the source row must contain DocItemID.
                    itemnew["DocItemRef"] = item["DocItemID"].ToString();
                    result.Items.Add(itemnew);
                }
            }
            else if (docType == "RCSP" && docTypeRef == "PROD")
            {
                int proQty = 0;
                int Qty = 0;
                int Qtysisa = 0;

                //get data header reference
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItem });
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItemRef });

                var ListInfoItem = db.GetData("PCMBSDOCREFITEM", clauses);

                foreach (var row in dtItem)
                {
                    var item = row;
                    // proQty and Qty are overwritten on each row, so after the loop they hold the
                    // last row's Quantity and the last non-empty ProductionQuantity seen.
                    // Convert.ToInt32 rounds a fractional numeric value and parses a string value.
                    if ((item.Any(x => x.Key == "ProductionQuantity")))
                    {
                        if (item["ProductionQuantity"].ToString() != "")
                        {
                            proQty = Convert.ToInt32(item["ProductionQuantity"]);
                        }
                    }
                    if (item["Quantity"].ToString() != "")
                    {
                        Qty = Convert.ToInt32(item["Quantity"]);
                    }

                    var itemnew = new Dictionary<string, object>();

                    foreach (var mItem in ListInfoItem)
                    {
                        var itemDoc = mItem;
                        string columnItem = itemDoc["ItemField"].ToString();
                        string columnItemRef = itemDoc["ItemFieldRef"].ToString();

                        if (item.ContainsKey(columnItemRef))
                        {
                            itemnew.Add(columnItem, item[columnItemRef].ToString());
                        }
                    }

                    itemnew["DocNo"] = "";
                    itemnew["DocItemID"] = "";

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        itemnew["DocItemRef"] = "1";

                    }
                    // First-pass lines get QualityInspectionResult "0004" and the remainder lines
                    // below get "0001". DocItemRef is fixed to "1" on both.
                    itemnew["QualityInspectionResult"] = "0004";
                    result.Items.Add(itemnew);
                }
                // For example, ProductionQuantity 100 and Quantity 80 give Qtysisa 20, and every
                // item row is emitted again with Quantity "20". A zero or negative difference adds
                // no lines.
                Qtysisa = proQty - Qty;
                if (Qtysisa > 0)
                {
                    foreach (var row in dtItem)
                    {
                        var item = row;
                        Dictionary<string, object> itemnew = new Dictionary<string, object>();

                        foreach (var mItem in ListInfoItem)
                        {
                            var itemDoc = mItem;
                            string columnItem = itemDoc["ItemField"].ToString();
                            string columnItemRef = itemDoc["ItemFieldRef"].ToString();
                            // In the remainder pass, a Quantity mapping always takes Qtysisa
                            // instead of the source value, even when the source row lacks the
                            // mapped column.
                            if (columnItem == "Quantity")
                            {
                                itemnew.Add(columnItem, Qtysisa.ToString());

                            }
                            else if (item.ContainsKey(columnItemRef))
                            {
                                itemnew.Add(columnItem, item[columnItemRef].ToString());
                            }
                        }

                        itemnew["DocNo"] = "";
                        itemnew["DocItemID"] = "";

                        if (docType == "RCSP" && docTypeRef == "PROD")
                        {
                            itemnew["DocItemRef"] = "1";
                        }
                        itemnew["QualityInspectionResult"] = "0001";
                        result.Items.Add(itemnew);
                    }
                }
            }
            else if (docType == "GINT" && docTypeRef == "SORD")
            {
                // GINT against SORD replaces each line's Quantity with what remains to be received
                // for its material, as read from CMDSRV0004.
                int sorqty = 0;
                int Qty = 0;
                int Qtysisa = 0;
                string MatReq = "";

                //get data header reference
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItem });
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItemRef });

                var ListInfoItem = db.GetData("PCMBSDOCREFITEM", clauses);

                foreach (var row in dtItem)
                {
                    var item = row;
                    // Rows with an empty MaterialID skip the lookup and reuse Qtysisa from the
                    // previous row, or 0 for the first row. Only the first matching CMDSRV0004 row
                    // is read, and at least one match is expected. For example, Quantity 50 and
                    // QtyReceive 30 give Qtysisa 20.
                    if (item["MaterialID"].ToString() != "")
                    {
                        MatReq = item["MaterialID"].ToString();
                        clauses.Clear();
                        clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        clauses.Add(new WhereClause() { FieldName = "Warehouse", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                        clauses.Add(new WhereClause() { FieldName = "QtyPurchase", Operator = WhereClauseOperator.NotEqual, TargetValue = "0" });
                        clauses.Add(new WhereClause() { FieldName = "MaterialRequired", Operator = WhereClauseOperator.Equal, TargetValue = MatReq });

                        var CMDSRV0004 = db.GetData("CMDSRV0004", clauses).ToList();
                        Qty = Convert.ToInt32(CMDSRV0004.FirstOrDefault()["Quantity"].ToString());
                        sorqty = Convert.ToInt32(CMDSRV0004.FirstOrDefault()["QtyReceive"].ToString());

                        Qtysisa = Qty - sorqty;
                    }

                    var itemnew = new Dictionary<string, object>();

                    foreach (var mItem in ListInfoItem)
                    {
                        var itemDoc = mItem;
                        string columnItem = itemDoc["ItemField"].ToString();
                        string columnItemRef = itemDoc["ItemFieldRef"].ToString();

                        // A Quantity mapping always receives the remaining amount as a string, and
                        // other fields are copied when present. Lines in this branch get
                        // DocItemRef only if the mapping supplies it, and all of them get
                        // QualityInspectionResult "0001".
                        if (columnItem == "Quantity")
                        {
                            itemnew.Add(columnItem, Qtysisa.ToString());
                        }
                        else if (item.ContainsKey(columnItemRef))
                        {
                            itemnew.Add(columnItem, item[columnItemRef].ToString());
                        }
                    }

                    itemnew["DocNo"] = "";
                    itemnew["DocItemID"] = "";
                    itemnew["QualityInspectionResult"] = "0001";
                    result.Items.Add(itemnew);
                }
            }
            else if (docType == "GICU" && docTypeRef == "SORD")
            {
                clauses.Clear();
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItem });
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItemRef });

                var ListInfoItem = db.GetData("PCMBSDOCREFITEM", clauses);

                foreach (var row in dtItem)
                {
                    var item = row;
                    var itemnew = new Dictionary<string, object>();

                    foreach (var mItem in ListInfoItem)
                    {
                        var itemDoc = mItem;
                        string columnItem = itemDoc["ItemField"].ToString();
                        string columnItemRef = itemDoc["ItemFieldRef"].ToString();
                        // In this branch, mapping entries for QualityInspectionResult are not
                        // copied from the source row.
                        if (columnItem == "QualityInspectionResult")
                        {
                            if (docType == "RCSP" && docTypeRef == "PO")
                            {
                                itemnew.Add(columnItem, "0004");
                            }
                        }
                        else
                        {
                            if (item.ContainsKey(columnItemRef))
                            {
                                itemnew.Add(columnItem, item[columnItemRef].ToString());
                            }
                        }
                    }

                    itemnew["DocNo"] = "";
                    itemnew["DocItemID"] = "";

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        itemnew["DocItemRef"] = "1";
                    }
                    else
                    {
                        // DocItemRef links each line to its source row's DocItemID.
                        itemnew["DocItemRef"] = item["DocItemID"].ToString();
                    }

                    // Material attributes come from the first PTRSALESITEMS row with the same
                    // DocNo whose Material equals the line's MaterialID, and UnitTransaction is
                    // stored as UnitMeasurement. The first row is indexed directly, so a matching
                    // sales item is expected for every line.
                    var MatReq = item["MaterialID"].ToString();
                    clauses.Clear();
                    clauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    clauses.Add(new WhereClause() { FieldName = "Material", Operator = WhereClauseOperator.Equal, TargetValue = MatReq });
                    var HeaderMaterial = db.GetData("PTRSALESITEMS", clauses);
                    itemnew["ItemType"] = HeaderMaterial.FirstOrDefault()["ItemType"].ToString();
                    itemnew["MaterialType"] = HeaderMaterial.FirstOrDefault()["MaterialType"].ToString();
                    itemnew["UnitMeasurement"] = HeaderMaterial.FirstOrDefault()["UnitTransaction"].ToString();
                    // QtyAdjust and QtyReal start at integer 0, while mapped fields are strings.
                    itemnew["QtyAdjust"] = 0;
                    itemnew["QtyReal"] = 0;

                    result.Items.Add(itemnew);
                }
            }
            else
            {
                //get data item reference
                clauses.Clear();
                // Every other pair maps fields one to one. QualityInspectionResult is set to
                // "0004" only when docType is RCSP and docTypeRef is PO. FIN lines not handled
                // above get ItemStatus "2" and RefType "01".
                clauses.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clauses.Add(new WhereClause() { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clauses.Add(new WhereClause() { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clauses.Add(new WhereClause() { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clauses.Add(new WhereClause() { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItem });
                clauses.Add(new WhereClause() { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tablenameItemRef });

                var ListInfoItem = db.GetData("PCMBSDOCREFITEM", clauses);

                foreach (var row in dtItem)
                {
                    var item = row;
                    var itemnew = new Dictionary<string, object>();

                    foreach (var mItem in ListInfoItem)
                    {
                        var itemDoc = mItem;
                        string columnItem = itemDoc["ItemField"].ToString();
                        string columnItemRef = itemDoc["ItemFieldRef"].ToString();
                        if (columnItem == "QualityInspectionResult")
                        {
                            if (docType == "RCSP" && docTypeRef == "PO")
                            {
                                itemnew.Add(columnItem, "0004");
                            }
                        }
                        else
                        {
                            if (item.ContainsKey(columnItemRef))
                            {
                                itemnew.Add(columnItem, item[columnItemRef].ToString());
                            }
                        }
                    }

                    itemnew["DocNo"] = "";
                    itemnew["DocItemID"] = "";
                    if (transType == "FIN")
                    {
                        itemnew["ItemStatus"] = "2";
                        itemnew["RefType"] = "01";
                    }

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        itemnew["DocItemRef"] = "1";
                    }
                    else
                    {
                        // DocItemRef keeps the link to the source item row's DocItemID.
                        itemnew["DocItemRef"] = item["DocItemID"].ToString();
                    }

                    result.Items.Add(itemnew);
                }
            }
            // Items follow the order of dtItem as returned by GetData, with any extra lines placed
            // as each branch adds them.
            return result;
        }
    }
}

/*
 * Builds a prefilled draft of a new document from an existing reference document: one header
 * dictionary plus a list of item dictionaries returned in a RefDoc. It first resolves table names
 * for the target and reference transaction types from PCMBSTRANSHEADER and PCMBSTRANSLIST. It then
 * reads the reference header by DocNo and the reference items through a filter chosen by the type
 * pair. Each value is copied through field pairs from PCMBSDOCREFITEM. Per-pair branches adjust
 * the copies: remaining balances for finance documents, tax rows for sales and purchase invoices,
 * remaining quantities for receipts, and extra adjustment rows for production receipts.
 */
using SoldeVex.PriveBex.Data.Access;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Globalization;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Business.Logistic;

namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        /// <summary>
        /// Returns an empty header and empty item list when no table is configured or no reference
        /// rows exist, because every later step only adds keys to result. An empty tableItem means
        /// the first registered item table (Sequence 1) of transType and docType is used. Each
        /// lookup reuses one whereClause list, so every query clears it before adding its own
        /// filters.
        /// </summary>
        public RefDoc GetReferenceDocNew(
            string transType,
            string docType,
            string transTypeRef,
            string docTypeRef,
            string docNo,
            string tableItem)
        {
            RefDoc result = new RefDoc();
            result.Header = new Dictionary<string, object>();
            result.Items = new List<Dictionary<string, object>>();

            // dicHeader stays an empty dictionary when no reference header is found, so the
            // ContainsKey checks in the mapping steps simply skip every field instead of failing.
            Dictionary<string, object> dicHeader = new Dictionary<string, object>();
            List<Dictionary<string, object>> dicItem = new List<Dictionary<string, object>>();
            string tableHeader = string.Empty;
            string tableHeaderRef = string.Empty;
            string tableItemRef = string.Empty;
            string tableItemTarget = string.Empty;
            // totSales, totInvoice and balance are only filled in the FIN branches against SLS or
            // PUR; elsewhere TotSalesRef is written to the header as 0.
            decimal totSales = 0;
            decimal totInvoice = 0;
            decimal balance = 0;
            // itemTax stays empty unless a FIN request against SLS or PUR finds source item rows;
            // with an empty value neither tax branch runs and no tax row is produced.
            string itemTax = "";

            #region Get Data Sales
            //GetTable List dan GetTable Item
            List<WhereClause> whereClause = new List<WhereClause>();
            whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            // Only the first matching configuration row is used; if transType has no entry,
            // tableHeader stays empty and the header mapping queries filter TableItem by an empty
            // string.
            Dictionary<string, object> source = db.GetData("PCMBSTRANSHEADER", whereClause).FirstOrDefault();
            if (source != null)
            {
                tableHeader = source["TableName"].ToString();
            }

            whereClause.Clear();
            whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            // tableHeaderRef drives both the header read and the header mapping filter; when it is
            // empty, the header read is skipped entirely.
            Dictionary<string, object> source2 = db.GetData("PCMBSTRANSHEADER", whereClause).FirstOrDefault();
            if (source2 != null)
            {
                tableHeaderRef = source2["TableName"].ToString();
            }


            string tableItemGrid = string.Empty;
            whereClause.Clear();
            whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
            whereClause.Add(new WhereClause { FieldName = "Sequence", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
            // Sequence 1 picks one item table for the target type pair; it is only the default,
            // used when the caller passes an empty tableItem.
            Dictionary<string, object> dicTableItem = db.GetData("PCMBSTRANSLIST", whereClause).FirstOrDefault();
            if (dicTableItem != null)
            {
                tableItemGrid = dicTableItem["TableName"].ToString();
            }

            if (tableItem == "")
            {
                tableItem = tableItemGrid;
            }

            whereClause.Clear();
            whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
            whereClause.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableItem });
            // This query matches on TableName itself, so tableItemRef ends up equal to tableItem
            // when that table is registered for transType and docType, and empty otherwise. An
            // empty result skips the item read, so no items are returned.
            Dictionary<string, object> dicTableItemRef = db.GetData("PCMBSTRANSLIST", whereClause).FirstOrDefault();
            if (dicTableItemRef != null)
            {
                tableItemRef = dicTableItemRef["TableName"].ToString();
            }
            // tableItemTarget keeps the resolved target table name for the PCMBSDOCREFITEM filters
            // in the item mapping branches.
            tableItemTarget = tableItem;
            #endregion

            #region Get Data Header
            if (!string.IsNullOrWhiteSpace(tableHeaderRef))
            {
                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                // The reference header is matched by document number and the reference document
                // type. The ?? keeps the empty dictionary when nothing matches, so later
                // ContainsKey calls still work.
                dicHeader = db.GetData(tableHeaderRef, whereClause).FirstOrDefault() ?? dicHeader;
            }
            #endregion

            #region Get Data Item
            // The branches are tested in order, so any FIN request against FIN, SLS or PUR is
            // decided before the docType checks below are reached.
            if (!string.IsNullOrWhiteSpace(tableItemRef))
            {
                // Rows with ItemStatus 2 are excluded, so closed finance lines are not offered
                // again; partial lines (status 1) are kept and reduced later by what was already
                // posted.
                if (transType == "FIN" && transTypeRef == "FIN")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    whereClause.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.NotEqual, TargetValue = "2" });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                }
                else if (transType == "FIN" && transTypeRef == "SLS")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                    //cari total netto di sales, sample
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // The sales items of the same document number give the invoice total:
                    // NetAmount is summed, e.g. rows of 3000 and 2000 give totSales 5000, which
                    // later becomes the base for BalanceRef.
                    List <Dictionary<string, object>> dicItemSS = db.GetData("PTRSALESITEMS", whereClause).ToList();
                    if(dicItemSS != null && dicItemSS.Count > 0)
                    {
                        // Only the first sales row's TaxType is taken, so the whole document is
                        // treated with one tax mode in the tax row logic below.
                        itemTax = dicItemSS.FirstOrDefault()["TaxType"].ToString();
                    }
                    // With no rows the sum is 0. A NetAmount that is empty or not numeric makes
                    // Convert.ToDecimal throw.
                    totSales = dicItemSS.Sum(item => Convert.ToDecimal( item["NetAmount"].ToString() ));
                }
                else if (transType == "FIN" && transTypeRef == "PUR")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();

                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // Same as the sales case but against purchase items; the sum still goes into
                    // totSales, which the header exposes as TotSalesRef for both SLS and PUR.
                    List<Dictionary<string, object>> dicItemPI = db.GetData("PTRPURCHITEM", whereClause).ToList();
                    if (dicItemPI != null && dicItemPI.Count > 0)
                    {
                        itemTax = dicItemPI.FirstOrDefault()["TaxType"].ToString();
                    }
                    totSales = dicItemPI.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (docType == "GICU" && docTypeRef == "SORD" && tableItemRef == "PTRALLOCATION")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    whereClause.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                }
                else if (docType == "GINT" && docTypeRef == "SORD")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // Only rows with these fixed Warehouse and QtyPurchase values are taken; the
                    // GINT mapping branch later looks up the rows with the same warehouse and a
                    // non-zero QtyPurchase to compute what is left to receive.
                    whereClause.Add(new WhereClause { FieldName = "Warehouse", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                    whereClause.Add(new WhereClause { FieldName = "QtyPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                }
                else if (docType == "RCSP" && docTypeRef == "PO" && tableItemRef == "PTRPURCHREALIZATION")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    whereClause.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                }
                else if (docType == "PO" && docTypeRef == "SORD")
                {
                    // For any other table under PO against SORD no query runs, so dicItem stays
                    // empty and no items are returned.
                    if (tableItemRef == "PTRALLOCATION")
                    {
                        whereClause.Clear();
                        whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        // PO and PROD both read allocation rows with ItemStatus 0 but take
                        // different IsProductionPurchase values, so each allocation row feeds only
                        // one of the two document types.
                        whereClause.Add(new WhereClause { FieldName = "IsProductionPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0002" });
                        whereClause.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                        dicItem = db.GetData(tableItemRef, whereClause).ToList();
                    }
                }
                else if (docType == "PROD" && docTypeRef == "SORD")
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    whereClause.Add(new WhereClause { FieldName = "IsProductionPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                    whereClause.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                }
                else if (docType == "RCSP" && transTypeRef == "PRD")
                {
                    // Only receipt-flow production rows with Status 1 are read; any other table
                    // leaves dicItem empty.
                    if (tableItemRef == "PTRPRODUCTIONITEM")
                    {
                        whereClause.Clear();
                        whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        whereClause.Add(new WhereClause { FieldName = "Status", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                        whereClause.Add(new WhereClause { FieldName = "FlowType", Operator = WhereClauseOperator.Equal, TargetValue = "RCPT"});
                        dicItem = db.GetData(tableItemRef, whereClause).ToList();
                    }
                }
                else
                {
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // The default reads every row of the reference document with no status filter.
                    dicItem = db.GetData(tableItemRef, whereClause).ToList();
                }
            }
            #endregion

            #region Mapping Data
            // For PROD against SORD the header is built partly from the first reference item, and
            // the mapping rows are filtered without TableItemRef. TransTypeRef and TotSalesRef are
            // not written in this branch.
            if (docType == "PROD" && docTypeRef == "SORD")
            {
                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableHeader });
                var lstDoc = db.GetData("PCMBSDOCREFITEM", whereClause);

                foreach (var field in lstDoc)
                {
                    Dictionary<string, object> doc = field;

                    string itemField = doc["ItemField"].ToString();
                    string itemFieldRef = doc["ItemFieldRef"].ToString();
                    if (itemField == "MaterialID")
                    {
                        // MaterialID comes from the first item row rather than from the reference
                        // header. An empty dicItem makes FirstOrDefault return null and the
                        // indexer throw.
                        result.Header[itemField] = dicItem.FirstOrDefault()[itemField].ToString();
                    }
                    else if (itemField == "Quantity")
                    {
                        // The header Quantity is the first item's StockAllocation, not a Quantity
                        // column.
                        result.Header[itemField] = dicItem.FirstOrDefault()["StockAllocation"].ToString();
                    }
                    else
                    {
                        // Other mapped fields come from the reference header; a field missing
                        // there is left out of the result header rather than set to empty.
                        if (dicHeader.ContainsKey(itemFieldRef))
                        {
                            result.Header[itemField] = dicHeader[itemFieldRef].ToString();
                        }
                    }
                }
            }
            else
            {
                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableHeader });
                whereClause.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableHeaderRef });
                var lstDoc = db.GetData("PCMBSDOCREFITEM", whereClause);

                foreach (var field in lstDoc)
                {

                    Dictionary<string, object> doc = field;

                    string itemField = doc["ItemField"].ToString();
                    string itemFieldRef = doc["ItemFieldRef"].ToString();
                    // Each PCMBSDOCREFITEM row maps one reference header column (ItemFieldRef) to
                    // one target column (ItemField). When two rows share an ItemField, the later
                    // one wins because the indexer overwrites.
                    if (dicHeader.ContainsKey(itemFieldRef))
                    {
                        result.Header[itemField] = dicHeader[itemFieldRef].ToString();
                    }
                }

                // These two keys are written after the mapping, so they replace any mapped value
                // with the same name.
                result.Header["TransTypeRef"] = transTypeRef;
                result.Header["TotSalesRef"] = totSales;
            }

            // The item mapping is a single if/else-if chain: finance documents first, then
            // production receipts, then GINT and GICU against SORD, and finally the generic copy.
            if (transType == "FIN" && (transTypeRef == "FIN" || transTypeRef == "SLS" || transTypeRef == "PUR"))
            {
                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTarget });
                whereClause.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemRef });
                // Item column pairs are filtered by both the target and the reference item table,
                // so one reference table can feed different target tables with different mappings.
                var lstDocItem = db.GetData("PCMBSDOCREFITEM", whereClause);

                // One target row is produced per reference item; for SLS or PUR an extra tax row
                // may be added before it.
                foreach (var itemSource in dicItem)
                {
                    Dictionary<string, object> it = itemSource;

                    Dictionary<string, object> dic = new Dictionary<string, object>();

                    //Mapping kolom
                    foreach (var field in lstDocItem)
                    {
                        Dictionary<string, object> doc = field;

                        string itemField = doc["ItemField"].ToString();
                        string itemFieldRef = doc["ItemFieldRef"].ToString();

                        // dic.Add throws if two mapping rows give the same ItemField. Source
                        // columns missing from the row are skipped, so later code that indexes dic
                        // by a fixed name needs those fields to be mapped.
                        if (it.ContainsKey(itemFieldRef))
                        {
                            dic.Add(itemField, it[itemFieldRef].ToString());
                        }
                    }

                    // The target number fields are blanked after mapping, so any reference numbers
                    // copied into them are dropped from the draft.
                    dic["DocNo"] = "";
                    dic["DocItemID"] = "";

                    //jika transTypeRef = FIN
                    if (transType == "FIN" && transTypeRef == "FIN")
                    {
                        // These reads index dic by target field names, so the mapping must produce
                        // ItemStatus, RefDocID, DocItemRef, AmountDebet and AmountCredit, or a
                        // KeyNotFoundException is thrown.
                        var itemStatus = dic["ItemStatus"].ToString();
                        var refDocNo = dic["RefDocID"].ToString();
                        var refItemNo = dic["DocItemRef"].ToString();
                        decimal postedDebet = 0;
                        decimal postedKredit = 0;
                        decimal debetAmount = 0;
                        decimal kreditAmount = 0;

                        // Empty or whitespace amounts count as 0 instead of failing the
                        // conversion.
                        debetAmount = !string.IsNullOrWhiteSpace(dic["AmountDebet"].ToString()) ? Convert.ToDecimal(dic["AmountDebet"].ToString()) : 0;
                        kreditAmount = !string.IsNullOrWhiteSpace(dic["AmountCredit"].ToString()) ? Convert.ToDecimal(dic["AmountCredit"].ToString()) : 0;

                        if (itemStatus == "1")
                        {   //ItemStatus 1 = Partial CF, status 2 = Closed           
                            whereClause.Clear();
                            whereClause.Add(new WhereClause { FieldName = "RefDocID", Operator = WhereClauseOperator.Equal, TargetValue = refDocNo });
                            whereClause.Add(new WhereClause { FieldName = "DocItemRef", Operator = WhereClauseOperator.Equal, TargetValue = refItemNo });
                            // All rows already posted against the same reference document and item
                            // are read from the reference item table, including the current row,
                            // and their amounts are summed.
                            var dt = db.GetData(tableItemRef, whereClause);
                            if (dt != null)
                            {
                                foreach (var itmDt in dt)
                                {
                                    postedDebet += !string.IsNullOrWhiteSpace(itmDt["AmountDebet"].ToString()) ? Convert.ToDecimal(itmDt["AmountDebet"].ToString()) : 0;
                                    postedKredit += !string.IsNullOrWhiteSpace(itmDt["AmountCredit"].ToString()) ? Convert.ToDecimal(itmDt["AmountCredit"].ToString()) : 0;
                                }

                                // A credit line (debet 0) is reduced by what was already credited.
                                // Example: kreditAmount 1000, postedKredit 400 gives AmountCredit
                                // 600 in both currency fields. If postedKredit exceeds
                                // kreditAmount the amount is left as mapped.
                                if (debetAmount == 0)
                                {
                                    if (postedKredit <= kreditAmount)
                                    {
                                        decimal tot = kreditAmount - postedKredit;

                                        dic["AmountCredit"] = tot;
                                        dic["AmountCreditCompCurr"] = tot;
                                    }
                                }
                                // The same reduction applies on the debit side. When both amounts
                                // are 0, both blocks run and both sides stay 0.
                                if (kreditAmount == 0)
                                {
                                    if (postedDebet <= debetAmount)
                                    {
                                        decimal tot = debetAmount - postedDebet;

                                        dic["AmountDebet"] = tot;
                                        dic["AmountDebetCompCurr"] = tot;
                                    }
                                }
                            }
                        }

                        // Every finance row copied here is marked status 2 with RefType 01,
                        // whether or not a remaining balance was computed.
                        dic["ItemStatus"] = "2";
                        dic["RefType"] = "01";

                    }

                    //jika transTypeRef = SLS / PUR
                    else if (transType == "FIN" && (transTypeRef == "SLS" || transTypeRef == "PUR"))
                    {
                        // Only source items with Status 1 count toward the invoiced total.
                        string stsInvoice = it["Status"].ToString();

                        if (stsInvoice == "1")
                        {
                            totInvoice += !string.IsNullOrWhiteSpace(it["Amount"].ToString()) ? Convert.ToDecimal(it["Amount"].ToString()) : 0;
                        }

                        // balance is recomputed and written to the header on every item, so the
                        // final header values reflect all items. Example: totSales 5000 and two
                        // Status 1 items of 2000 and 1000 give TotInvoiceRef 3000 and BalanceRef
                        // 2000.
                        balance = totSales - totInvoice;

                        result.Header["TotInvoiceRef"] = totInvoice;
                        result.Header["BalanceRef"] = balance;

                        //get table accountCode di Sales
                        whereClause.Clear();

                        // whereClause is cleared and not refilled, so the whole default account
                        // table is read, once for each item row.
                        List<Dictionary<string, object>> dicAcc = db.GetData("PCMFILODEFAULTACCREF", whereClause).ToList();

                        // The first row flagged TAX supplies the tax account and the first non-TAX
                        // row supplies the item account. If either is missing, the DebitKredit
                        // reads below throw on null.
                        Dictionary<string, object> dicAccTax = dicAcc.Where(a => a["Flag"].ToString() == "TAX").FirstOrDefault();
                        Dictionary<string, object> dicAccSls = dicAcc.Where(a => a["Flag"].ToString() != "TAX").FirstOrDefault();

                        //hitung amount pajak
                        decimal TaxAmt = 0;
                        decimal calcAmt = 0;
                        calcAmt = !string.IsNullOrWhiteSpace(it["Amount"].ToString()) ? Convert.ToDecimal(it["Amount"].ToString()) : 0;

                        // dt is a separate tax row that points back to this source item through
                        // RefDocID and DocItemRef; it is only added to the result in the two tax
                        // branches.
                        Dictionary<string, object> dt = new Dictionary<string, object>();

                        dt["DocNo"] = "";
                        dt["DocItemID"] = "";

                        dt["ItemStatus"] = "0";
                        dt["RefType"] = "01";
                        dt["RefDocID"] = docNo;
                        dt["DocItemRef"] = it["DocItemID"].ToString();
                        dt["RefDocTr"] = transTypeRef;
                        dt["RefDocTy"] = docTypeRef;

                        string FieldDebet = string.Empty;
                        string FieldDebetCC = string.Empty;
                        string FieldKredit = string.Empty;
                        string FieldKreditCC = string.Empty;

                        //buat penentuan value ke kolom debet / credit untuk pajak
                        //jika DebitKredit = 'K' masuk ke kolom credit
                        if (dicAccTax["DebitKredit"].ToString() == "K")
                        {
                            //amountCredit / amountCreditCompCurr
                            FieldDebet = "AmountCredit";
                            FieldDebetCC = "AmountCreditCompCurr";

                            FieldKredit = "AmountDebet";
                            FieldKreditCC = "AmountDebetCompCurr";
                        }
                        else
                        {
                            FieldDebet = "AmountDebet";
                            FieldDebetCC = "AmountDebetCompCurr";

                            FieldKredit = "AmountCredit";
                            FieldKreditCC = "AmountCreditCompCurr";
                        }


                        //buat penentuan value ke kolom debet / credit untuk sales
                        //jika DebitKredit = 'K' masuk ke kolom credit
                        string FieldDebetSls = string.Empty;
                        string FieldDebetCCSls = string.Empty;
                        string FieldKreditSls = string.Empty;
                        string FieldKreditCCSls = string.Empty;

                        // The same swap is applied for the item row using the non-TAX account's
                        // flag, so the tax and item rows can post to opposite sides.
                        if (dicAccSls["DebitKredit"].ToString() == "K")
                        {
                            //amountCredit / amountCreditCompCurr
                            FieldDebetSls = "AmountCredit";
                            FieldDebetCCSls = "AmountCreditCompCurr";

                            FieldKreditSls = "AmountDebet";
                            FieldKreditCCSls = "AmountDebetCompCurr";
                        }
                        else
                        {
                            FieldDebetSls = "AmountDebet";
                            FieldDebetCCSls = "AmountDebetCompCurr";

                            FieldKreditSls = "AmountCredit";
                            FieldKreditCCSls = "AmountCreditCompCurr";
                        }

                        //tax = 1 is excl tax (amount tax dari detail transaksi, jika tax masuk di header total otomatis masukin tax, yg harus buat baris tax create dari DT)
                        if (itemTax == "1")
                        {
                            // Parsing with en-US keeps the decimal point independent of the server
                            // culture. The amount is treated as tax-inclusive: DPP = round(calcAmt
                            // / 1.1) and the tax is the remainder. Example: calcAmt 1100 gives DPP
                            // 1000 and TaxAmt 100.
                            decimal factor = decimal.Parse("1.1", CultureInfo.CreateSpecificCulture("en-US"));
                            //1. DPP    
                            decimal DPP = calcAmt / factor;

                            // Math.Round with no mode uses banker's rounding to a whole number,
                            // and the tax is taken as the difference, so DPP plus TaxAmt always
                            // equals calcAmt.
                            DPP = Math.Round(DPP, 0);

                            //2. TAX
                            TaxAmt = calcAmt - DPP;

                            //3. Revenue
                            dt["GLAccountID"] = dicAccTax["AccountID"].ToString();
                            // The tax row is appended to result.Items here, so it precedes the
                            // item row of the same source row.
                            dt["AccountGroup"] = dicAccTax["AccountClass"].ToString();
                            dt[FieldDebet] = TaxAmt;
                            dt[FieldDebetCC] = TaxAmt;
                            dt[FieldKredit] = "0";
                            dt[FieldKreditCC] = "0";
                            // In this mode only the item row's opposite side is zeroed; its amount
                            // column keeps the mapped value, which still includes tax.
                            dic[FieldKreditSls] = "0";
                            dic[FieldKreditCCSls] = "0";

                            result.Items.Add(dt);
                        }
                        //tax = 2 is incl tax
                        else if (itemTax == "2")
                        {
                            //1. Tax Amount
                            decimal TxCalc = decimal.Parse("0.1", CultureInfo.CreateSpecificCulture("en-US"));

                            // Here the tax is added on top: TaxAmt = round(calcAmt * 0.1).
                            // Example: calcAmt 1000 gives TaxAmt 100.
                            TaxAmt = calcAmt * TxCalc;

                            TaxAmt = Math.Round(TaxAmt, 0);

                            //3. Revenue
                            dt["GLAccountID"] = dicAccTax["AccountID"].ToString();
                            dt["AccountGroup"] = dicAccTax["AccountClass"].ToString();
                            dt[FieldDebet] = TaxAmt;
                            dt[FieldDebetCC] = TaxAmt;
                            dt[FieldKredit] = "0";
                            dt[FieldKreditCC] = "0";

                            result.Items.Add(dt);

                            //4. DPP
                            calcAmt = calcAmt + TaxAmt;

                            dic[FieldDebetSls] = calcAmt;
                            dic[FieldDebetCCSls] = calcAmt;
                            dic[FieldKreditSls] = "0";
                            dic[FieldKreditCCSls] = "0";
                        }

                        dic["ItemStatus"] = "2";
                        dic["RefType"] = "01";

                        // The item row always posts to the non-TAX default account, whatever the
                        // tax mode.
                        dic["GLAccountID"] = dicAccSls["AccountID"].ToString();
                        dic["AccountGroup"] = dicAccSls["AccountClass"].ToString();
                    }

                    // DocItemRef is set from the source row for both finance cases, replacing any
                    // mapped or remaining-balance value.
                    dic["DocItemRef"] = it["DocItemID"].ToString();
                    result.Items.Add(dic);
                }
            }

            #region Production Adjust
            else if (docType == "RCSP" && docTypeRef == "PROD" )
            {
                // proQTY and qty are overwritten item by item, so after the first loop they hold
                // the last item's values; proQTY keeps its earlier value when an item has no
                // ProductionQuantity or an empty one.
                int proQTY = 0;
                int qty = 0;
                int adjustQty = 0;

                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTarget });
                whereClause.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemRef });
                var lstDocItem = db.GetData("PCMBSDOCREFITEM", whereClause);

                foreach (var itemSource in dicItem)
                {
                    Dictionary<string, object> it = itemSource;

                    // ProductionQuantity is optional on the source row, but Quantity is read with
                    // the indexer and must exist.
                    if (it.Any(item => item.Key == "ProductionQuantity")) {
                        if (it["ProductionQuantity"].ToString() != "") {
                            proQTY = Convert.ToInt32(it["ProductionQuantity"]);
                        }
                    }
                    if (it["Quantity"].ToString() != "") {
                        qty = Convert.ToInt32(it["Quantity"]);
                    }



                    Dictionary<string, object> dic = new Dictionary<string, object>();

                    //Mapping kolom
                    foreach (var field in lstDocItem)
                    {
                        Dictionary<string, object> doc = field;

                        string itemField = doc["ItemField"].ToString();
                        string itemFieldRef = doc["ItemFieldRef"].ToString();

                        if (it.ContainsKey(itemFieldRef))
                        {
                            dic.Add(itemField, it[itemFieldRef].ToString());
                        }
                    }

                    dic["DocNo"] = "";
                    dic["DocItemID"] = "";

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        dic["DocItemRef"] = "1";
                    }
                    // Every copied production receipt row gets QualityInspectionResult 0004, set
                    // after mapping so it overrides any mapped value.
                    dic["QualityInspectionResult"] = "0004";

                    result.Items.Add(dic);
                }

                // When production exceeds the received quantity, each item gets a second row
                // carrying the difference as Quantity. Example: ProductionQuantity 100 and
                // Quantity 80 give adjustQty 20, so every item gets an extra row with Quantity 20
                // and result 0001. A zero or negative difference adds nothing.
                adjustQty = proQTY - qty;
                if (adjustQty > 0)
                {
                    foreach (var itemSource in dicItem)
                    {
                        Dictionary<string, object> it = itemSource;

                        Dictionary<string, object> dic = new Dictionary<string, object>();

                        //Mapping kolom
                        foreach (var field in lstDocItem)
                        {

                            Dictionary<string, object> doc = field;

                            string itemField = doc["ItemField"].ToString();
                            string itemFieldRef = doc["ItemFieldRef"].ToString();

                            // The Quantity mapping is replaced by the adjustment even when the
                            // source row lacks the mapped column.
                            if (itemField == "Quantity"){
                                dic.Add(itemField, adjustQty.ToString());
                            }
                            else {
                                if (it.ContainsKey(itemFieldRef)){
                                    dic.Add(itemField, it[itemFieldRef].ToString());
                                }
                            }
                        }

                        dic["DocNo"] = "";
                        dic["DocItemID"] = "";

                        if (docType == "RCSP" && docTypeRef == "PROD")
                        {
                            dic["DocItemRef"] = "1";
                        }
                        dic["QualityInspectionResult"] = "0001";

                        result.Items.Add(dic);
                    }
                }
            }

            #endregion


            #region Get Request Receive Item Left to be receive
            else if (docType == "GINT" && docTypeRef == "SORD")
            {
                // orderQtyLeft carries over between items, so an item with an empty MaterialID
                // reuses the previous item's remaining quantity, or 0 for the first item.
                int qtyReceived = 0;
                int orderQty = 0;
                int orderQtyLeft = 0;
                string reqMaterial = "";

                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTarget });
                whereClause.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemRef });
                var lstDocItem = db.GetData("PCMBSDOCREFITEM", whereClause);

                foreach (var itemSource in dicItem)
                {
                    Dictionary<string, object> it = itemSource;

                    if (it["MaterialID"].ToString() != "")
                    {
                        reqMaterial = it["MaterialID"].ToString();
                        whereClause.Clear();
                        whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        whereClause.Add(new WhereClause { FieldName = "Warehouse", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                        whereClause.Add(new WhereClause { FieldName = "QtyPurchase", Operator = WhereClauseOperator.NotEqual, TargetValue = "0" });
                        whereClause.Add(new WhereClause { FieldName = "MaterialRequired", Operator = WhereClauseOperator.Equal, TargetValue = reqMaterial });
                        // The required material's row with non-zero QtyPurchase gives the
                        // remaining quantity. Example: Quantity 50 and QtyReceive 30 give
                        // orderQtyLeft 20. With no match, FirstOrDefault returns null and the
                        // indexer throws.
                        var dt = db.GetData("CMDSRV0004", whereClause).ToList();
                        orderQty = Convert.ToInt32(dt.FirstOrDefault()["Quantity"].ToString());
                        qtyReceived = Convert.ToInt32(dt.FirstOrDefault()["QtyReceive"].ToString());
                        orderQtyLeft = orderQty - qtyReceived;
                    }


                    Dictionary<string, object> dic = new Dictionary<string, object>();

                    //Mapping kolom
                    foreach (var field in lstDocItem)
                    {

                        Dictionary<string, object> doc = field;

                        string itemField = doc["ItemField"].ToString();
                        string itemFieldRef = doc["ItemFieldRef"].ToString();

                        // Quantity always takes the computed remaining amount instead of the
                        // source value, even when the source has no column for it.
                        if (itemField == "Quantity")
                        {
                            dic.Add(itemField, orderQtyLeft.ToString());
                        }
                        else
                        {
                            if (it.ContainsKey(itemFieldRef))
                            {
                                dic.Add(itemField, it[itemFieldRef].ToString());
                            }
                        }


                    }

                    dic["DocNo"] = "";
                    dic["DocItemID"] = "";
                    // Unlike the generic branch, these rows never set DocItemRef themselves; it is
                    // only present if the mapping provides it.
                    dic["QualityInspectionResult"] = "0001";

                    result.Items.Add(dic);
                }
            }
            else if (docType == "GICU" && docTypeRef == "SORD")
            {
                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTarget });
                whereClause.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemRef });
                var lstDocItem = db.GetData("PCMBSDOCREFITEM", whereClause);

                foreach (var itemSource in dicItem)
                {
                    Dictionary<string, object> it = itemSource;

                    Dictionary<string, object> dic = new Dictionary<string, object>();

                    //Mapping kolom
                    foreach (var field in lstDocItem)
                    {

                        Dictionary<string, object> doc = field;

                        string itemField = doc["ItemField"].ToString();
                        string itemFieldRef = doc["ItemFieldRef"].ToString();

                        // In this branch a QualityInspectionResult mapping adds no value, and the
                        // loop moves on to the next field.
                        if (itemField == "QualityInspectionResult")
                        {
                            if (docType == "RCSP" && docTypeRef == "PO")
                            {
                                dic.Add(itemField, "0004");
                            }
                        }
                        else
                        {
                            if (it.ContainsKey(itemFieldRef))
                            {
                                dic.Add(itemField, it[itemFieldRef].ToString());
                            }
                        }
                    }

                    dic["DocNo"] = "";
                    dic["DocItemID"] = "";

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        dic["DocItemRef"] = "1";
                    }
                    else
                    {
                        dic["DocItemRef"] = it["DocItemID"].ToString();
                    }

                    // Item details are filled from the sales item with the same document number
                    // and material. MaterialID must exist on the source row, and a material with
                    // no sales item makes the FirstOrDefault indexer throw.
                    string adjustmaterial = it["MaterialID"].ToString();
                    whereClause.Clear();
                    whereClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    whereClause.Add(new WhereClause { FieldName = "Material", Operator = WhereClauseOperator.Equal, TargetValue = adjustmaterial });
                    var salesItems = db.GetData("PTRSALESITEMS", whereClause);

                    dic["ItemType"] = salesItems.FirstOrDefault()["ItemType"].ToString();
                    dic["MaterialType"] = salesItems.FirstOrDefault()["MaterialType"].ToString();
                    dic["UnitMeasurement"] = salesItems.FirstOrDefault()["UnitTransaction"].ToString();

                    // Both quantity fields start as integer 0 rather than the string values used
                    // by the mapped fields.
                    dic["QtyAdjust"] = 0;
                    dic["QtyReal"] = 0;

                    result.Items.Add(dic);
                }
            }
            else
            {
                whereClause.Clear();
                whereClause.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                whereClause.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                whereClause.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                whereClause.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                whereClause.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTarget });
                whereClause.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemRef });
                var lstDocItem = db.GetData("PCMBSDOCREFITEM", whereClause);

                foreach (var itemSource in dicItem)
                {
                    Dictionary<string, object> it = itemSource;

                    Dictionary<string, object> dic = new Dictionary<string, object>();

                    //Mapping kolom
                    foreach (var field in lstDocItem)
                    {

                        Dictionary<string, object> doc = field;

                        string itemField = doc["ItemField"].ToString();
                        string itemFieldRef = doc["ItemFieldRef"].ToString();

                        // QualityInspectionResult is never copied from the source: RCSP rows
                        // against PO get 0004, and every other pair leaves the field out.
                        if(itemField == "QualityInspectionResult")
                        {
                            if(docType == "RCSP" && docTypeRef == "PO")
                            {
                                dic.Add(itemField, "0004");
                            }
                        }
                        else
                        {
                            if (it.ContainsKey(itemFieldRef))
                            {
                                dic.Add(itemField, it[itemFieldRef].ToString());
                            }
                        }
                    }

                    dic["DocNo"] = "";
                    dic["DocItemID"] = "";

                    // This covers FIN requests against other reference types, which get the same
                    // closed status and RefType as the FIN branch; SORD rows copied into sales
                    // items start with status 0.
                    if (transType == "FIN")
                    {
                        dic["ItemStatus"] = "2";
                        dic["RefType"] = "01";
                    }
                    else if(docType == "SORD" && tableItem == "PTRSALESITEMS")
                    {
                        dic["ItemStatus"] = "0";
                    }

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        dic["DocItemRef"] = "1";
                    }
                    else
                    {
                        // DocItemRef links each new row to its source item, so the source must
                        // carry a DocItemID column or the indexer throws.
                        dic["DocItemRef"] = it["DocItemID"].ToString();
                    }

                    result.Items.Add(dic);
                }
            }
            #endregion
            #endregion

            // The header and items were filled in place on result, so no further assembly is
            // needed.
            return result;
        }
    }
}

/*
 * Moves stock between free rows (StockStatus '0001') and reservation rows (StockStatus '0004') in
 * PMDMAT0004, lists finance documents that are due for posting today, posts payroll results as a
 * finance document, and records process runs. UpdateALOC and DeleteAlocMAT4 work as a pair: the
 * first takes a quantity out of a free row and writes a reservation row for the document, and the
 * second adds the reserved quantities back and deletes the reservation rows. Both run on the
 * class's own db and roll it back on an exception. Most SQL is built as text, with each string
 * value passed through EscapeSqlLiteral first.
 */
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SoldeVex.PriveBex.Core.Application;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using System.Configuration;
using SoldeVex.PriveBex.Data.Element;
using System.IO;
using System.Data;
using System.Globalization;

namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. A'B
        /// becomes A''B. A null value stays null, and string.Format inserts a null argument as an
        /// empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the highest ProcessID in PCMFILOPOSTLOG, or 0 when the table has no rows or the
        /// maximum is NULL.
        /// </summary>
        public int GetMaxProcessID()
        {
            int ProcessId = 0;
            // Holds the shared syncLock while reading so callers in this process that also lock on it
            // do not interleave with the read.
            lock (syncLock)
            {
                List<SoldeVex.PriveBex.Data.Access.WhereClause> whereClauses = new List<SoldeVex.PriveBex.Data.Access.WhereClause>();
                List<string> stringList = new List<string>();
                stringList.Add("MAX(ProcessID) AS Id");
                // With no where clauses the query reads one aggregate row aliased Id.
                // FirstOrDefault gives null only if the data layer returns no row at all.
                Dictionary<string, object> dictionary = this.db.GetData("PCMFILOPOSTLOG", stringList, whereClauses).FirstOrDefault();
                if (dictionary != null)
                {
                    // A NULL maximum reads as an empty string, so ProcessId stays 0 rather than
                    // failing in Convert.ToInt32.
                    if (!string.IsNullOrWhiteSpace(dictionary["Id"].ToString()))
                    {
                        ProcessId = Convert.ToInt32(dictionary["Id"].ToString());
                    }
                }

                return ProcessId;
            }
        }

        /// <summary>
        /// Returns the time of day of dt as a 24-hour string. The date part plays no role in the
        /// result.
        /// </summary>
        public string ProcessTime(DateTime dt)
        {
           
            string day = dt.Day.ToString();
            string month = dt.Month.ToString();
            string year = dt.Year.ToString();

            string Hours = dt.Hour.ToString();
            string Minutes = dt.Minute.ToString();
            string Seconds = dt.Second.ToString();

            if (day.Length == 1)
                day = "0" + day;
            if (month.Length == 1)
                month = "0" + month;
            if (Hours.Length == 1)
                Hours = "0" + Hours;
            if (Minutes.Length == 1)
                Minutes = "0" + Minutes;
            if (Seconds.Length == 1)
                Seconds = "0" + Seconds;

            // The "HH" specifier pads to two digits on a 24-hour clock, e.g. 2:05:09 PM becomes
            // 14:05:09.
            return dt.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Returns finance documents of the given company with DocStatus '2' that are due for
        /// posting today and have no successful log entry for today.
        /// </summary>
        public  List<Dictionary<string, object>> GetDocPark(string company)
        {
            string strPostingDate = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
            // Converting to the DB8 string and back gives today's date with no time part. Only its
            // Day is used below, as the RegularDate value.
            DateTime PostingDate = DateConverter.Instance.DateStrDB8ToDatetime(strPostingDate);
            string whereDef = string.Empty;
            List<Dictionary<string, object>> rs = new List<Dictionary<string, object>>();

            // There are three branches. Non-FP documents are due when their PostingDate is today.
            // FP documents with Regular '0' are due on the same rule. FP documents with Regular
            // '1' are due when today falls between StartDate and EndDate and RegularDate equals
            // today's day of month. For example, on the 5th that value is inserted as '5', not
            // '05'. The outer filter drops any DocNo that PCMFILOPOSTLOGDTL already records with
            // Status 'S' for today.
            string queryGetBackground = string.Format(@" SELECT * FROM (SELECT DocNo, DocType, DocTypeTo, CompanyID FROM PTRFINANCEHEAD WITH(NOLOCK) WHERE DocStatus = '2' 
                                                                            AND DocType <> 'FP' 
                                                                            AND PostingDate = '{0}' 
                                                                            AND CompanyID = '{2}' 
                                                                            UNION ALL 
                                                                            SELECT DocNo, DocType, DocTypeTo, CompanyID FROM PTRFINANCEHEAD WITH(NOLOCK) WHERE DocStatus = '2' 
                                                                            AND DocType = 'FP' 
                                                                            AND Regular = '0' 
                                                                            AND PostingDate = '{0}' 
                                                                            AND CompanyID = '{2}' 
                                                                            UNION ALL 
                                                                            SELECT DocNo, DocType, DocTypeTo, CompanyID FROM PTRFINANCEHEAD WITH(NOLOCK) WHERE DocStatus = '2' 
                                                                            AND DocType = 'FP' 
                                                                            AND Regular = '1' 
                                                                            AND CompanyID = '{2}' 
                                                                            AND ('{0}' BETWEEN StartDate AND EndDate) 
                                                                            AND RegularDate = '{1}' ) AS t 
                                                                            WHERE t.DocNo NOT IN ( SELECT DocNo FROM PCMFILOPOSTLOGDTL WHERE 
                                                                            Date = '{0}' AND Status = 'S' )"
                                                                            , strPostingDate, PostingDate.Day, EscapeSqlLiteral(company));

            // The rows come back as a new list that the caller owns.
            rs = db.GetDataDictionaryByQuery(queryGetBackground, ref whereDef).ToList();
            return rs;
        }

        


        /// <summary>
        /// Takes QuantitySalesPurchase out of free stock (StockStatus '0001') and records it as a
        /// reservation row with StockStatus '0004' for a SORD or PROD document. It works on the db
        /// of the document save, so its changes are kept or undone with the document; an exception
        /// rolls that back and is rethrown.
        /// </summary>
        public void UpdateALOC(string DocType, string CompanyID, string Area, string WareHouse, string Storage, string Bin, string MaterialID, decimal NewMAP, decimal QuantitySalesPurchase,
                                string TransType, string DocNo, string Token, string DocTypeRef)
        {


            // The user behind Token supplies ChangeBy on the free-stock update and
            // CreateBy/ChangeBy on the reservation row.
            UserData userData = UserData.GetByToken(Token);
            string whereDef = string.Empty;
            string sentSQL = string.Empty;
            StringBuilder query = new StringBuilder();
            IDatabase db = this.db;
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> rs = new List<Dictionary<string, object>>();



            try
            {
                StringBuilder queryGetData = new StringBuilder();
                // Each filter with an empty argument matches every value in that column. For
                // example, Bin "" selects free rows in all bins of the warehouse. Only rows with
                // status '0001' are read.
                string queryGetHeaderDataResult = string.Format(@" SELECT * FROM PMDMAT0004 WITH (NOLOCK) 
                                                                WHERE (CompanyID = '{0}' OR '{0}' = '')
                                                                AND (MaterialID = '{1}' OR '{1}' = '')
                                                                AND (LogisticAreaID = '{2}' OR '{2}' = '')
                                                                AND (WareHouse = '{3}' OR '{3}' = '')
                                                                AND (Storage = '{4}' OR '{4}' = '')
                                                                AND (Bin = '{5}' OR '{5}' = '')
                                                                AND (StockStatus = '0001')", EscapeSqlLiteral(CompanyID), EscapeSqlLiteral(MaterialID), EscapeSqlLiteral(Area), EscapeSqlLiteral(WareHouse), EscapeSqlLiteral(Storage), EscapeSqlLiteral(Bin));
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGet = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGetresult = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                DataConfigSection config = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                DbAccess dbGetParent = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);
                queryGetData.Append(queryGetHeaderDataResult);
                int affectedRowsResult = dbGetParent.ExecuteNonQuery(paraGet, ref paraGetresult, true, queryGetData.ToString(), ref whereDef);
                List<Dictionary<string, object>> freeStockRows = db.GetDataDictionaryByQuery(queryGetData.ToString(), ref whereDef).ToList();


                StringBuilder queryGetData3 = new StringBuilder();
                // The maximum SeqID is taken over the material alone, across all companies and
                // locations. The new reservation row gets that value plus one, e.g. 7 gives 8.
                string queryGetHeaderDataResult3 = string.Format(@" SELECT MAX(SeqID) AS SeqID FROM PMDMAT0004 WITH (NOLOCK) 
                                                                WHERE (MaterialID = '{0}' OR '{0}' = '') ", EscapeSqlLiteral(MaterialID));
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGet3 = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGetresult3 = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                queryGetData3.Clear();
                queryGetData3.Append(queryGetHeaderDataResult3);
                int affectedRowsResult3 = dbGetParent.ExecuteNonQuery(paraGet3, ref paraGetresult3, true, queryGetData3.ToString(), ref whereDef);
                Dictionary<string, object> maxSeqRow = db.GetDataDictionaryByQuery(queryGetData3.ToString(), ref whereDef).FirstOrDefault();

                // When no row matches, MAX returns NULL and SeqID is an empty string.
                // Convert.ToInt32 then throws in the SORD and PROD branches, and the catch below
                // rethrows it.
                string SeqID = maxSeqRow["SeqID"].ToString();

                decimal MAP = 0;
                StringBuilder queryGetData2 = new StringBuilder();
                // MAP is read from the material master PMDMAT0001. It is used only when the caller
                // passes no positive NewMAP.
                string queryGetHeaderDataResult2 = string.Format(@" SELECT MAP FROM PMDMAT0001 WITH (NOLOCK) 
                                                                WHERE (MaterialID = '{0}' OR '{0}' = '') ", EscapeSqlLiteral(MaterialID));
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGet2 = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGetresult2 = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                queryGetData2.Clear();
                queryGetData2.Append(queryGetHeaderDataResult2);
                int affectedRowsResult2 = dbGetParent.ExecuteNonQuery(paraGet2, ref paraGetresult2, true, queryGetData2.ToString(), ref whereDef);
                Dictionary<string, object> materialRow = db.GetDataDictionaryByQuery(queryGetData2.ToString(), ref whereDef).FirstOrDefault();

                // A material without a master row keeps MAP 0.
                if (materialRow != null)
                    MAP = Convert.ToDecimal(materialRow["MAP"].ToString());

                // When no free row matches the filters, the method ends without any change and
                // without an error.
                if (freeStockRows.Count() > 0)
                {
                    // Only the first matching free row's Qty is checked against the requested
                    // quantity.
                    string Qty = freeStockRows.FirstOrDefault()["Qty"].ToString();

                    // The request is allocated only when the free Qty is at least
                    // QuantitySalesPurchase. Otherwise nothing is written. For example, a free Qty
                    // of 3 with a request of 4 leaves stock untouched.
                    if ((Convert.ToDecimal(Qty) > QuantitySalesPurchase) || (Convert.ToDecimal(Qty) == QuantitySalesPurchase))
                    {
                        decimal QtyUpdate = 0;
                        decimal TotalValuation = 0;
                        QtyUpdate = Convert.ToDecimal(Qty) - QuantitySalesPurchase;

                        // A NewMAP of zero or less falls back to the material's MAP, so the
                        // valuation follows the master price.
                        if (NewMAP <= 0)
                            NewMAP = MAP;

                        // Worked example: free Qty 10, request 4, NewMAP 0 and MAP 2.5 give a
                        // remaining Qty of 6 and a TotalValuation of 15. The reservation row then
                        // gets Qty 4 and valuation 10.
                        TotalValuation = QtyUpdate * NewMAP;


                        query.Clear();
                        // The same filters as the select are used, so every free row they match is
                        // set to the same remaining Qty and valuation. The decimals are inserted
                        // as text with a decimal point, whatever the culture.
                        string queryUpdateData = string.Format(@"UPDATE PMDMAT0004 SET Qty = '" + QtyUpdate.ToString(CultureInfo.InvariantCulture) + "', " +
                                                    "TotalValuation = '" + TotalValuation.ToString(CultureInfo.InvariantCulture) + "', " +
                                                    "ChangeBy = '" + EscapeSqlLiteral(userData.UserName) + "', " +
                                                    "ChangeDate = '" + SoldeVex.PriveBex.Core.Util.DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' " +
                                                    "WHERE " +
                                                    "(CompanyID = '" + EscapeSqlLiteral(CompanyID) + "' OR '" + EscapeSqlLiteral(CompanyID) + "' = '') " +
                                                    "AND (MaterialID = '" + EscapeSqlLiteral(MaterialID) + "' OR '" + EscapeSqlLiteral(MaterialID) + "' = '') " +
                                                    "AND (LogisticAreaID = '" + EscapeSqlLiteral(Area) + "' OR '" + EscapeSqlLiteral(Area) + "' = '') " +
                                                    "AND (WareHouse = '" + EscapeSqlLiteral(WareHouse) + "' OR '" + EscapeSqlLiteral(WareHouse) + "' = '') " +
                                                    "AND (Storage = '" + EscapeSqlLiteral(Storage) + "' OR '" + EscapeSqlLiteral(Storage) + "' = '') " +
                                                    "AND (Bin = '" + EscapeSqlLiteral(Bin) + "' OR '" + EscapeSqlLiteral(Bin) + "' = '') " +
                                                    "AND StockStatus = '0001' ");

                        query.Append(queryUpdateData);
                        result = db.GetDataDictionaryByQuery(query.ToString(), ref whereDef);
                        rs.AddRange(result);

                        // The table object is bound to the same db as the update, so the new row
                        // joins the update in one unit of work.
                        SoldeVex.PriveBex.Data.Access.SolreraDataTable mdt = new SoldeVex.PriveBex.Data.Access.SolreraDataTable(db, "PMDMAT0004");
                        List<SoldeVex.PriveBex.Data.Access.TableStructure> fieldStructure = mdt.FieldStructure = db.GetTableStructure("PMDMAT0004").ToList();
                        List<SoldeVex.PriveBex.Data.Access.TableKey> fieldName = null;
                        fieldName = db.GetTableKey("PMDMAT0004").ToList();

                        List<Dictionary<string, object>> AllRow = new List<Dictionary<string, object>>();
                        Dictionary<string, object> row1 = new Dictionary<string, object>();

                        #region AddNewRow

                        // A SORD reservation copies the location of the request and the StockType
                        // of the first free row. It stores DocNo in both DocIDRef and SORDID,
                        // which is the column DeleteAlocMAT4 searches on.
                        if (DocType == "SORD")
                        {
                            row1.Add("MaterialID", MaterialID);
                            row1.Add("SeqID", Convert.ToInt32(SeqID) + 1);
                            row1.Add("CompanyID", CompanyID);
                            row1.Add("LogisticAreaID", Area);
                            row1.Add("Warehouse", WareHouse);
                            row1.Add("Storage", Storage);
                            row1.Add("Bin", Bin);
                            row1.Add("StockStatus", "0004");
                            row1.Add("StockType", freeStockRows.FirstOrDefault()["StockType"].ToString());
                            row1.Add("GLValuationID", "");
                            row1.Add("Qty", QuantitySalesPurchase.ToString(CultureInfo.InvariantCulture));
                            row1.Add("TotalValuation", (QuantitySalesPurchase) * (NewMAP));
                            row1.Add("Currency", "IDR");
                            row1.Add("Sequence", 1);
                            row1.Add("SerialNumber", "12345");
                            row1.Add("CreateBy", userData.UserName);
                            row1.Add("CreateDate", SoldeVex.PriveBex.Core.Util.DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                            row1.Add("ChangeBy", userData.UserName);
                            row1.Add("ChangeDate", SoldeVex.PriveBex.Core.Util.DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                            row1.Add("TransTypeRef", TransType);
                            row1.Add("DocTypeRef", DocType);
                            row1.Add("DocIDRef", DocNo);
                            row1.Add("SORDID", DocNo);
                            row1.Add("PRODID", "");
                            row1.Add("INTRID", "");
                            row1.Add("POID", "");

                            AllRow.Add(row1);
                        }

                        // A PROD reservation also takes the next SeqID but sets no StockType. The
                        // DocNo goes to PRODID. For any other DocType, free stock
                        // is still reduced but no reservation row is written.
                        if (DocType == "PROD")
                        {
                            row1.Add("MaterialID", MaterialID);
                            row1.Add("SeqID", Convert.ToInt32(SeqID) + 1);
                            row1.Add("CompanyID", CompanyID);
                            row1.Add("LogisticAreaID", Area);
                            row1.Add("Warehouse", WareHouse);
                            row1.Add("Storage", Storage);
                            row1.Add("Bin", Bin);
                            row1.Add("StockStatus", "0004");
                            row1.Add("GLValuationID", "");
                            row1.Add("Qty", QuantitySalesPurchase);
                            row1.Add("TotalValuation", (QuantitySalesPurchase) * (NewMAP));
                            row1.Add("Currency", "IDR");
                            row1.Add("Sequence", 1);
                            row1.Add("SerialNumber", "12345");
                            row1.Add("CreateBy", userData.UserName);
                            row1.Add("CreateDate", SoldeVex.PriveBex.Core.Util.DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                            row1.Add("ChangeBy", userData.UserName);
                            row1.Add("ChangeDate", SoldeVex.PriveBex.Core.Util.DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                            row1.Add("TransTypeRef", TransType);
                            row1.Add("DocTypeRef", DocType);
                            row1.Add("DocIDRef", DocNo);
                            row1.Add("SORDID", "");
                            row1.Add("PRODID", DocNo);
                            row1.Add("INTRID", "");
                            row1.Add("POID", "");

                            AllRow.Add(row1);
                        }
                        #endregion

                        // Pending deletes are cleared so the save writes only the one new
                        // reservation row.
                        if (mdt.DeleteDataRows != null)
                            mdt.DeleteDataRows.Clear();
                        mdt.NewDataRows = AllRow;
                        // SaveNonCommit takes the Token and saves on the shared db. Keeping or
                        // undoing the change is left to the transaction of the document save.
                        mdt.SaveNonCommit(Token);
                    }
                }
            }
            catch (Exception e)
            {
                sentSQL = e.Message;
                ((DbInstance)((DatabaseBase)db).Database).RollBackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Releases reservations for DocNo. Only rows whose SORDID equals DocNo and whose status is
        /// '0004' are found, so reservations stored under PRODID are not matched here. It works on
        /// the db of the document save; an exception rolls that back and is rethrown.
        /// </summary>
        public void DeleteAlocMAT4(string DocType, string TransType, string DocNo, string Token, string DocTypeRef)
        {


            // The user behind Token is written as ChangeBy on each free row that gets quantity
            // back.
            UserData userData = UserData.GetByToken(Token);
            string whereDef = string.Empty;
            string sentSQL = string.Empty;
            StringBuilder query = new StringBuilder();
            IDatabase db = this.db;
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();



            try
            {
                query.Clear();

                StringBuilder queryGetData = new StringBuilder();
                // Reservations are found only by SORDID and status '0004'. DocType, TransType and
                // DocTypeRef do not narrow the search.
                string queryGetHeaderDataResult = string.Format(@" SELECT * FROM PMDMAT0004 WITH (NOLOCK) 
                                                                WHERE SORDID = '{0}' 
                                                                AND StockStatus = '0004' ", EscapeSqlLiteral(DocNo));
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGet = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraGetresult = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                DataConfigSection config = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                DbAccess dbGetParent = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);
                queryGetData.Append(queryGetHeaderDataResult);
                int affectedRowsResult = dbGetParent.ExecuteNonQuery(paraGet, ref paraGetresult, true, queryGetData.ToString(), ref whereDef);
                List<Dictionary<string, object>> reservedRows = dbGetParent.ExecuteToDictionary(paraGet, ref paraGetresult, queryGetData.ToString(), ref whereDef);

                decimal SumQty = 0;
                // Each reservation row returns its own Qty to the free rows at its own company,
                // material, area, warehouse, storage and bin. With no reservations the loop does
                // nothing.
                foreach (Dictionary<string, object> qData in reservedRows)
                {
                    decimal RowQty = Convert.ToDecimal(qData["Qty"].ToString());
                    SumQty = SumQty + RowQty;

                    query.Clear();
                    // For example, a reservation of 4 at a location whose free row holds 6 raises
                    // that free row to 10. An empty location field in the reservation matches
                    // every value, so more free rows can be raised.
                    string queryUpdateData = string.Format(@"UPDATE PMDMAT0004 SET Qty = Qty + '" + RowQty.ToString(CultureInfo.InvariantCulture) + "', " +
                                                " ChangeBy = '" + EscapeSqlLiteral(userData.UserName) + "', " +
                                                " ChangeDate = '" + SoldeVex.PriveBex.Core.Util.DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' " +
                                                " WHERE " +
                                                " (CompanyID = '" + EscapeSqlLiteral(qData["CompanyID"].ToString()) + "' OR '" + EscapeSqlLiteral(qData["CompanyID"].ToString()) + "' = '') " +
                                                " AND (MaterialID = '" + EscapeSqlLiteral(qData["MaterialID"].ToString()) + "' OR '" + EscapeSqlLiteral(qData["MaterialID"].ToString()) + "' = '') " +
                                                " AND (LogisticAreaID = '" + EscapeSqlLiteral(qData["LogisticAreaID"].ToString()) + "' OR '" + EscapeSqlLiteral(qData["LogisticAreaID"].ToString()) + "' = '') " +
                                                " AND (Warehouse = '" + EscapeSqlLiteral(qData["Warehouse"].ToString()) + "' OR '" + EscapeSqlLiteral(qData["Warehouse"].ToString()) + "' = '') " +
                                                " AND (Storage = '" + EscapeSqlLiteral(qData["Storage"].ToString()) + "' OR '" + EscapeSqlLiteral(qData["Storage"].ToString()) + "' = '') " +
                                                " AND (Bin = '" + EscapeSqlLiteral(qData["Bin"].ToString()) + "' OR '" + EscapeSqlLiteral(qData["Bin"].ToString()) + "' = '') " +
                                                " AND StockStatus = '0001' ");

                    query.Append(queryUpdateData);
                    result = db.GetDataDictionaryByQuery(query.ToString(), ref whereDef);

                }

                query.Clear();
                // The reservations are deleted only after all quantities are restored, on the same
                // db, so both are kept or undone together.
                string queryDeleteData = string.Format(@" DELETE FROM PMDMAT0004 
                                                            WHERE SORDID = '{0}' 
                                                            AND StockStatus = '0004' ", EscapeSqlLiteral(DocNo));

                query.Append(queryDeleteData);
                // If nothing was reserved, the delete removes no rows.
                result = db.GetDataDictionaryByQuery(query.ToString(), ref whereDef);
                

            }
            catch (Exception e)
            {
                sentSQL = e.Message;
                ((DbInstance)((DatabaseBase)db).Database).RollBackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Posts the payroll results of RunPeriod for the company, pay group, area, cost center and
        /// employee filters (Business.PY.PY.FinanceJournal) as one new document of trans type FIN
        /// (the doc type whose items go to PTRFINANCEITEM) through SaveDocument. Nothing to post,
        /// an unbalanced journal or a failed save leaves its reason in errorMessage.
        /// </summary>
        public void UpdateHRTOFIN(string CompanyID, string PayGroup, string EmployeeArea, string CostCenter, string EmployeeID, string RunPeriod, string MenuID, string UserID, string Token, string PostingDate, ref SolreraMessage errorMessage)
        {
            // FinanceJournal returns the journal header and fills items with its lines. The
            // errorMessage it sets is passed back to the caller unchanged.
            List<Dictionary<string, object>> items;
            Dictionary<string, object> header = new Business.PY.PY().FinanceJournal(CompanyID, PayGroup, EmployeeArea, CostCenter, EmployeeID, RunPeriod, MenuID, Token, PostingDate, out items, ref errorMessage);
            // A null header means there is nothing to post, so no document is saved.
            if (header == null) return;
            List<WhereClause> wc = new List<WhereClause>();
            // Looks up the doc types that are registered for trans type FIN and keep their items
            // in PTRFINANCEITEM.
            wc.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = "FIN" });
            wc.Add(new WhereClause() { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "PTRFINANCEITEM" });
            // When several doc types match, the first in ordinal order is used. For example, "FJ"
            // is chosen before "FP", and uppercase letters sort before lowercase ones.
            var docType = db.GetData("PCMBSTRANSLIST", wc).OrderBy(t => t["DocType"].ToString(), StringComparer.Ordinal).FirstOrDefault();
            if (docType == null)
            {
                errorMessage = new SolreraMessage() { type = MessageType.Error, text = "Trans type FIN has no doc type with items in PTRFINANCEITEM." };
                return;
            }
            // The header takes the chosen doc type, so SaveDocument and the saved record agree on
            // it.
            header["DocType"] = docType["DocType"].ToString();
            string docNo = string.Empty;
            // Each journal line is wrapped as a dictionary keyed by its table name,
            // PTRFINANCEITEM. WithAdd saves it as a new document, and docNo receives whatever
            // number SaveDocument assigns.
            SaveDocument("FIN", header["DocType"].ToString(), new List<Dictionary<string, object>>() { header },
                items.Select(i => new Dictionary<string, object>() { { "PTRFINANCEITEM", i } }).ToList(), ActionSave.WithAdd, false, false, Token, ref docNo, ref errorMessage);
        }

        /// <summary>
        /// Records one PCMBSPROCRUNDETAIL row for a document taking part in process ProcessIDNew at
        /// step SeqNew. It then raises the enterprise counter for ProcessID so it is not below
        /// ProcessIDNew.
        /// </summary>
        public void SaveTableProcess(string TransType, string DocType, string DocNo, string ProcessIDNew, string SeqNew, string Token)
        {
            UserData userData = UserData.GetByToken(Token);
            string whereDef = string.Empty;
            string sentSQL = string.Empty;
            StringBuilder query = new StringBuilder();
            // This method uses a db created from DatabaseFactory, not the class's own db. Its row
            // is therefore saved apart from any document save running on the class's db.
            IDatabase db = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            try
            {
                StringBuilder queryGetData = new StringBuilder();
                DataConfigSection config = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                SoldeVex.PriveBex.Data.Access.DbParameter[] para = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                SoldeVex.PriveBex.Data.Access.DbParameter[] paraValue = new SoldeVex.PriveBex.Data.Access.DbParameter[] { };
                DbAccess dbGetParent = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);
                // ProcessStatus is written as an empty string for every new run row.
                string ProcessStatus = string.Empty;

                #region saveTable
                SolreraDataTable mdt = new SolreraDataTable(db, "PCMBSPROCRUNDETAIL");
                List<TableStructure> fieldStructure = mdt.FieldStructure = db.GetTableStructure("PCMBSPROCRUNDETAIL").ToList();
                List<TableKey> fieldName = new List<TableKey>();
                fieldName = db.GetTableKey("PCMBSPROCRUNDETAIL").ToList();

                List<Dictionary<string, object>> AllRow = new List<Dictionary<string, object>>();
                Dictionary<string, object> row1 = new Dictionary<string, object>();

                // ProcessID and Sequence are stored as the strings passed in. Together they
                // identify this document's step in the run.
                row1.Add("ProcessID", ProcessIDNew);
                row1.Add("Sequence", SeqNew);
                row1.Add("TrasanctionType", TransType);
                row1.Add("DocumentType", DocType);
                row1.Add("DocumentID", DocNo);
                row1.Add("CreateBY", userData.UserName);
                row1.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                row1.Add("ChangeBy", userData.UserName);
                row1.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                row1.Add("ProcessStatus", ProcessStatus);
                AllRow.Add(row1);

                if (mdt.DeleteDataRows != null)
                    mdt.DeleteDataRows.Clear();
                mdt.NewDataRows = AllRow;
                // Pending deletes are cleared first so only the single new run row is saved.
                mdt.SaveNonCommit(Token);
                #endregion

                //*Note: Update Number Emterprise
                string numberEnterprise = string.Format("UPDATE PCMBSENTERPRISENUMBERDOC SET CurrentID = '{0}' WHERE TableName = 'PCMBSPROCRUNDETAIL' " +
                    "AND FieldName = 'ProcessID' AND CONVERT(DECIMAL(18,0),CurrentID) < CONVERT(DECIMAL(18,0),'{1}') ", EscapeSqlLiteral(ProcessIDNew), EscapeSqlLiteral(ProcessIDNew));
                // The counter only moves up. For example, with CurrentID 40 and ProcessIDNew 42 it
                // becomes 42, while with ProcessIDNew 38 it stays 40. Both values are compared as
                // DECIMAL(18,0), so '9' counts as lower than '10'.
                query.Append(numberEnterprise);
                dbGetParent.ExecuteNonQuery(para, ref paraValue, true, query.ToString(), ref whereDef);
                result = dbGetParent.ExecuteToDictionary(para, ref paraValue, query.ToString(), ref whereDef);

            }
            catch (Exception e)
            {
                // The db of this method is rolled back and the exception is not rethrown, so the
                // caller receives no error from a failed save.
                sentSQL = e.Message;
                ((DbInstance)((DatabaseBase)db).Database).RollBackTransaction();
            }
     
        }

    }
}

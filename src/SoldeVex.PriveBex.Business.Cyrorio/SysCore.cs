/*
 * Saves business documents inside one database transaction and builds new documents prefilled from
 * reference documents. SaveDocument drives a save. It finds the header table for the transaction
 * type and runs pre-save hooks loaded from PCMEPSYSACTMETH. It then calls SaveDocHeader, which
 * numbers the document, fills IDs and discount, invoice and faktur numbers, and logs a process
 * step through SaveTableProcess. SaveDocDetail, the post-save hooks and, for production, a stock
 * update follow, and the save ends in a commit or a rollback. GetReferenceDoc and
 * GetReferenceDocNew map a reference header and its items into a new document through
 * PCMBSDOCREFITEM and add tax lines for finance documents. Several helpers build a separate
 * DbAccess from the SolreraDataAccess configuration section instead of going through db, and the
 * last group of methods writes mass-posting log headers and details with an immediate Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Globalization;

using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Data.Core;

using SoldeVex.PriveBex.Implementation.CYRORIO.Production.FENNOLOR;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;

namespace SoldeVex.PriveBex.Business.Cyrorio
{
    /// <summary>
    /// Service for saving business documents (header and detail rows), numbering them, building
    /// follow-up documents from a reference document, and logging mass posting runs. Most members
    /// read and write through the shared db connection.
    /// </summary>
    public class SysCore
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance creates the
        /// object.
        /// </summary>
        private static SysCore instance = null;
        /// <summary>
        /// Holds a user-facing error text set just before a throw. SaveDocument clears it at the
        /// start of every save and reports it instead of the raw exception text when it is set, so
        /// a throw that sets it controls the message the caller sees.
        /// </summary>
        string warningerror = "";
        string iscountingprofit = "Y";
        /// <summary>
        /// Database object created in the constructor and used by every save and lookup of this
        /// instance. SaveDocument casts it to DatabaseBase to open, commit and roll back the
        /// transaction, so the factory has to return a DatabaseBase for saves to work.
        /// </summary>
        public IDatabase db;
        /// <summary>
        /// Lock object held by GetMaxProcessID. It is an instance field, so two SysCore objects
        /// each have their own.
        /// </summary>
        private object processIdLock = new object();

        public SysCore()
        {
            // Each SysCore gets its own database object from the factory; every save path of this
            // instance then works through that one object and its open transaction.
            db = DatabaseFactory.Create();
        }

        /// <summary>
        /// Lazily created shared instance. Every caller using Instance shares the same db object
        /// and the same warningerror field.
        /// </summary>
        public static SysCore Instance
        {
            get
            {
                if (instance == null)
                    instance = new SysCore();
                return instance;
            }
        }

        #region Document

        private List<Dictionary<string, object>> DataHeader { get; set; }
        private List<Dictionary<string, object>> DataDetail { get; set; }

        private List<Dictionary<string, object>> AccBalanceCurrent { get; set; }
        private List<Dictionary<string, object>> AccBalance { get; set; }

        #region Save Header
        /// <summary>
        /// Looks up the TransType registered for tableName in PCMBSTRANSHEADER, then saves through
        /// the overload below. A table with no registration row makes FirstOrDefault return null,
        /// so the indexer throws.
        /// </summary>
        public string SaveDocHeader(string tableName, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, UserData user, string Token)
        {
            // Filter list for the registration lookup: PCMBSTRANSHEADER rows whose TableName
            // equals the table being saved.
            var s = new List<WhereClause>();
            s.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
            var trans = db.GetData("PCMBSTRANSHEADER", s).FirstOrDefault();
            string transType = trans["TransType"].ToString();
            // Delegates with the looked-up transaction type; every other argument passes through
            // unchanged.
            return SaveDocHeader(tableName, transType, data, action, forceAction, simulate, user, Token);
        }

        /// <summary>
        /// Saves header rows without committing. The caller owns the transaction. Insert returns
        /// the newly generated number, Update returns the DocNo of the first row, and Delete alone
        /// returns an empty string.
        /// </summary>
        public string SaveDocHeader(string tableName, string transType, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, UserData user, string Token)
        {
            // Stays empty for Delete, and for Insert when no numbering row or number field
            // applies.
            string result = String.Empty;

            // One table wrapper carries every delete, insert and update this method sends for the
            // header table.
            SolreraDataTable table = new SolreraDataTable(db, tableName);
            // The wrapper gets the table's column structure before any rows are queued on it.
            table.FieldStructure = db.GetTableStructure(tableName).ToList();

            // nextno holds the most recently issued document number. Insert returns it, so when
            // several rows are numbered only the last row's number comes back to the caller.
            string nextno = "";

            // startnum is the running counter. It starts at the stored CurrentID and moves forward
            // per numbered row, so consecutive rows in one call get consecutive numbers.
            string startnum = "";

            // Zero string rebuilt for each numbered row from the current counter's width.
            string prefix = "";

            // processId, procNo, proc and doc are filled while the rows are walked and read again
            // after the loop, so the last row that sets them decides what SaveTableProcess logs.
            string processId = string.Empty;
            string procNo = string.Empty;
            string proc = string.Empty;
            string doc = string.Empty;

            // With forceAction set, the given rows are deleted first, before any Insert or Update
            // branch below re-writes them. With Delete alone, only this step runs.
            if (action == ActionSave.Delete || forceAction)
            {
                // Every given row is queued for deletion and sent without commit, so
                // SaveDocument's commit or rollback decides whether the delete stays.
                table.DeleteDataRows = data.ToList();
                table.SaveNonCommit(Token);
            }

            if (action == ActionSave.Insert)
            {
                // Name of the column that carries the document number; it stays empty when the
                // table has no numbering row.
                string fieldName = string.Empty;
                var s = new List<WhereClause>();
                s.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
                // The running-number row for this table tells which field carries the document
                // number and its current value. When no row exists, fieldName stays empty and no
                // number is generated.
                var sn = db.GetData("PCMBSENTERPRISENUMBERDOC", s).FirstOrDefault();
                if (sn != null)
                {
                    startnum = sn["CurrentID"].ToString();
                    fieldName = sn["FieldName"].ToString();
                }

                // Each row is numbered, stamped and completed in turn before anything is inserted.
                foreach (var dataitem in data)
                {
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        // Rows without the number column are neither numbered nor counted, so they
                        // do not advance the counter.
                        if (dataitem.ContainsKey(fieldName))
                        {
                            // Builds a run of zeros as long as the stored number, so the
                            // incremented value keeps at least the same width. For example,
                            // CurrentID "000123" gives prefix "000000", next value 124, and a
                            // result of "000124"; "999" gives "1000".
                            prefix = "";
                            for (var i = 0; i < startnum.Length; i++)
                            {
                                prefix = prefix + "0";
                            }

                            // long.Parse throws on a CurrentID that is not a plain integer, which
                            // ends the save and lets SaveDocument roll back.
                            nextno = (long.Parse(startnum) + 1).ToString();
                            nextno = prefix.Substring(0, Math.Max(0, prefix.Length - nextno.Length)) + nextno;
                            // Carries the issued value forward so the next row in data receives
                            // the following number rather than the same one.
                            startnum = nextno;

                            List<SolreraDataField> fields = new List<SolreraDataField>();
                            // The number is written as a string, so the zero-padded form reaches
                            // the counter row unchanged.
                            fields.Add(new SolreraDataField() { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = nextno });
                            fields.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName });
                            fields.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                            List<WhereClause> wheres = new List<WhereClause>();
                            wheres.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
                            wheres.Add(new WhereClause { FieldName = "FieldName", Operator = WhereClauseOperator.Equal, TargetValue = fieldName });
                            // The new value is written both to the table's numbering row and to
                            // the transaction type, so both counters stay on the number just
                            // issued.
                            db.UpdateData("PCMBSENTERPRISENUMBERDOC", fields, wheres);

                            // The same field and filter lists are cleared and reused for the
                            // second counter update.
                            fields.Clear();
                            fields.Add(new SolreraDataField() { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = nextno });
                            fields.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName });
                            fields.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                            wheres.Clear();
                            // The transaction-type counter row is matched by TransType alone, so
                            // every table registered under that type shares it.
                            wheres.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                            db.UpdateData("PCMBSTRANSTYPE", fields, wheres);

                            // The issued number goes into the row's own number column.
                            dataitem[fieldName] = nextno;
                        }
                    }

                    // Audit columns are filled only when the caller's dictionary already has the
                    // key; missing keys are not added.
                    if (dataitem.ContainsKey("CreateBy"))
                    {
                        dataitem["CreateBy"] = user.UserName;
                    }

                    if (dataitem.ContainsKey("CreateDate"))
                    {
                        // DatetimeToDateStrDB14 gives the date-time text form used for every audit
                        // stamp in this class.
                        dataitem["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }

                    if (dataitem.ContainsKey("ChangeBy"))
                    {
                        dataitem["ChangeBy"] = user.UserName;
                    }

                    if (dataitem.ContainsKey("ChangeDate"))
                    {
                        dataitem["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }

                    // SPK documents also carry their own number in the SPK field.
                    if(dataitem.ContainsKey("SPK") && dataitem["DocType"].ToString() == "SPK")
                    {
                        // nextno is still empty when no numbering row or number field applied, and
                        // then SPK is set to an empty string. The DocType check above reads the
                        // key without a ContainsKey test, so a row with SPK but no DocType throws.
                        dataitem["SPK"] = nextno;
                    }

                    // docdate stays empty when the row has no DocDate; together with doc it is
                    // passed to both ID procedures below.
                    string docdate = "";
                    if (dataitem.ContainsKey("DocDate"))
                    {
                        docdate = dataitem["DocDate"].ToString();
                    }

                    if (dataitem.ContainsKey("DocType"))
                    {
                        // doc is read here so the ID procedures see this row's type; it is read
                        // again further down for the discount and invoice rules.
                        doc = dataitem["DocType"].ToString();
                    }

                    // An empty ExternalID is filled by the CKJLPRODEXTID procedure from the doc
                    // type and doc date. The procedure must return a row with ExtID; otherwise
                    // FirstOrDefault yields null and this throws.
                    if (dataitem.ContainsKey("ExternalID") && dataitem["ExternalID"].ToString() == "")
                    {
                        // Execute Procedure to Cyrorio Prod Ext ID
                        string conID = string.Empty;
                        // Each ID lookup builds its own DbAccess from the SolreraDataAccess
                        // section. GetSection with an as-cast gives null if the section is
                        // missing, and reading cfg's members then throws.
                        List<Dictionary<string, object>> processres = new List<Dictionary<string, object>>();
                        StringBuilder sbSQLitem = new StringBuilder();
                        DataConfigSection cfg = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                        DbParameter[] dbParamItem = new DbParameter[] { };
                        DbParameter[] dbParamItemNull = new DbParameter[] { };
                        DbAccess dbProcess = new DbAccess(cfg.DatabaseType, cfg.Server, cfg.Database, cfg.User, cfg.Password);

                        // Values are embedded in the SQL text, so QuoteSql doubles their single
                        // quotes first.
                        string querry = string.Format("EXEC CKJLPRODEXTID '{0}', '{1}' ", QuoteSql(doc), QuoteSql(docdate));
                        sbSQLitem.Append(querry);
                        dbProcess.ExecuteNonQuery(dbParamItem, out dbParamItemNull, true, sbSQLitem.ToString(), out conID);
                        // The procedure's result set is read into dictionaries, and the first row
                        // supplies the value used below.
                        processres = dbProcess.ExecuteToDictionary(dbParamItem, out dbParamItemNull, sbSQLitem.ToString(), out conID);
                        var exid = processres.FirstOrDefault()["ExtID"].ToString();

                        dataitem["ExternalID"] = exid;
                    }

                    // An empty InternalID is filled the same way by CKJLPRODINTID, which must
                    // return an IntID column.
                    if (dataitem.ContainsKey("InternalID") && dataitem["InternalID"].ToString() == "")
                    {
                        // Execute Procedure to Cyrorio Prod Int ID
                        string conID = string.Empty;
                        List<Dictionary<string, object>> processres = new List<Dictionary<string, object>>();
                        StringBuilder sbSQLitem = new StringBuilder();
                        DataConfigSection cfg = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                        DbParameter[] dbParamItem = new DbParameter[] { };
                        DbParameter[] dbParamItemNull = new DbParameter[] { };
                        // Same separate connection setup as the external ID lookup.
                        DbAccess dbProcess = new DbAccess(cfg.DatabaseType, cfg.Server, cfg.Database, cfg.User, cfg.Password);

                        string querry = string.Format("EXEC CKJLPRODINTID '{0}', '{1}' ", QuoteSql(doc), QuoteSql(docdate));
                        sbSQLitem.Append(querry);
                        dbProcess.ExecuteNonQuery(dbParamItem, out dbParamItemNull, true, sbSQLitem.ToString(), out conID);
                        processres = dbProcess.ExecuteToDictionary(dbParamItem, out dbParamItemNull, sbSQLitem.ToString(), out conID);
                        // The IntID column of the first result row becomes the row's internal ID.
                        var intid = processres.FirstOrDefault()["IntID"].ToString();

                        dataitem["InternalID"] = intid;
                    }



                    // An existing ProcessID gets the next step number after the highest Sequence
                    // already logged for it. An empty ProcessID starts a new process at step 1.
                    if (dataitem.ContainsKey("ProcessID"))
                    {
                        if (dataitem["ProcessID"].ToString() != "")
                        {
                            // A given ProcessID is kept as it is; only the step number is worked
                            // out.
                            proc = dataitem["ProcessID"].ToString();
                            s.Clear();
                            s.Add(new WhereClause { FieldName = "ProcessID", Operator = WhereClauseOperator.Equal, TargetValue = proc });
                            // Sorting is done on the raw Sequence value. If no detail row exists
                            // for the given ProcessID, seq is null and this throws.
                            var seq = db.GetData("PCMBSPROCRUNDETAIL", s).OrderByDescending(x => x["Sequence"]).FirstOrDefault();
                            // The next step is the stored Sequence plus one, converted as a
                            // decimal; for example, a highest Sequence of "3" gives procNo "4".
                            procNo = (Convert.ToDecimal(seq["Sequence"].ToString()) + 1).ToString();
                        }
                        else
                        {
                            // The process counter row is the PCMBSENTERPRISENUMBERDOC entry for
                            // PCMBSPROCRUNDETAIL and ProcessID. A missing row makes sns null and
                            // the next read throws.
                            s.Clear();
                            s.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "PCMBSPROCRUNDETAIL" });
                            s.Add(new WhereClause { FieldName = "FieldName", Operator = WhereClauseOperator.Equal, TargetValue = "ProcessID" });
                            var sns = db.GetData("PCMBSENTERPRISENUMBERDOC", s).FirstOrDefault();
                            // The counter is only read here. SaveTableProcess moves it up after
                            // the rows are saved, so two saves in between would read the same
                            // value.
                            processId = sns["CurrentID"].ToString();

                            // Execute Procedure Formating
                            string conID1 = string.Empty;
                            List<Dictionary<string, object>> processres1 = new List<Dictionary<string, object>>();
                            StringBuilder sbSQLitem1 = new StringBuilder();
                            DataConfigSection cfg1 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                            DbParameter[] dbParamItem1 = new DbParameter[] { };
                            DbParameter[] dbParamItemNull1 = new DbParameter[] { };
                            // A separate connection is used only to run the padding query.
                            DbAccess dbProcess1 = new DbAccess(cfg1.DatabaseType, cfg1.Server, cfg1.Database, cfg1.User, cfg1.Password);

                            // The database pads the next process number to 8 characters with
                            // leading zeros. For example, CurrentID "41" becomes "00000042".
                            string querry1 = string.Format("DECLARE @a VARCHAR(8) = RIGHT(('0000000' + '{0}'),8) SELECT @a AS a ", (Convert.ToDecimal(processId) + 1).ToString());
                            sbSQLitem1.Append(querry1);
                            dbProcess1.ExecuteNonQuery(dbParamItem1, out dbParamItemNull1, true, sbSQLitem1.ToString(), out conID1);
                            processres1 = dbProcess1.ExecuteToDictionary(dbParamItem1, out dbParamItemNull1, sbSQLitem1.ToString(), out conID1);
                            // Column a of the single result row is the padded process ID.
                            proc = processres1.FirstOrDefault()["a"].ToString();


                            procNo = "1";
                        }

                        // proc and procNo are kept for the SaveTableProcess call after the rows
                        // are saved, so only the last row's process values are logged.
                        dataitem["ProcessID"] = proc;
                    }

                    if (dataitem.ContainsKey("DocType"))
                    {
                        // doc follows this row's DocType, which also keeps it in step with the
                        // last row for SaveTableProcess.
                        doc = dataitem["DocType"].ToString();

                        // Discount number read for this row only.
                        var docNoDiskon = string.Empty;
                        if (dataitem.ContainsKey("DiscountNo"))
                        {
                            // Only DISCOUNT rows whose DiscountNo is empty get a number; rows that
                            // already carry one keep it.
                            if (doc == "DISCOUNT" && dataitem["DiscountNo"].ToString() == "")
                            {

                                // Discount documents without a number take the current value of
                                // the DISCOUNT numbering row as is, without incrementing it here.
                                s = new List<WhereClause>();
                                s.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "DISCOUNT" });
                                // A missing DISCOUNT numbering row leaves nextnumber null, and the
                                // next read throws.
                                var nextnumber = db.GetData("PCMBSENTERPRISENUMBERDOC", s).FirstOrDefault();

                                docNoDiskon = nextnumber["CurrentID"].ToString();

                                // Numbers longer than 9 characters are rejected. The message is
                                // kept in warningerror so that SaveDocument reports it instead of
                                // a generic text.
                                if (docNoDiskon.Length > 9)
                                {
                                    warningerror = "Could not save discount, because the discount number has reached the maximum number!";
                                    throw new Exception(warningerror);
                                }

                                // "N" marks that no discount number is available, and then the
                                // field is left empty.
                                if (docNoDiskon != "N")
                                {
                                    dataitem["DiscountNo"] = docNoDiskon;
                                }
                            }
                        }

                        // Invoice and faktur rules run only for rows that have an InvoiceNumber
                        // key.
                        if (dataitem.ContainsKey("InvoiceNumber"))
                        {
                            // AR documents get an invoice number only when DocStatus is "9". They
                            // get a tax-invoice (faktur) number whenever FakturFlag is "1". Both
                            // are generated per fiscal year.
                            if (doc == "AR")
                            {
                                // AR rows here must have DocStatus, FakturFlag and FiscalYear
                                // keys; a missing key throws KeyNotFoundException and the save is
                                // rolled back.
                                string docStat = dataitem["DocStatus"].ToString();
                                if (docStat == "9")
                                {
                                    string fiscalYear = dataitem["FiscalYear"].ToString();
                                    // GenerateInvoiceNo runs its stored procedure on a separate
                                    // DbAccess and throws on failure, which ends the insert before
                                    // any row is written.
                                    string invNo = GenerateInvoiceNo(fiscalYear, doc, Token);
                                    dataitem["InvoiceNumber"] = invNo;
                                }

                                // The faktur check runs whatever the DocStatus is.
                                string fakFlag = dataitem["FakturFlag"].ToString();
                                if (fakFlag == "1")
                                {
                                    string fiscalYear = dataitem["FiscalYear"].ToString();
                                    string fakturNo = GenerateFakturNo(fiscalYear, doc, Token);
                                    // GenerateFakturNo returns "N" when the numbering is
                                    // exhausted. That aborts the save, and SaveDocument rolls it
                                    // back.
                                    if(fakturNo != "N")
                                    {
                                        // FakturNumber is set through the indexer, so the key is
                                        // added even if the caller's row lacked it.
                                        dataitem["FakturNumber"] = fakturNo;
                                    }
                                    else
                                    {
                                        warningerror = "Could not save document, because the faktur number has reached the maximum number!";
                                        throw new Exception(warningerror);
                                    }
                                }
                            }
                        }
                    }
                }

                // Rows are written only after every row has been numbered and stamped, so a
                // failure above leaves nothing written by this call.
                table.NewDataRows = data.ToList();
                // Sent without commit, so the rows become permanent only when SaveDocument
                // commits.
                table.SaveNonCommit(Token);

                // When no numbering applied, nextno is empty and the caller gets an empty DocNo,
                // which SaveDocDetail then uses for new detail rows.
                result = nextno;
                // Logs one process step with the last row's doc type and the new number. proc and
                // procNo are empty when no row had a ProcessID key, and the step is still written.
                SaveTableProcess(transType, doc, result, proc, procNo, Token);
            }
            else if (action == ActionSave.Update)
            {
                // Update only stamps change columns and fills missing numbers; all other values
                // are sent as the caller gave them.
                foreach (var dataitem in data)
                {
                    if (dataitem.ContainsKey("ChangeBy"))
                    {
                        // Create columns are not touched on update, so the original creator and
                        // date stay.
                        dataitem["ChangeBy"] = user.UserName;
                    }

                    if (dataitem.ContainsKey("ChangeDate"))
                    {
                        dataitem["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }

                    // Documents with DocStatus "4" get ProcessStatus "C" on update.
                    if (dataitem.ContainsKey("ProcessStatus") && dataitem["DocStatus"].ToString() == "4")
                    {
                        // Reached only when the row has ProcessStatus and a DocStatus of "4". A
                        // row with ProcessStatus but no DocStatus key throws in the test above.
                        dataitem["ProcessStatus"] = "C";
                    }

                    if (dataitem.ContainsKey("DocType"))
                    {
                        // doc is overwritten per row, so after the loop it holds the last row's
                        // type.
                        doc = dataitem["DocType"].ToString();

                        if (dataitem.ContainsKey("DiscountNo"))
                        {
                            if (doc == "DISCOUNT" && dataitem["DiscountNo"].ToString() == "")
                            {

                                // The DISCOUNT lookup uses its own filter list and follows the
                                // insert rules: the current value is taken as is, more than 9
                                // characters are rejected, and "N" leaves the field empty.
                                var s2 = new List<WhereClause>();
                                s2.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "DISCOUNT" });
                                // A missing DISCOUNT numbering row makes nextnumber null and the
                                // next read throws.
                                var nextnumber = db.GetData("PCMBSENTERPRISENUMBERDOC", s2).FirstOrDefault();

                                var docNoDiskon = nextnumber["CurrentID"].ToString();

                                if (docNoDiskon.Length > 9)
                                {
                                    warningerror = "Could not save discount, because the discount number has reached the maximum number!";
                                    throw new Exception(warningerror);
                                }

                                if (docNoDiskon != "N")
                                {
                                    dataitem["DiscountNo"] = docNoDiskon;
                                }
                            }
                        }

                        // On update, existing invoice or faktur numbers are kept. A number is
                        // generated only when the field is empty and the same conditions as on
                        // insert hold.
                        if (doc == "AR")
                        {
                            // Kalo Invoice Number sudah ada, ga di overlap
                            if (dataitem.ContainsKey("InvoiceNumber"))
                            {
                                if (dataitem["InvoiceNumber"].ToString() != "")
                                {

                                }
                                else
                                {
                                    // A number is issued only at DocStatus "9"; other statuses
                                    // leave the field empty for a later update.
                                    string docStat = dataitem["DocStatus"].ToString();
                                    if (docStat == "9")
                                    {
                                        string fiscalYear = dataitem["FiscalYear"].ToString();
                                        string invNo = GenerateInvoiceNo(fiscalYear, doc, Token);
                                        dataitem["InvoiceNumber"] = invNo;
                                    }
                                }
                            }
                            // FakturFlag is read for every AR row, and FakturNumber whenever the
                            // flag is "1", whether or not InvoiceNumber exists, so AR rows on
                            // update need these keys.
                            string fakFlag = dataitem["FakturFlag"].ToString();
                            if (fakFlag == "1")
                            {
                                // Kalo Faktur Number sudah ada, ga di overlap
                                if (dataitem["FakturNumber"].ToString() != "")
                                {
                                }
                                else
                                {
                                    string fiscalYear = dataitem["FiscalYear"].ToString();
                                    // An empty faktur number is requested only once, and later
                                    // updates keep the stored one.
                                    string fakturNo = GenerateFakturNo(fiscalYear, doc, Token);
                                    if (fakturNo != "N")
                                    {
                                        dataitem["FakturNumber"] = fakturNo;
                                    }
                                    else
                                    {
                                        warningerror = "Could not save document, because the faktur number has reached the maximum number!";
                                        throw new Exception(warningerror);
                                    }
                                }
                            }
                        }
                    }
                }

                // All rows are queued as updates on the same wrapper used for any forced delete
                // above.
                table.UpdateDataRows = data.ToList();
                table.SaveNonCommit(Token);

                // Update assumes at least one row with a DocNo; an empty data sequence throws
                // here.
                result = data.ElementAt(0)["DocNo"].ToString();
            }
            return result;
        }
        #endregion

        #region Save Detail

        /// <summary>
        /// Saves detail rows for every item table registered for the transaction and doc type. Each
        /// row is routed by its FlagCrud: "I" inserts, "U" updates, and "D" deletes. Rows with
        /// another flag are ignored. Nothing is saved when detail is empty.
        /// </summary>
        public void SaveDocDetail(string transType, IEnumerable<Dictionary<string, object>> detail, UserData user, string Token, string docNo, string docType)
        {
            // PCMBSTRANSLIST gives the item tables registered for this transaction and doc type;
            // detail rows for any other table are not saved.
            var s = new List<WhereClause>();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
            var translist = db.GetData("PCMBSTRANSLIST", s);
            Dictionary<string, object> dataitem = new Dictionary<string, object>();
            // detail is flattened into key/value pairs, where each key is a table name and each
            // value is one row dictionary for that table.
            List<VDataCollection> detailRows = detail.SelectMany(items => items, (items, item) => new VDataCollection { Key = item.Key, Value = item.Value }).ToList();

            List<Dictionary<string, object>> tmpDoc;
            if (detailRows.Count > 0)
            {
                // Item tables are handled in the order PCMBSTRANSLIST returns them.
                foreach (var items in translist)
                {
                    var tblItem = items["TableName"].ToString();
                    List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> dataInsert = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> dataUpdate = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> dataDelete = new List<Dictionary<string, object>>();
                    // A new wrapper per item table, so rows queued for one table never reach
                    // another.
                    SolreraDataTable tableItem = new SolreraDataTable(db, tblItem);

                    // The wrapper gets the table's columns before rows are queued.
                    tableItem.FieldStructure = db.GetTableStructure(tblItem).ToList();
                    // Collects this table's rows in input order.
                    foreach (var vitem in detailRows.Where(f => f.Key == tblItem))
                    {
                        dataitem = (Dictionary<string, object>)vitem.Value;
                        data.Add(dataitem);
                    }

                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    var itemResult = db.GetData(tblItem, s);
                    // Every row of this table must have a DocNo key, or this count throws.
                    int itemcount = data.Where(a => a["DocNo"].ToString() != "").Count();

                    // count numbers this table's new rows from 1, offset from the stored maximum.
                    int count = 0;

                    // New rows with an empty DocNo get the parent number and the next DocItemID.
                    // For example, if the stored maximum is 3, the first two new rows get 4 and 5.
                    // Rows that already carry a DocNo keep their own IDs.
                    tmpDoc = data.Where(a => a["FlagCrud"].ToString() == "I").ToList();
                    foreach (var item in tmpDoc)
                    {
                        // Rows without both DocNo and DocItemID keys are inserted as they are,
                        // with no numbering.
                        if (item.ContainsKey("DocNo") && item.ContainsKey("DocItemID"))
                        {
                            if (string.IsNullOrWhiteSpace(item["DocNo"].ToString()))
                            {
                                count++;
                                // GetLastDocItemID is queried again for each new row. No row of
                                // this table has been inserted yet at this point, so the same
                                // maximum comes back each time and count supplies the offset.
                                var lastItem = GetLastDocItemID(tblItem, docNo);
                                item["DocNo"] = docNo;
                                item["DocItemID"] = lastItem + count;
                            }
                        }
                        // Every "I" row joins the insert list, whether it was numbered here or
                        // not.
                        dataInsert.Add(item);
                    }


                    // Update rows are taken as they are, without renumbering.
                    var tmpDocUpdate = data.Where(a => a["FlagCrud"].ToString() == "U").ToList();
                    dataUpdate.AddRange(tmpDocUpdate);

                    // Delete rows are also taken as they are and keep their keys.
                    var tmpDocDelete = data.Where(a => a["FlagCrud"].ToString() == "D").ToList();
                    dataDelete.AddRange(tmpDocDelete);

                    // Audit stamps are filled only on rows that already have the columns, as in
                    // the header save.
                    if (dataInsert.Count() > 0)
                    {
                        foreach (var dataitemDetail in dataInsert)
                        {
                            if (dataitemDetail.ContainsKey("CreateBy"))
                            {
                                dataitemDetail["CreateBy"] = user.UserName;
                            }

                            if (dataitemDetail.ContainsKey("CreateDate"))
                            {
                                dataitemDetail["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }

                            if (dataitemDetail.ContainsKey("ChangeBy"))
                            {
                                dataitemDetail["ChangeBy"] = user.UserName;
                            }

                            if (dataitemDetail.ContainsKey("ChangeDate"))
                            {
                                dataitemDetail["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                        }

                        // The pending row lists are cleared before each save, so one save never
                        // resends rows queued by a previous one on the same table object.
                        if (tableItem.DeleteDataRows != null) { tableItem.DeleteDataRows.Clear(); }
                        if (tableItem.UpdateDataRows != null) { tableItem.UpdateDataRows.Clear(); }
                        if (tableItem.NewDataRows != null) { tableItem.NewDataRows.Clear(); }
                        tableItem.NewDataRows = dataInsert.ToList();
                        // For each table, inserts are sent first, then updates, then deletes, all
                        // without commit.
                        tableItem.SaveNonCommit(Token);

                    }

                    if (dataUpdate.Count() > 0)
                    {
                        foreach (var dataitemDetail in dataUpdate)
                        {
                            if (dataitemDetail.ContainsKey("ChangeBy"))
                            {
                                dataitemDetail["ChangeBy"] = user.UserName;
                            }

                            if (dataitemDetail.ContainsKey("ChangeDate"))
                            {
                                // Update rows keep their creator and creation date; only the
                                // change stamps are refreshed.
                                dataitemDetail["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                        }

                        if (tableItem.DeleteDataRows != null) { tableItem.DeleteDataRows.Clear(); }
                        if (tableItem.UpdateDataRows != null) { tableItem.UpdateDataRows.Clear(); }
                        if (tableItem.NewDataRows != null) { tableItem.NewDataRows.Clear(); }
                        tableItem.UpdateDataRows = dataUpdate.ToList();
                        // Updates for this table join the same open transaction as the inserts.
                        tableItem.SaveNonCommit(Token);
                    }

                    if (dataDelete.Count() > 0)
                    {
                        if (tableItem.DeleteDataRows != null) { tableItem.DeleteDataRows.Clear(); }
                        if (tableItem.UpdateDataRows != null) { tableItem.UpdateDataRows.Clear(); }
                        if (tableItem.NewDataRows != null) { tableItem.NewDataRows.Clear(); }
                        tableItem.DeleteDataRows = dataDelete.ToList();
                        // Deletes for this table are sent last.
                        tableItem.SaveNonCommit(Token);
                    }
                }
            }
        }
        #endregion

        public void SaveDocument(string transType, string docType, IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail, ActionSave action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage)
        {
            // Passes the access source "Web", which reaches every hook call through
            // ReflectionUtil.
            SaveDocument(transType, docType, header, detail, action, forceAction, simulate, Token, ref docNo, ref errorMessage, "Web");
        }

        /// <summary>
        /// Runs the whole save in one transaction. Pre-save hooks run first, then the header and
        /// detail are saved, then journal posting and post-save hooks run, and finally the
        /// production update. With simulate set, everything is rolled back instead of committed.
        /// </summary>
        public void SaveDocument(string transType, string docType, IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail, ActionSave action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage, string aksesFrom)
        {
            // Cleared first so a message from an earlier call on this shared instance is not
            // reported for this save.
            warningerror = "";
            ((DatabaseBase)db).EnableTransaction = true;
            try
            {
                ((DatabaseBase)db).Database.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
                // Header table lookup. With no PCMBSTRANSHEADER row for transType, the body is
                // skipped, nothing is committed, errorMessage stays unchanged, and finally still
                // closes the transaction.
                var s = new List<WhereClause>();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                var trans = db.GetData("PCMBSTRANSHEADER", s).FirstOrDefault();
                if (trans != null)
                {
                    // The token is resolved once, and the same user is handed to the hooks and
                    // used for every audit stamp in the save.
                    UserData user = UserData.GetByToken(Token);

                    // Header table that SaveDocHeader writes to.
                    string tableName = trans["TableName"].ToString();
                    // Reads the header's DocNo before saving. For inserts it is typically empty
                    // and replaced by the generated number.
                    string docNumber = header.FirstOrDefault()["DocNo"].ToString();

                    #region PROSES HEADER BEFORE SAVE
                    // param is the one state object passed along the hooks. It carries the db, so
                    // hooks can work inside the same open transaction, and only the first header
                    // row goes in while detail is passed whole.
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    param.Add("db", db);
                    param.Add("user", user);
                    param.Add("transType", transType);
                    param.Add("docType", docType);
                    param.Add("header", header.FirstOrDefault());
                    param.Add("detail", detail);
                    param.Add("action", action);

                    // Hooks registered under PRE_CYRORIO_VALID are loaded from PCMEPSYSACTMETH and
                    // invoked by reflection with the shared param dictionary. A hook may replace
                    // the dictionary and may set "response" to veto the save; a hook that throws
                    // vetoes it too.
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "RegionExec", Operator = WhereClauseOperator.Equal, TargetValue = "PRE_CYRORIO_VALID" });

                    // Pre-save hooks run in the order PCMEPSYSACTMETH returns them.
                    var methods = db.GetData("PCMEPSYSACTMETH", s);
                    foreach (var dataitem in methods)
                    {
                        string dllName = dataitem["DllName"].ToString();
                        string ns = dataitem["Namespace"].ToString();
                        string cn = dataitem["ClassName"].ToString();
                        string mn = dataitem["MethodName"].ToString();
                        string md = dataitem["MethodDesc"].ToString();

                        // The class is named as namespace and class joined by a dot, for example
                        // "Ns.Cls".
                        string fullClassName = string.Format("{0}.{1}", ns, cn);

                        try
                        {
                            var methodParams = new object[] { param };
                            // The argument array is passed by ref, so a hook that swaps the
                            // dictionary hands its version back in methodParams[0].
                            ReflectionUtil.Instance.InvokeMethod(dllName, fullClassName, mn, 1, ref methodParams, aksesFrom);
                            // The next hook, and later the post-save hooks, receive whatever
                            // dictionary this hook left.
                            param = (Dictionary<string, object>)methodParams[0];

                            if (param.ContainsKey("response"))
                            {
                                // errorMessage is set from every response, including successes, so
                                // the caller sees the last hook's response.
                                errorMessage = (SolreraMessage)param["response"];
                                // A non-success response stops the save unless forceAction is set.
                                // The early return skips commit, and finally then only closes the
                                // transaction.
                                if (!forceAction && errorMessage.type != MessageType.Success)
                                {
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A hook exception becomes message 000005 with the exception text;
                            // with forceAction set, the next hook still runs.
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", ex.Message);
                            if (!forceAction)
                            {
                                return;
                            }
                        }
                    }
                    #endregion

                    // The header must be saved first, because its generated number becomes docNo
                    // for the detail rows.
                    docNo = SaveDocHeader(tableName, transType, header, action, forceAction, simulate, user, Token);

                    // Detail rows are saved after the header and under its number, inside the same
                    // transaction.
                    SaveDocDetail(transType, detail, user, Token, docNo, docType);

                    #region POST JOURNAL
                    // Finance documents are posted to the journal only when their header DocStatus
                    // is "9".
                    if (transType == "FIN")
                    {
                        // The first header row decides posting.
                        var headerRow = header.ElementAt(0);
                        if (headerRow["DocStatus"].ToString() == "9")
                        {
                            PostJournalDoc(docNo, Token);
                        }
                    }
                    #endregion

                    #region PROSES HEADER AFTER SAVE
                    // Post-save hooks get the same param dictionary left by the pre-save hooks.
                    // Their responses are not checked, so they cannot stop the commit.
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "RegionExec", Operator = WhereClauseOperator.Equal, TargetValue = "POST_CYRORIO_VALID" });

                    var methods1 = db.GetData("PCMEPSYSACTMETH", s);
                    foreach (var dataitem in methods1)
                    {
                        // Post-save hooks are loaded and named the same way as the pre-save ones.
                        string dllName = dataitem["DllName"].ToString();
                        string ns = dataitem["Namespace"].ToString();
                        string cn = dataitem["ClassName"].ToString();
                        string mn = dataitem["MethodName"].ToString();
                        string md = dataitem["MethodDesc"].ToString();

                        string fullClassName = string.Format("{0}.{1}", ns, cn);

                        try
                        {
                            var methodParams = new object[] { param };
                            // Hooks run after the header and detail are written, inside the open
                            // transaction.
                            ReflectionUtil.Instance.InvokeMethod(dllName, fullClassName, mn, 1, ref methodParams, aksesFrom);
                            param = (Dictionary<string, object>)methodParams[0];
                        }
                        catch (Exception ex)
                        {
                            // An exception here only overwrites errorMessage; the save goes on and
                            // may commit, so an error message can come back for a committed
                            // document.
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", ex.Message);
                        }
                    }

                    // The first header row must have IntDocRef and DocTypeRef keys; a missing key
                    // throws here and the whole save is rolled back.
                    var intDocRef = header.FirstOrDefault()["IntDocRef"].ToString();
                    var docTypeRef = header.FirstOrDefault()["DocTypeRef"].ToString();

                    // For production documents with DocStatus "9", the stock update must report
                    // "Y" as its first character. Otherwise the whole save is rolled back, except
                    // for SPK documents.
                    if (transType == "PRD")
                    {
                        // Production's stock update is called only for PRD documents with
                        // DocStatus "9".
                        Production production = new Production();
                        var headerRow = header.FirstOrDefault();
                        var productionResult = string.Empty;



                        if (headerRow["DocStatus"].ToString() == "9")
                        {
                            // UpdateProduction gets the full header and detail, and its returned
                            // string is judged by its first character.
                            productionResult = production.UpdateProduction(header, detail, Token);
                            if (docType != "SPK")
                            {
                                // An empty result gives the default char from FirstOrDefault,
                                // which is not "Y", so it also rolls the save back.
                                if (productionResult.FirstOrDefault().ToString() != "Y")
                                {
                                    warningerror = "Please check stock info";
                                    throw new Exception(warningerror);
                                }
                            }
                        }

                    }


                    #endregion
                    // A simulated save runs every step, hooks included, and then discards the
                    // transaction's work instead of committing it.
                    if (simulate)
                    {
                        ((DatabaseBase)db).Database.RollBackTransaction();
                    }
                    else
                    {
                        ((DatabaseBase)db).Database.CommitTransaction();
                    }

                }
            }
            catch (Exception ex)
            {
                // A message already set in warningerror wins over the raw exception text.
                if (warningerror == "")
                {
                    warningerror = ex.Message;
                }
                // Message 000005 in EN wraps the chosen text for the caller.
                errorMessage = GetMessage.GetMessageWithParam("000005", "EN", warningerror);
                ((DatabaseBase)db).Database.RollBackTransaction();
            }
            finally { ((DatabaseBase)db).Database.CloseTransaction(); }
        }

        public void PostJournalDoc(string docNo, string Token)
        {
        }
        #region DocItemID
        /// <summary>
        /// Returns the highest DocItemID stored for docNo in tableName, or 0 when there are no rows
        /// or the maximum is empty.
        /// </summary>
        public int GetLastDocItemID(string tableName, string docNo)
        {
            int lastItem = 0;

            List<WhereClause> wheres = new List<WhereClause>();

            // Only rows of this document are considered.
            wheres.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });

            List<string> fields = new List<string>();
            // The maximum is aliased back to DocItemID so the single result row can be read by
            // that key.
            fields.Add("MAX(DocItemID) AS DocItemID");

            // An aggregate query returns one row even with no matches, holding an empty value;
            // that and a missing row both give 0.
            var data = db.GetData(tableName, fields, wheres).FirstOrDefault();

            if (data != null)
            {
                if (!string.IsNullOrWhiteSpace(data["DocItemID"].ToString()))
                {
                    // Convert.ToInt32 throws when the stored maximum is not an integer string.
                    lastItem = Convert.ToInt32(data["DocItemID"].ToString());
                }
            }

            return lastItem;
        }
        #endregion

        #endregion

        public void ClosingBalance(string company, string periode, string year, string Token)
        {
        }

        public void InsertBalance(string Token)
        {
        }

        public void UpdateStatusAccountControl(string company, string year, string period, string token)
        {
        }

        public void InsertLogClosing(string status, string Log, string company, string year, string period, string user)
        {
        }

        public void AccountingPeriodControl(string company, string period, string year, string action, string status, string Token, ref SolreraMessage errorMessage)
        {
        }

        public void CreateAccountingPeriodControl(string company, string period, string year, string action, string status, string Token, ref SolreraMessage errorMessage)
        {
        }



        /// <summary>
        /// Builds a new document (header and items) prefilled from a reference document. Field
        /// mapping comes from PCMBSDOCREFITEM, keyed by transaction type, doc type, and table on
        /// both sides.
        /// </summary>
        public RefDoc GetReferenceDoc(string transType, string docType, string transTypeRef, string docTypeRef, string docNo)
        {
            RefDoc result = new RefDoc();

            result.Header = new Dictionary<string, object>();
            result.Items = new List<Dictionary<string, object>>();

            // docHeader is replaced by the reference header query. If the reference header is not
            // found it becomes null, and the ContainsKey calls in the header mapping then throw.
            Dictionary<string, object> docHeader = new Dictionary<string, object>();
            List<Dictionary<string, object>> docItems = new List<Dictionary<string, object>>();

            string tableNameDoc = string.Empty;
            string tableNameDocRef = string.Empty;
            string tableNameItemDoc = string.Empty;
            string tableNameItemDocRef = string.Empty;

            // Totals used only when a FIN document is built from an SLS or PUR reference;
            // otherwise TotSalesRef stays 0.
            decimal totReceivableRef = 0;
            decimal totInvoiceRef = 0;
            decimal balanceRef = 0;

            // Tax type of the first sales or purchase item; it selects the tax computation for FIN
            // lines.
            string taxType = "";

            var s = new List<WhereClause>();

            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            // Header table of the new document, used as TableItem in the header mapping.
            var transhead = db.GetData("PCMBSTRANSHEADER", s).FirstOrDefault();
            if (transhead != null)
            {
                tableNameDoc = transhead["TableName"].ToString();
            }

            s.Clear();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            // Header table of the reference document, from which docHeader is read.
            var transheadref = db.GetData("PCMBSTRANSHEADER", s).FirstOrDefault();
            if (transheadref != null)
            {
                tableNameDocRef = transheadref["TableName"].ToString();
            }

            s.Clear();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            s.Add(new WhereClause { FieldName = "Sequence", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
            // This variant takes the sequence-1 item table of the transaction without a doc type
            // filter.
            var translist = db.GetData("PCMBSTRANSLIST", s).FirstOrDefault();
            if (translist != null)
            {
                tableNameItemDoc = translist["TableName"].ToString();
            }

            // Picks the reference item table that has a mapping row for this doc type pair. If
            // several match, the last one in the list wins.
            s.Clear();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            var translistref = db.GetData("PCMBSTRANSLIST", s);
            foreach (var transitemref in translistref)
            {
                s.Clear();
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = transitemref["TableName"].ToString() });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s).FirstOrDefault();
                if (docrefitem != null)
                {
                    tableNameItemDocRef = transitemref["TableName"].ToString();
                }
            }

            if (!string.IsNullOrWhiteSpace(tableNameDocRef))
            {
                s.Clear();
                s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                // Matches on both DocNo and the reference doc type, so a DocNo under another type
                // is not found.
                docHeader = db.GetData(tableNameDocRef, s).FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(tableNameItemDocRef))
            {
                // find tot sales
                if (transType == "FIN" && transTypeRef == "FIN")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
					// FIN from FIN leaves out reference lines already at ItemStatus "2", which are
					// lines produced by an earlier copy.
					s.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.NotEqual, TargetValue = "2" });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();
                }
                else if (transType == "FIN" && transTypeRef == "SLS")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();

                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // The sales item table supplies the tax type and the receivable total; it is
                    // read separately from docItems.
                    var doctotSales = db.GetData("PTRSALESITEMS", s).ToList();

                    if (doctotSales != null)
                    {
                        // A reference with no sales items leaves FirstOrDefault null, and this
                        // line throws.
                        taxType = doctotSales.FirstOrDefault()["TaxType"].ToString();
                    }

                    // Sum of NetAmount over all sales items; for example, 1,000 and 2,500 give
                    // 3,500. A blank NetAmount makes Convert.ToDecimal throw.
                    totReceivableRef = doctotSales.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (transType == "FIN" && transTypeRef == "PUR")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();

                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    var doctotPurc = db.GetData("PTRPURCHITEM", s).ToList();
                    if (doctotPurc != null)
                    {
                        // A reference with no purchase items leaves FirstOrDefault null, and this
                        // line throws.
                        taxType = doctotPurc.FirstOrDefault()["TaxType"].ToString();
                    }

                    // The purchase total is summed the same way and stored in the same receivable
                    // total.
                    totReceivableRef = doctotPurc.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (transType == "PRD" && transTypeRef == "PRD" && docTypeRef != "SPK")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // Production references other than SPK copy only receipt lines, those with
                    // FlowType RCPT.
                    s.Add(new WhereClause { FieldName = "FlowType", Operator = WhereClauseOperator.Equal, TargetValue = "RCPT" });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();
                }
                else
                {
                    // Production from an SPK reference copies no item lines.
                    if (transType == "PRD" && transTypeRef == "PRD" && docTypeRef == "SPK")
                    {

                    }
                    else
                    {
                        s.Clear();
                        s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        // Every other pair copies all reference item lines with this DocNo.
                        docItems = db.GetData(tableNameItemDocRef, s).ToList();
                    }
                }
            }

            // A PROD built from a SORD takes MaterialID and Quantity from the first reference
            // item, using StockAllocation as the quantity. Other header fields come from the
            // reference header.
            if (docType == "PROD" && docTypeRef == "SORD")
            {
                // mapping header SORD to PROD
                s.Clear();
                // The SORD to PROD header mapping filters on TableItem only, not on TableItemRef.
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameDoc });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var refItem in docrefitem)
                {
                    var itemField = refItem["ItemField"].ToString();
                    var itemFieldRef = refItem["ItemFieldRef"].ToString();
                    if (itemField == "MaterialID")
                    {
                        // docItems must hold at least one line here; an empty list makes
                        // FirstOrDefault null and this throws.
                        result.Header[itemField] = docItems.FirstOrDefault()[itemField].ToString();
                    }
                    else if (itemField == "Quantity")
                    {
                        result.Header[itemField] = docItems.FirstOrDefault()["StockAllocation"].ToString();
                    }
                    else if (docHeader.ContainsKey(itemFieldRef))
                    {
                        // Any other mapped field is copied from the reference header when present.
                        result.Header[itemField] = docHeader[itemFieldRef].ToString();
                    }
                }
            }
            else
            {
                // mapping header
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameDocRef });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var refItem in docrefitem)
                {
                    var itemField = refItem["ItemField"].ToString();
                    var itemFieldRef = refItem["ItemFieldRef"].ToString();
                    // Fields missing from the reference header are left out of the result.
                    if (docHeader.ContainsKey(itemFieldRef))
                    {
                        result.Header[itemField] = docHeader[itemFieldRef].ToString();
                    }
                }
                // always put and overwrite param transtypeRef and Total sales
                result.Header["TransTypeRef"] = transTypeRef;
                // TotSalesRef is 0 unless the reference is SLS or PUR.
                result.Header["TotSalesRef"] = totReceivableRef;
            }



            // mapping item
            if (transType == "FIN")
            {
                // mapping item list
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDocRef });
                // Mapping rows are read once and applied to every reference line.
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var dataitem in docItems)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (var refItem in docrefitem)
                    {
                        var itemField = refItem["ItemField"].ToString();
                        var itemFieldRef = refItem["ItemFieldRef"].ToString();
                        if (dataitem.ContainsKey(itemFieldRef))
                        {
                            // Values are copied as strings, whatever their type in the reference
                            // row.
                            item.Add(itemField, dataitem[itemFieldRef].ToString());
                        }
                    }
                    // Copied lines get an empty DocNo and DocItemID, so SaveDocDetail numbers them
                    // under the new document.
                    item["DocNo"] = "";
                    item["DocItemID"] = "";
                    if (transType == "FIN" && transTypeRef == "FIN")
                    {
                        // FIN to FIN mappings must produce ItemStatus, RefDocID, DocItemRef,
                        // AmountDebet and AmountCredit, or these reads throw.
                        var itemstat = item["ItemStatus"].ToString();

                        var refdocid = item["RefDocID"].ToString();
                        var docitemref = item["DocItemRef"].ToString();

                        decimal sumdebit = 0;
                        decimal sumcredit = 0;

                        decimal debits = 0;
                        decimal credits = 0;

                        // Blank amounts count as 0.
                        debits = !string.IsNullOrWhiteSpace(item["AmountDebet"].ToString()) ? Convert.ToDecimal(item["AmountDebet"].ToString()) : 0;
                        credits = !string.IsNullOrWhiteSpace(item["AmountCredit"].ToString()) ? Convert.ToDecimal(item["AmountCredit"].ToString()) : 0;

                        // For a FIN line already in status "1", the amount still open is what
                        // remains after all lines that referenced it. For example, a credit of 500
                        // with 200 already referenced gives 300. The value is left unchanged if
                        // the references exceed it.
                        if (itemstat == "1")
                        {
                            s.Clear();
                            s.Add(new WhereClause { FieldName = "RefDocID", Operator = WhereClauseOperator.Equal, TargetValue = refdocid });
                            s.Add(new WhereClause { FieldName = "DocItemRef", Operator = WhereClauseOperator.Equal, TargetValue = docitemref });
                            // All lines in the reference item table that point to the same source
                            // document and line are added up.
                            IEnumerable<Dictionary<string, object>> refamount = db.GetData(tableNameItemDocRef, s);

                            if (refamount != null)
                            {
                                foreach (var d in refamount)
                                {
                                    sumdebit += !string.IsNullOrWhiteSpace(d["AmountDebet"].ToString()) ? Convert.ToDecimal(d["AmountDebet"].ToString()) : 0;
                                    sumcredit += !string.IsNullOrWhiteSpace(d["AmountCredit"].ToString()) ? Convert.ToDecimal(d["AmountCredit"].ToString()) : 0;
                                }
                                if (debits == 0)
                                {
                                    if (sumcredit <= credits)
                                    {
                                        var remaining = credits - sumcredit;
                                        // The reduced amount is written to both the amount and its
                                        // company-currency copy.
                                        item["AmountCredit"] = remaining;
                                        item["AmountCreditCompCurr"] = remaining;
                                    }
                                }
                                if (credits == 0)
                                {
                                    if (sumdebit <= debits)
                                    {
                                        var remaining = debits - sumdebit;
                                        item["AmountDebet"] = remaining;
                                        item["AmountDebetCompCurr"] = remaining;
                                    }
                                }
                            }
                        }

                        // Lines produced from a FIN reference are marked ItemStatus "2", which the
                        // FIN to FIN query above excludes from later copies.
                        item["ItemStatus"] = "2";
                        // RefType "01" is set on every line copied from a FIN reference.
                        item["RefType"] = "01";
                    }
                    else if (transType == "FIN" && (transTypeRef == "SLS" || transTypeRef == "PUR"))
                    {
                        // Only reference lines with Status "1" add to the invoiced total. The
                        // balance is the reference total minus that sum, updated on each line.
                        var refStatus = dataitem["Status"].ToString();
                        // Reference lines must have Status and Amount keys.
                        if (refStatus == "1")
                        {
                            totInvoiceRef = totInvoiceRef + (!string.IsNullOrWhiteSpace(dataitem["Amount"].ToString()) ? Convert.ToDecimal(dataitem["Amount"].ToString()) : 0);
                        }

                        // For example, lines with Amount 400 at Status "1" and 600 at Status "0"
                        // against a total of 1,000 give TotInvoiceRef 400 and BalanceRef 600.
                        balanceRef = totReceivableRef - totInvoiceRef;
                        // The header totals are rewritten on each line, so after the loop they
                        // hold the values for all lines.
                        result.Header["TotInvoiceRef"] = totInvoiceRef;
                        result.Header["BalanceRef"] = balanceRef;

                        s.Clear();

                        // Default accounts come from PCMFILODEFAULTACCREF. The row flagged TAX
                        // books the tax line, and the first row with any other flag books the net
                        // line.
                        var defacc = db.GetData("PCMFILODEFAULTACCREF", s).ToList();

                        // Both a TAX row and a non-TAX row must exist; a missing one leaves null
                        // and the DebitKredit reads below throw.
                        var getTax = defacc.Where(a => a["Flag"].ToString() == "TAX").Select(a => a).FirstOrDefault();
                        var getNetAmount = defacc.Where(a => a["Flag"].ToString() != "TAX").Select(a => a).FirstOrDefault();

                        decimal taxamount = 0;

                        decimal amountaccount = 0;
                        amountaccount = (!string.IsNullOrWhiteSpace(dataitem["Amount"].ToString()) ? Convert.ToDecimal(dataitem["Amount"].ToString()) : 0);

                        // temp is the separate tax line. It points at the source document and line
                        // and is added only for tax types "1" and "2".
                        Dictionary<string, object> temp = new Dictionary<string, object>();
                        temp["DocNo"] = "";
                        temp["DocItemID"] = "";
                        temp["ItemStatus"] = "0";
                        temp["RefType"] = "01";
                        // RefDocID holds the reference document number passed in.
                        temp["RefDocID"] = docNo;
                        // DocItemRef holds the source line's own DocItemID.
                        temp["DocItemRef"] = dataitem["DocItemID"].ToString();
                        temp["RefDocTr"] = transTypeRef;
                        temp["RefDocTy"] = docTypeRef;

                        string amountCreditDefAcc = string.Empty;
                        string amountCreditDefAccCurr = string.Empty;
                        string amountDebitDefAcc = string.Empty;
                        string amountDebitDefAccCurr = string.Empty;

                        // "K" books the amount on the credit side. Any other value swaps the field
                        // names so the same code writes the debit side.
                        if (getTax["DebitKredit"].ToString() == "K")
                        {
                            amountCreditDefAcc = "AmountCredit";
                            amountCreditDefAccCurr = "AmountCreditCompCurr";
                            amountDebitDefAcc = "AmountDebet";
                            amountDebitDefAccCurr = "AmountDebetCompCurr";
                        }
                        else
                        {
                            amountCreditDefAcc = "AmountDebet";
                            amountCreditDefAccCurr = "AmountDebetCompCurr";
                            amountDebitDefAcc = "AmountCredit";
                            amountDebitDefAccCurr = "AmountCreditCompCurr";
                        }

                        string amountCreditDefAccNet = string.Empty;
                        string amountCreditDefAccCurrNet = string.Empty;
                        string amountDebitDefAccNet = string.Empty;
                        string amountDebitDefAccCurrNet = string.Empty;

                        // The net line's side comes from the non-TAX account's own DebitKredit,
                        // which may differ from the tax line's.
                        if (getNetAmount["DebitKredit"].ToString() == "K")
                        {
                            amountCreditDefAccNet = "AmountCredit";
                            amountCreditDefAccCurrNet = "AmountCreditCompCurr";
                            amountDebitDefAccNet = "AmountDebet";
                            amountDebitDefAccCurrNet = "AmountDebetCompCurr";
                        }
                        else
                        {
                            amountCreditDefAccNet = "AmountDebet";
                            amountCreditDefAccCurrNet = "AmountDebetCompCurr";
                            amountDebitDefAccNet = "AmountCredit";
                            amountDebitDefAccCurrNet = "AmountCreditCompCurr";
                        }

                        // Tax type "1" treats the amount as tax-inclusive at a factor of 1.1. For
                        // example, 1,100,000 gives a net of 1,000,000 and tax of 100,000, and
                        // 1,000 gives a net of 909 and tax of 91. The net line's amount itself is
                        // not changed here.
                        if (taxType == "1")
                        {
                            // Parsed with en-US so "1.1" reads the same under any server culture.
                            decimal ppnFactor = decimal.Parse("1.1", CultureInfo.CreateSpecificCulture("en-US"));

                            // For example, 1,000 / 1.1 is 909.09, which rounds to 909.
                            decimal netamount = amountaccount / ppnFactor;
                            // Math.Round without a mode rounds halves to even, so 0.5 rounds to 0
                            // and 1.5 rounds to 2.
                            netamount = Math.Round(netamount, 0);

                            taxamount = amountaccount - netamount;

                            temp["GLAccountID"] = getTax["AccountID"].ToString();
                            temp["AccountGroup"] = getTax["AccountClass"].ToString();
                            temp[amountCreditDefAcc] = taxamount;
                            temp[amountCreditDefAccCurr] = taxamount;
                            // The opposite side of the tax line is zero.
                            temp[amountDebitDefAcc] = "0";
                            temp[amountDebitDefAccCurr] = "0";

                            // Tax type "1" zeroes the opposite side of the net line and leaves its
                            // amount as copied.
                            item[amountDebitDefAccNet] = "0";
                            item[amountDebitDefAccCurrNet] = "0";
                            result.Items.Add(temp);
                        }
                        else if(taxType == "2")
                        {
                            decimal ppnRate = decimal.Parse("0.1", CultureInfo.CreateSpecificCulture("en-US"));

                            // Tax type "2" adds 10 percent on top; for example, 1,000,000 gives
                            // tax 100,000 and a net line of 1,100,000. With half-to-even rounding,
                            // 5 gives 0.5 and rounds to 0.
                            taxamount = amountaccount * ppnRate;
                            taxamount = Math.Round(taxamount, 0);

                            temp["GLAccountID"] = getTax["AccountID"].ToString();
                            temp["AccountGroup"] = getTax["AccountClass"].ToString();
                            temp[amountCreditDefAcc] = taxamount;
                            temp[amountCreditDefAccCurr] = taxamount;
                            temp[amountDebitDefAcc] = "0";
                            temp[amountDebitDefAccCurr] = "0";

                            // The tax line is added before its net line, so it comes first in
                            // Items.
                            result.Items.Add(temp);

                            amountaccount = amountaccount + taxamount;
                            // The net line gets the amount plus tax on its own side.
                            item[amountCreditDefAccNet] = amountaccount;
                            item[amountCreditDefAccCurrNet] = amountaccount;

                            item[amountDebitDefAccNet] = "0";
                            item[amountDebitDefAccCurrNet] = "0";
                        }

                        item["ItemStatus"] = "2";
                        item["RefType"] = "01";
                        // Every SLS or PUR line is booked to the non-TAX default account with
                        // ItemStatus "2", whatever the tax type.
                        item["GLAccountID"] = getNetAmount["AccountID"].ToString();
                        item["AccountGroup"] = getNetAmount["AccountClass"].ToString();
                    }
                    // Each reference line yields one item, preceded by its tax line for tax types
                    // "1" and "2".
                    result.Items.Add(item);
                }
            }
            else if (transType == "PRD" && transTypeRef == "PRD" & docTypeRef != "SPK")
            {
                // flowtype is set to ISSU when a line with FlowType RCPT is seen and is not reset
                // between lines. It fills the mapped FlowType field of each new line.
                var flowtype = string.Empty;
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDocRef });
                // Item mapping for production copies between the two item tables.
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var dataitem in docItems)
                {
                    // The key is checked first, so reference rows without FlowType leave flowtype
                    // as it was.
                    bool isflowtype = dataitem.Any(item => item.Key == "FlowType");
                    if (isflowtype)
                    {
                        if (dataitem["FlowType"].ToString() == "RCPT")
                        {
                            flowtype = "ISSU";
                        }
                    }
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (var refItem in docrefitem)
                    {
                        var itemField = refItem["ItemField"].ToString();
                        var itemFieldRef = refItem["ItemFieldRef"].ToString();
                        if (itemField == "FlowType")
                        {
                            // The mapped FlowType takes flowtype, not the reference value.
                            // docItems were limited to RCPT lines above, so each copied line here
                            // gets ISSU.
                            item.Add(itemField, flowtype);
                        }
                        else if (dataitem.ContainsKey(itemFieldRef))
                        {
                            item.Add(itemField, dataitem[itemFieldRef].ToString());
                        }
                    }
                    // DocNo and DocItemID are left empty for SaveDocDetail to fill.
                    item["DocNo"] = "";
                    item["DocItemID"] = "";
                    result.Items.Add(item);
                }
            }
            else
            {
                // mapping item list rest
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDocRef });
                // Mapping rows for the general case, read once for all lines.
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var dataitem in docItems)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (var refItem in docrefitem)
                    {
                        var itemField = refItem["ItemField"].ToString();
                        var itemFieldRef = refItem["ItemFieldRef"].ToString();
						// QualityInspectionResult is never copied. It is set to "0004" only for
						// RCSP built from a PO.
						if (itemField == "QualityInspectionResult")
						{
							if (docType == "RCSP" && docTypeRef == "PO")
							{
								item.Add(itemField, "0004");
							}
						}
                        else if (dataitem.ContainsKey(itemFieldRef))
                        {
                            // Other mapped fields are copied as strings when the reference line
                            // has them.
                            item.Add(itemField, dataitem[itemFieldRef].ToString());
                        }
                    }
                    item["DocNo"] = "";
                    item["DocItemID"] = "";

                    if (transType == "FIN")
                    {
                        item["ItemStatus"] = "2";
                        item["RefType"] = "01";
                    }

                    // RCSP lines built from PROD always reference item "1" of the source. All
                    // other lines reference the source line's DocItemID.
                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        item["DocItemRef"] = "1";
                    }
                    else
                    {
                        // Reference lines must carry DocItemID, or this throws.
                        item["DocItemRef"] = dataitem["DocItemID"].ToString();
                    }

                    // One item per reference line, in the order the reference items were read.
                    result.Items.Add(item);

                }
            }

            return result;
        }

        /// <summary>
        /// Same as GetReferenceDoc, except that the item table is given by tableItem. When
        /// tableItem is empty, the sequence-1 table of this transaction and doc type is used. The
        /// item-table lookup uses this document's own transaction.
        /// </summary>
        public RefDoc GetReferenceDocNew(string transType, string docType, string transTypeRef, string docTypeRef, string docNo, string tableItem)
        {
            RefDoc result = new RefDoc();

            result.Header = new Dictionary<string, object>();
            result.Items = new List<Dictionary<string, object>>();

            Dictionary<string, object> docHeader = new Dictionary<string, object>();
            List<Dictionary<string, object>> docItems = new List<Dictionary<string, object>>();

            string tableNameDoc = string.Empty;
            string tableNameDocRef = string.Empty;
            string tableNameItemDoc = string.Empty;
            string tableNameItemDocRef = string.Empty;

            decimal totReceivableRef = 0;
            decimal totInvoiceRef = 0;
            decimal balanceRef = 0;

            string taxType = "";

            var s = new List<WhereClause>();

            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            var transhead = db.GetData("PCMBSTRANSHEADER", s).FirstOrDefault();
            if (transhead != null)
            {
                // Header table of the new document, the target of the header mapping.
                tableNameDoc = transhead["TableName"].ToString();
            }

            s.Clear();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            var transheadref = db.GetData("PCMBSTRANSHEADER", s).FirstOrDefault();
            if (transheadref != null)
            {
                // Header table of the reference document.
                tableNameDocRef = transheadref["TableName"].ToString();
            }

            // Sequence-1 item table for this transaction and doc type, used when no table is
            // given.
            string defaultTableItem = string.Empty;
            s.Clear();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
            s.Add(new WhereClause { FieldName = "Sequence", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
            var translist = db.GetData("PCMBSTRANSLIST", s).FirstOrDefault();
            if (translist != null)
            {
                defaultTableItem = translist["TableName"].ToString();
            }

            // Only an exactly empty tableItem falls back; a null or whitespace value does not.
            if (tableItem == "")
            {
                tableItem = defaultTableItem;
            }

            s.Clear();
            s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
            s.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableItem });
            // The table counts only if it is registered for this transaction and doc type;
            // otherwise tableNameItemDocRef stays empty and no items are read.
            var transitemref = db.GetData("PCMBSTRANSLIST", s).FirstOrDefault();
            if (transitemref != null)
            {
                tableNameItemDocRef = transitemref["TableName"].ToString();
            }

            // In this variant, the item table on both sides of the mapping is the same table.
            tableNameItemDoc = tableItem;

            if (!string.IsNullOrWhiteSpace(tableNameDocRef))
            {
                s.Clear();
                s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                // A missing reference header leaves docHeader null, and the header mapping below
                // then throws.
                docHeader = db.GetData(tableNameDocRef, s).FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(tableNameItemDocRef))
            {
                // find tot sales
                if (transType == "FIN" && transTypeRef == "FIN")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
					// Lines already at ItemStatus "2" are not copied again.
					s.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.NotEqual, TargetValue = "2" });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();
                }
                else if (transType == "FIN" && transTypeRef == "SLS")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();

                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    var doctotSales = db.GetData("PTRSALESITEMS", s).ToList();

                    if (doctotSales != null)
                    {
                        // A reference with no sales items leaves FirstOrDefault null, and this
                        // line throws.
                        taxType = doctotSales.FirstOrDefault()["TaxType"].ToString();
                    }

                    // Sums NetAmount over all sales items, as in GetReferenceDoc.
                    totReceivableRef = doctotSales.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (transType == "FIN" && transTypeRef == "PUR")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();

                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    var doctotPurc = db.GetData("PTRPURCHITEM", s).ToList();
                    if (doctotPurc != null)
                    {
                        // A reference with no purchase items makes this line throw.
                        taxType = doctotPurc.FirstOrDefault()["TaxType"].ToString();
                    }

                    totReceivableRef = doctotPurc.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (transType == "PRD" && transTypeRef == "PRD" && docTypeRef != "SPK" && tableItem == "PTRPRODUCTIONITEM")
                {
                    s.Clear();
                    s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    s.Add(new WhereClause { FieldName = "FlowType", Operator = WhereClauseOperator.Equal, TargetValue = "RCPT" });
                    docItems = db.GetData(tableNameItemDocRef, s).ToList();
                }
                else
                {
                    // With an SPK reference and PTRPRODUCTIONITEM no items are read; any other
                    // item table copies all lines.
                    if (transType == "PRD" && transTypeRef == "PRD" && docTypeRef == "SPK" && tableItem == "PTRPRODUCTIONITEM")
                    {

                    }
                    else
                    {
                        s.Clear();
                        s.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        docItems = db.GetData(tableNameItemDocRef, s).ToList();
                    }
                }
            }

            // The header mapping matches GetReferenceDoc.
            if (docType == "PROD" && docTypeRef == "SORD")
            {
                // mapping header SORD to PROD
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameDoc });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var refItem in docrefitem)
                {
                    var itemField = refItem["ItemField"].ToString();
                    var itemFieldRef = refItem["ItemFieldRef"].ToString();
                    if (itemField == "MaterialID")
                    {
                        // docItems must hold at least one line here, or this throws.
                        result.Header[itemField] = docItems.FirstOrDefault()[itemField].ToString();
                    }
                    else if (itemField == "Quantity")
                    {
                        result.Header[itemField] = docItems.FirstOrDefault()["StockAllocation"].ToString();
                    }
                    else if (docHeader.ContainsKey(itemFieldRef))
                    {
                        result.Header[itemField] = docHeader[itemFieldRef].ToString();
                    }
                }
            }
            else
            {
                // mapping header
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameDocRef });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var refItem in docrefitem)
                {
                    var itemField = refItem["ItemField"].ToString();
                    var itemFieldRef = refItem["ItemFieldRef"].ToString();
                    // Fields absent from the reference header are skipped.
                    if (docHeader.ContainsKey(itemFieldRef))
                    {
                        result.Header[itemField] = docHeader[itemFieldRef].ToString();
                    }
                }
                // always put and overwrite param transtypeRef and Total sales
                result.Header["TransTypeRef"] = transTypeRef;
                // TotSalesRef stays 0 unless the reference is SLS or PUR.
                result.Header["TotSalesRef"] = totReceivableRef;
            }



            // mapping item
            if (transType == "FIN")
            {
                // mapping item list
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDocRef });
                // FIN item mapping with both table filters set to the chosen item table.
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var dataitem in docItems)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (var refItem in docrefitem)
                    {
                        var itemField = refItem["ItemField"].ToString();
                        var itemFieldRef = refItem["ItemFieldRef"].ToString();
                        if (dataitem.ContainsKey(itemFieldRef))
                        {
                            item.Add(itemField, dataitem[itemFieldRef].ToString());
                        }
                    }
                    item["DocNo"] = "";
                    item["DocItemID"] = "";
                    if (transType == "FIN" && transTypeRef == "FIN")
                    {
                        // FIN to FIN mappings must produce ItemStatus, RefDocID, DocItemRef and
                        // both amount fields.
                        var itemstat = item["ItemStatus"].ToString();

                        var refdocid = item["RefDocID"].ToString();
                        var docitemref = item["DocItemRef"].ToString();

                        decimal sumdebit = 0;
                        decimal sumcredit = 0;

                        decimal debits = 0;
                        decimal credits = 0;

                        debits = !string.IsNullOrWhiteSpace(item["AmountDebet"].ToString()) ? Convert.ToDecimal(item["AmountDebet"].ToString()) : 0;
                        credits = !string.IsNullOrWhiteSpace(item["AmountCredit"].ToString()) ? Convert.ToDecimal(item["AmountCredit"].ToString()) : 0;

                        if (itemstat == "1")
                        {
                            s.Clear();
                            s.Add(new WhereClause { FieldName = "RefDocID", Operator = WhereClauseOperator.Equal, TargetValue = refdocid });
                            s.Add(new WhereClause { FieldName = "DocItemRef", Operator = WhereClauseOperator.Equal, TargetValue = docitemref });
                            // Lines that point to the same source document and line are summed
                            // from the same item table.
                            IEnumerable<Dictionary<string, object>> refamount = db.GetData(tableNameItemDocRef, s);

                            if (refamount != null)
                            {
                                foreach (var d in refamount)
                                {
                                    sumdebit += !string.IsNullOrWhiteSpace(d["AmountDebet"].ToString()) ? Convert.ToDecimal(d["AmountDebet"].ToString()) : 0;
                                    sumcredit += !string.IsNullOrWhiteSpace(d["AmountCredit"].ToString()) ? Convert.ToDecimal(d["AmountCredit"].ToString()) : 0;
                                }
                                if (debits == 0)
                                {
                                    if (sumcredit <= credits)
                                    {
                                        // For example, a credit of 500 with 200 already referenced
                                        // leaves 300.
                                        var remaining = credits - sumcredit;
                                        item["AmountCredit"] = remaining;
                                        item["AmountCreditCompCurr"] = remaining;
                                    }
                                }
                                if (credits == 0)
                                {
                                    if (sumdebit <= debits)
                                    {
                                        var remaining = debits - sumdebit;
                                        item["AmountDebet"] = remaining;
                                        item["AmountDebetCompCurr"] = remaining;
                                    }
                                }
                            }
                        }

                        item["ItemStatus"] = "2";
                        item["RefType"] = "01";
                    }
                    else if (transType == "FIN" && (transTypeRef == "SLS" || transTypeRef == "PUR"))
                    {
                        var refStatus = dataitem["Status"].ToString();
                        if (refStatus == "1")
                        {
                            totInvoiceRef = totInvoiceRef + (!string.IsNullOrWhiteSpace(dataitem["Amount"].ToString()) ? Convert.ToDecimal(dataitem["Amount"].ToString()) : 0);
                        }

                        // The balance is rewritten after each line and ends at the total minus all
                        // Status "1" amounts.
                        balanceRef = totReceivableRef - totInvoiceRef;
                        result.Header["TotInvoiceRef"] = totInvoiceRef;
                        result.Header["BalanceRef"] = balanceRef;

                        s.Clear();

                        // Default accounts are read in full for each reference line.
                        var defacc = db.GetData("PCMFILODEFAULTACCREF", s).ToList();

                        // Both a TAX row and a non-TAX row are needed, or the DebitKredit reads
                        // below throw.
                        var getTax = defacc.Where(a => a["Flag"].ToString() == "TAX").Select(a => a).FirstOrDefault();
                        var getNetAmount = defacc.Where(a => a["Flag"].ToString() != "TAX").Select(a => a).FirstOrDefault();

                        decimal taxamount = 0;

                        decimal amountaccount = 0;
                        amountaccount = (!string.IsNullOrWhiteSpace(dataitem["Amount"].ToString()) ? Convert.ToDecimal(dataitem["Amount"].ToString()) : 0);

                        Dictionary<string, object> temp = new Dictionary<string, object>();
                        temp["DocNo"] = "";
                        temp["DocItemID"] = "";
                        temp["ItemStatus"] = "0";
                        temp["RefType"] = "01";
                        // The tax line points at the reference document and line.
                        temp["RefDocID"] = docNo;
                        temp["DocItemRef"] = dataitem["DocItemID"].ToString();
                        temp["RefDocTr"] = transTypeRef;
                        temp["RefDocTy"] = docTypeRef;

                        string amountCreditDefAcc = string.Empty;
                        string amountCreditDefAccCurr = string.Empty;
                        string amountDebitDefAcc = string.Empty;
                        string amountDebitDefAccCurr = string.Empty;

                        if (getTax["DebitKredit"].ToString() == "K")
                        {
                            amountCreditDefAcc = "AmountCredit";
                            amountCreditDefAccCurr = "AmountCreditCompCurr";
                            amountDebitDefAcc = "AmountDebet";
                            amountDebitDefAccCurr = "AmountDebetCompCurr";
                        }
                        else
                        {
                            amountCreditDefAcc = "AmountDebet";
                            amountCreditDefAccCurr = "AmountDebetCompCurr";
                            amountDebitDefAcc = "AmountCredit";
                            amountDebitDefAccCurr = "AmountCreditCompCurr";
                        }

                        string amountCreditDefAccNet = string.Empty;
                        string amountCreditDefAccCurrNet = string.Empty;
                        string amountDebitDefAccNet = string.Empty;
                        string amountDebitDefAccCurrNet = string.Empty;

                        if (getNetAmount["DebitKredit"].ToString() == "K")
                        {
                            amountCreditDefAccNet = "AmountCredit";
                            amountCreditDefAccCurrNet = "AmountCreditCompCurr";
                            amountDebitDefAccNet = "AmountDebet";
                            amountDebitDefAccCurrNet = "AmountDebetCompCurr";
                        }
                        else
                        {
                            amountCreditDefAccNet = "AmountDebet";
                            amountCreditDefAccCurrNet = "AmountDebetCompCurr";
                            amountDebitDefAccNet = "AmountCredit";
                            amountDebitDefAccCurrNet = "AmountCreditCompCurr";
                        }

                        if (taxType == "1")
                        {
                            decimal ppnFactor = decimal.Parse("1.1", CultureInfo.CreateSpecificCulture("en-US"));

                            // Tax-inclusive case: 1,100,000 gives a net of 1,000,000 and tax of
                            // 100,000.
                            decimal netamount = amountaccount / ppnFactor;
                            netamount = Math.Round(netamount, 0);

                            taxamount = amountaccount - netamount;

                            temp["GLAccountID"] = getTax["AccountID"].ToString();
                            temp["AccountGroup"] = getTax["AccountClass"].ToString();
                            temp[amountCreditDefAcc] = taxamount;
                            temp[amountCreditDefAccCurr] = taxamount;
                            temp[amountDebitDefAcc] = "0";
                            temp[amountDebitDefAccCurr] = "0";

                            item[amountDebitDefAccNet] = "0";
                            item[amountDebitDefAccCurrNet] = "0";
                            result.Items.Add(temp);
                        }
                        else if (taxType == "2")
                        {
                            decimal ppnRate = decimal.Parse("0.1", CultureInfo.CreateSpecificCulture("en-US"));

                            // Tax-exclusive case: the tax is 10 percent of the amount, rounded
                            // half to even.
                            taxamount = amountaccount * ppnRate;
                            taxamount = Math.Round(taxamount, 0);

                            temp["GLAccountID"] = getTax["AccountID"].ToString();
                            temp["AccountGroup"] = getTax["AccountClass"].ToString();
                            temp[amountCreditDefAcc] = taxamount;
                            temp[amountCreditDefAccCurr] = taxamount;
                            temp[amountDebitDefAcc] = "0";
                            temp[amountDebitDefAccCurr] = "0";

                            result.Items.Add(temp);

                            amountaccount = amountaccount + taxamount;
                            // The net line carries the amount plus tax.
                            item[amountCreditDefAccNet] = amountaccount;
                            item[amountCreditDefAccCurrNet] = amountaccount;

                            item[amountDebitDefAccNet] = "0";
                            item[amountDebitDefAccCurrNet] = "0";
                        }

                        item["ItemStatus"] = "2";
                        item["RefType"] = "01";
                        // The net line goes to the non-TAX default account.
                        item["GLAccountID"] = getNetAmount["AccountID"].ToString();
                        item["AccountGroup"] = getNetAmount["AccountClass"].ToString();
                    }
                    result.Items.Add(item);
                }
            }
            else if (transType == "PRD" && transTypeRef == "PRD" & docTypeRef != "SPK" && tableItem == "PTRPRODUCTIONITEM")
            {
                var flowtype = string.Empty;
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDocRef });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var dataitem in docItems)
                {
                    bool isflowtype = dataitem.Any(item => item.Key == "FlowType");
                    if (isflowtype)
                    {
                        if (dataitem["FlowType"].ToString() == "RCPT")
                        {
                            flowtype = "ISSU";
                        }
                    }
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (var refItem in docrefitem)
                    {
                        var itemField = refItem["ItemField"].ToString();
                        var itemFieldRef = refItem["ItemFieldRef"].ToString();
                        if (itemField == "FlowType")
                        {
                            // Every line copied here gets ISSU, because only RCPT lines were read.
                            item.Add(itemField, flowtype);
                        }
                        else if (dataitem.ContainsKey(itemFieldRef))
                        {
                            item.Add(itemField, dataitem[itemFieldRef].ToString());
                        }
                    }
                    item["DocNo"] = "";
                    item["DocItemID"] = "";
                    result.Items.Add(item);
                }
            }
            else
            {
                // mapping item list rest
                s.Clear();
                s.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                s.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                s.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                s.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                s.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDoc });
                s.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableNameItemDocRef });
                var docrefitem = db.GetData("PCMBSDOCREFITEM", s);
                foreach (var dataitem in docItems)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    foreach (var refItem in docrefitem)
                    {
                        var itemField = refItem["ItemField"].ToString();
                        var itemFieldRef = refItem["ItemFieldRef"].ToString();
						if (itemField == "QualityInspectionResult")
						{
							if (docType == "RCSP" && docTypeRef == "PO")
							{
								// RCSP from a PO sets QualityInspectionResult to "0004"; any other
								// pair leaves it out.
								item.Add(itemField, "0004");
							}
						}
                        else if (dataitem.ContainsKey(itemFieldRef))
                        {
                            item.Add(itemField, dataitem[itemFieldRef].ToString());
                        }
                    }
                    item["DocNo"] = "";
                    item["DocItemID"] = "";

                    if (transType == "FIN")
                    {
                        item["ItemStatus"] = "2";
                        item["RefType"] = "01";
                    }

                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        // RCSP from PROD points every line at source item "1".
                        item["DocItemRef"] = "1";
                    }
                    else
                    {
                        // Reference lines must carry DocItemID, or this throws.
                        item["DocItemRef"] = dataitem["DocItemID"].ToString();
                    }

                    result.Items.Add(item);

                }
            }

            return result;
        }


        public void RunAutoPost(string company, string Token, ref SolreraMessage errorMessage)
        {
        }

        #region header details
        /// <summary>
        /// Returns the highest ProcessID in PCMFILOPOSTLOG, or 0 when the log is empty. The lock
        /// only serialises callers that share this instance.
        /// </summary>
        public int GetMaxProcessID()
        {
            lock (processIdLock)
            {
                int lastItem = 0;

                List<WhereClause> wheres = new List<WhereClause>();



                List<string> fields = new List<string>();
                // The maximum is aliased as Id; an empty log returns one row with a blank Id,
                // which also gives 0.
                fields.Add("MAX(ProcessID) AS Id");

                // No filter is set, so the whole log is considered.
                var data = db.GetData("PCMFILOPOSTLOG", fields, wheres).FirstOrDefault();

                if (data != null)
                {
                    if (!string.IsNullOrWhiteSpace(data["Id"].ToString()))
                    {
                        // Convert.ToInt32 throws when the maximum is beyond the int range.
                        lastItem = Convert.ToInt32(data["Id"].ToString());
                    }
                }

                return lastItem;
            }
        }

        /// <summary>
        /// Returns the time of day as HH:mm:ss with two digits per part. For example, 9:05:07 gives
        /// "09:05:07".
        /// </summary>
        public string ProcessTime(DateTime dt)
        {
            string dd = dt.Day.ToString();
            string mm = dt.Month.ToString();
            string yy = dt.Year.ToString();

            string hh = dt.Hour.ToString();
            string mn = dt.Minute.ToString();
            string ss = dt.Second.ToString();

            if (dd.Length == 1)
                dd = "0" + dd;

            if (mm.Length == 1)
                mm = "0" + mm;

            if (hh.Length == 1)
                hh = "0" + hh;

            if (mn.Length == 1)
                mn = "0" + mn;

            if (ss.Length == 1)
                ss = "0" + ss;

            // HH is a 24-hour clock, so 3:04:05 PM gives "15:04:05".
            return dt.ToString("HH:mm:ss");
        }
        #endregion

        public void ProfitBalance(string company, string periode, string year, string Token)
        {

        }

        /// <summary>
        /// Stamps the allocation row of the reference document (IntDocRef) with this production
        /// DocNo. It matches on material, the exact allocated quantity, and IsProductionPurchase
        /// "0001". It does nothing when IntDocRef is empty, and errors are not reported to the
        /// caller.
        /// </summary>
        public void UpdatePROD(string DocType, string CompanyID, string Area, string WareHouse, string Storage, string Bin, string MaterialID, decimal PriceAmount, decimal QuantitySalesPurchase, string TransType, string DocNo, string Token, string IntDocRef, string DocItemRef, string VendorID)
        {
            UserData user = UserData.GetByToken(Token);

            string conID = string.Empty;
            string errMSG = string.Empty;

            // Uses its own database object from the factory, separate from the instance db and its
            // transaction.
            IDatabase db = DatabaseFactory.Create();

            IEnumerable<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> Result = new List<Dictionary<string, object>>();

            try
            {
                string RefDocID = string.Empty;
                if (IntDocRef != "")
                {
                    RefDocID = IntDocRef;

                    #region Update Prod

                    StringBuilder sbSQLitem6 = new StringBuilder();
                    DataConfigSection cfg6 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                    DbParameter[] dbParamItem6 = new DbParameter[] { };
                    DbParameter[] dbParamItemNull6 = new DbParameter[] { };
                    DbAccess dbProcess6 = new DbAccess(cfg6.DatabaseType, cfg6.Server, cfg6.Database, cfg6.User, cfg6.Password);
                    // The reference document's DocNo selects the allocation rows, and PRODID
                    // receives this DocNo. The decimal quantity is formatted with the current
                    // culture, so the StockAllocation match depends on that text, for example
                    // "12.5".
                    string querry6 = string.Format("UPDATE PTRALLOCATION SET PRODID = '{0}', ChangeBy = '{1}', ChangeDate = '{2}' WHERE DocNo = '{3}' AND MaterialID = '{4}' AND StockAllocation = '{5}' AND IsProductionPurchase = '{6}'", QuoteSql(DocNo), QuoteSql(user.UserName), DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now), QuoteSql(RefDocID), QuoteSql(MaterialID), QuantitySalesPurchase, "0001");
                    sbSQLitem6.Append(querry6);
                    dbProcess6.ExecuteNonQuery(dbParamItem6, out dbParamItemNull6, true, sbSQLitem6.ToString(), out conID);
                    res = dbProcess6.ExecuteToDictionary(dbParamItem6, out dbParamItemNull6, sbSQLitem6.ToString(), out conID);
                    Result.AddRange(res);

                    #endregion
                }
            }
            catch (Exception ex)
            {
                errMSG = ex.Message;
                ((DatabaseBase)db).Database.RollBackTransaction();
            }
        }

        /// <summary>
        /// Logs one step (ProcessID and Sequence) in PCMBSPROCRUNDETAIL. It then moves the
        /// ProcessID counter up to this ID.
        /// </summary>
        public void SaveTableProcess(string TransType, string DocType, string DocNo, string ProcessIDNew, string SeqNew, string Token)
        {
            UserData user = UserData.GetByToken(Token);

            string conID = string.Empty;
            string errMSG = string.Empty;

            // Local database object: the step row is saved through it with SaveNonCommit, not
            // through the instance db used by SaveDocHeader.
            IDatabase db = DatabaseFactory.Create();

            IEnumerable<Dictionary<string, object>> res = new List<Dictionary<string, object>>();

            try
            {
                #region insert into Table Process
                StringBuilder sbSQLitem1 = new StringBuilder();
                DataConfigSection cfg1 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                DbParameter[] dbParamItem1 = new DbParameter[] { };
                DbParameter[] dbParamItemNull1 = new DbParameter[] { };
                DbAccess dbProcess1 = new DbAccess(cfg1.DatabaseType, cfg1.Server, cfg1.Database, cfg1.User, cfg1.Password);

                #region before insert into Proc Run Detail
                // ProcessStatus is logged as an empty string.
                string processStatus = string.Empty;

                SolreraDataTable tbldataPRD = new SolreraDataTable(db, "PCMBSPROCRUNDETAIL");
                List<TableStructure> fieldStructurePRD = tbldataPRD.FieldStructure = db.GetTableStructure("PCMBSPROCRUNDETAIL").ToList();
                List<TableKey> fieldKeyPRD = db.GetTableKey("PCMBSPROCRUNDETAIL").ToList();

                List<Dictionary<string, object>> logging = new List<Dictionary<string, object>>();
                // One row per call, with ProcessID and Sequence as given and audit fields for the
                // token's user.
                var data = new Dictionary<string, object>
                {
                        { "ProcessID", ProcessIDNew},
                        { "Sequence", SeqNew},
                        { "TrasanctionType", TransType},
                        { "DocumentType", DocType},
                        { "DocumentID", DocNo},
                        { "CreateBY", user.UserName},
                        { "CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)},
                        { "ChangeBy", user.UserName},
                        { "ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)},
                        { "ProcessStatus", processStatus}

                };
                logging.Add(data);

                // Only the delete list is cleared before the new row is queued.
                if (tbldataPRD.DeleteDataRows != null) { tbldataPRD.DeleteDataRows.Clear(); }
                tbldataPRD.NewDataRows = logging.ToList();
                tbldataPRD.SaveNonCommit(Token);
                #endregion

                #region update enterprise for proc run detail

                // The counter is updated only when it is lower than the new ID, so it never moves
                // backwards when an older process gets another step.
                string querryPCMBSENTERPRISENUM = string.Format("UPDATE PCMBSENTERPRISENUMBERDOC SET CurrentID = '{0}' WHERE TableName = 'PCMBSPROCRUNDETAIL' AND FieldName = 'ProcessID' AND CONVERT(DECIMAL(18,0),CurrentID) < CONVERT(DECIMAL(18,0),'{1}') ", QuoteSql(ProcessIDNew), QuoteSql(ProcessIDNew));
                // For example, counter "00000041" and a new ID "00000042" update it, while a new
                // ID "00000007" leaves it as it is.
                sbSQLitem1.Append(querryPCMBSENTERPRISENUM);
                dbProcess1.ExecuteNonQuery(dbParamItem1, out dbParamItemNull1, true, sbSQLitem1.ToString(), out conID);
                res = dbProcess1.ExecuteToDictionary(dbParamItem1, out dbParamItemNull1, sbSQLitem1.ToString(), out conID);
                #endregion
                #endregion

            }
            catch (Exception ex)
            {
                // The error text is kept locally and the method returns normally, so the caller
                // does not learn of the failure.
                errMSG = ex.Message;
                ((DatabaseBase)db).Database.RollBackTransaction();
            }
        }

        /// <summary>
        /// Gets the next invoice number from PFILOGENERATEINVOICENO for the fiscal year and doc
        /// type. It returns an empty string when no row comes back, and throws when the call
        /// fails.
        /// </summary>
        public string GenerateInvoiceNo(string FiscalYear, string DocType, string Token)
        {
            UserData user = UserData.GetByToken(Token);

            string conID = string.Empty;
            string errMSG = string.Empty;

            string result = string.Empty;

            // Local database object; only the catch uses it.
            IDatabase db = DatabaseFactory.Create();

            IEnumerable<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> Result = new List<Dictionary<string, object>>();

            try
            {
                StringBuilder sbSQLitem1 = new StringBuilder();
                DataConfigSection cfg1 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // FiscalYear and DocType are passed as quoted literals after QuoteSql.
                string querry1 = string.Format("Execute PFILOGENERATEINVOICENO '{0}', '{1}' ", QuoteSql(FiscalYear), QuoteSql(DocType));
                DbParameter[] dbParamItem1 = new DbParameter[] { };
                DbParameter[] dbParamItemNull1 = new DbParameter[] { };
                DbAccess dbProcess1 = new DbAccess(cfg1.DatabaseType, cfg1.Server, cfg1.Database, cfg1.User, cfg1.Password);
                sbSQLitem1.Append(querry1);
                dbProcess1.ExecuteNonQuery(dbParamItem1, out dbParamItemNull1, true, sbSQLitem1.ToString(), out conID);
                res = dbProcess1.ExecuteToDictionary(dbParamItem1, out dbParamItemNull1, sbSQLitem1.ToString(), out conID);
                Result.AddRange(res);
                // errMSG takes the conID returned by the call, and any non-empty value makes the
                // method throw with that text below, even when a number came back.
                errMSG = conID;
                // An empty result leaves result empty, and SaveDocHeader stores that as the
                // invoice number.
                if (Result.Count() > 0)
                {
                    // The InvoiceNo column of the first row is the number.
                    result = Result.FirstOrDefault()["InvoiceNo"].ToString();
                }
            }
            catch (Exception ex)
            {
                errMSG = ex.Message;
                ((DatabaseBase)db).Database.RollBackTransaction();
            }

            // Both a caught exception and a non-empty conID end in a throw, which SaveDocHeader
            // passes on to SaveDocument's rollback.
            if (errMSG != "")
                throw new Exception(errMSG);
            return result;
        }

        /// <summary>
        /// Gets the next faktur number from PFILOGENERATEFAKTURNO. It returns an empty string when
        /// no row comes back, and throws when the call fails; SaveDocHeader treats "N" as
        /// exhausted.
        /// </summary>
        public string GenerateFakturNo(string FiscalYear, string DocType, string Token)
        {
            UserData user = UserData.GetByToken(Token);

            string conID = string.Empty;
            string errMSG = string.Empty;

            string result = string.Empty;

            IDatabase db = DatabaseFactory.Create();

            IEnumerable<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> Result = new List<Dictionary<string, object>>();

            try
            {
                StringBuilder sbSQLitem1 = new StringBuilder();
                DataConfigSection cfg1 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // Same call pattern as GenerateInvoiceNo, with the faktur procedure.
                string querry1 = string.Format("Execute PFILOGENERATEFAKTURNO '{0}', '{1}' ", QuoteSql(FiscalYear), QuoteSql(DocType));
                DbParameter[] dbParamItem1 = new DbParameter[] { };
                DbParameter[] dbParamItemNull1 = new DbParameter[] { };
                DbAccess dbProcess1 = new DbAccess(cfg1.DatabaseType, cfg1.Server, cfg1.Database, cfg1.User, cfg1.Password);
                sbSQLitem1.Append(querry1);
                dbProcess1.ExecuteNonQuery(dbParamItem1, out dbParamItemNull1, true, sbSQLitem1.ToString(), out conID);
                res = dbProcess1.ExecuteToDictionary(dbParamItem1, out dbParamItemNull1, sbSQLitem1.ToString(), out conID);
                Result.AddRange(res);
                // A non-empty conID makes the method throw below with that text.
                errMSG = conID;
                if (Result.Count() > 0)
                {
                    // The FakturNo column of the first row is the number; an empty result set
                    // gives "", which SaveDocHeader treats as a valid number because it is not
                    // "N".
                    result = Result.FirstOrDefault()["FakturNo"].ToString();
                }
            }
            catch (Exception ex)
            {
                errMSG = ex.Message;
                ((DatabaseBase)db).Database.RollBackTransaction();
            }

            if (errMSG != "")
                throw new Exception(errMSG);
            return result;
        }

        public void UpdateHRTOFIN(string CompanyID, string PayGroup, string EmployeeArea, string CostCenter, string EmployeeID, string RunPeriod, string MenuID, string UserID, string Token, string PostingDate, ref SolreraMessage errorMessage)
        {
            // Delegates to the Business.Logistic SysCore class, using a new instance per call.
            new Business.Logistic.SysCore().UpdateHRTOFIN(CompanyID, PayGroup, EmployeeArea, CostCenter, EmployeeID, RunPeriod, MenuID, UserID, Token, PostingDate, ref errorMessage);
        }

        /// <summary>
        /// Sets the Status of one mass-posting log header and saves it immediately, outside any
        /// document transaction. An unknown Id makes headerRow null, which is reported as an error.
        /// </summary>
        public void UpdateHeader(int Id, string Status, ref SolreraMessage Message)
        {
            try
            {
                List<Dictionary<string, object>> tabheader = new List<Dictionary<string, object>>();
                #region update HEADER
                List<WhereClause> whs = new List<WhereClause>();

                var tObjHead = "CFILOMASSPOSTLOGHEADER";

                // Success is set first and replaced only in the catch.
                Message.type = MessageType.Success;
                // Wrapper for the log header table on the instance db.
                SolreraDataTable tbldataHeader = new SolreraDataTable(db, tObjHead);

                // The log header is matched by ID.
                whs.Add(new WhereClause { FieldName = "ID", Operator = WhereClauseOperator.Equal, TargetValue = Id });

                var dtHEADER = db.GetData(tObjHead, whs);
                var headerRow = dtHEADER.FirstOrDefault();
                headerRow["Status"] = Status;
                // The row as read, with only Status changed, is sent back as an update.
                tabheader.Add(headerRow);

                List<TableStructure> fieldStructure = tbldataHeader.FieldStructure = db.GetTableStructure(tObjHead).ToList();

                if (tbldataHeader.DeleteDataRows != null) { tbldataHeader.DeleteDataRows.Clear(); }
                if (tbldataHeader.UpdateDataRows != null) { tbldataHeader.UpdateDataRows.Clear(); }
                if (tbldataHeader.NewDataRows != null) { tbldataHeader.NewDataRows.Clear(); }
                tbldataHeader.UpdateDataRows = tabheader;
                // Save is used here instead of SaveNonCommit, so the status is stored by this call
                // itself.
                tbldataHeader.Save();
                #endregion
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                // Reports the innermost message, looking up to two levels of inner exceptions.
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }

        /// <summary>
        /// Creates a mass-posting log header and returns its ID through Id. The ID is the current
        /// row count plus 1, so 4 existing rows give ID 5.
        /// </summary>
        public void SaveHeaderLogPosting(string tabelName, string status, string Token, ref int Id, ref SolreraMessage Message)
        {
            try
            {
                // Success unless the catch runs.
                Message.type = MessageType.Success;

                List<WhereClause> whs = new List<WhereClause>();

                Dictionary<string, object> headerRow = new Dictionary<string, object>();
                List<Dictionary<string, object>> tabheader = new List<Dictionary<string, object>>();
                UserData user = UserData.GetByToken(Token);

                #region update HEADER
                var tObjHead = "CFILOMASSPOSTLOGHEADER";
                int newid = 1;
                var date = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                // Reads every header row, only to count them.
                var existingRows = db.GetData(tObjHead, whs);

                // An empty table keeps newid at 1.
                if (existingRows.Count() > 0) newid = existingRows.Count() + 1;

                // Id is set before the insert, so on failure the caller still gets the number that
                // was attempted.
                Id = newid;

                // The ID is written explicitly rather than left to the database.
                headerRow.Add("ID", newid);
                headerRow.Add("TableName", tabelName);
                headerRow.Add("RunDate", date);
                headerRow.Add("Status", status);
                // UserName comes from the user found for the token.
                headerRow.Add("UserName", user.UserName);

                tabheader.Add(headerRow);

                SolreraDataTable tbldataHeader = new SolreraDataTable(db, tObjHead);

                List<TableStructure> fieldStructure = tbldataHeader.FieldStructure = db.GetTableStructure(tObjHead).ToList();

                if (tbldataHeader.DeleteDataRows != null) { tbldataHeader.DeleteDataRows.Clear(); }
                if (tbldataHeader.UpdateDataRows != null) { tbldataHeader.UpdateDataRows.Clear(); }
                if (tbldataHeader.NewDataRows != null) { tbldataHeader.NewDataRows.Clear(); }
                tbldataHeader.NewDataRows = tabheader;
                // Saved by this call itself, outside any document transaction.
                tbldataHeader.Save();
                #endregion
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }

        /// <summary>
        /// Adds one document result line under the log header whose ID is passed in Id.
        /// </summary>
        public void SaveDetailLogPosting(string DocNo, string DocType, string Status, string Notes, ref int Id, ref SolreraMessage Message)
        {
            try
            {
                // Success unless the catch runs.
                Message.type = MessageType.Success;

                Dictionary<string, object> detailRow = new Dictionary<string, object>();
                List<Dictionary<string, object>> detailRows = new List<Dictionary<string, object>>();

                #region update HEADER
                var tObjDetail = "CFILOMASSPOSTLOGDETAIL";

                // Id is only read: it links the line to the header that SaveHeaderLogPosting
                // created with that ID.
                detailRow.Add("ID", Id);
                detailRow.Add("DocNo", DocNo);
                detailRow.Add("DocType", DocType);
                detailRow.Add("Status", Status);
                detailRow.Add("Notes", Notes);

                detailRows.Add(detailRow);

                SolreraDataTable tbldataDetail = new SolreraDataTable(db, tObjDetail);

                List<TableStructure> fieldStructure = tbldataDetail.FieldStructure = db.GetTableStructure(tObjDetail).ToList();

                if (tbldataDetail.DeleteDataRows != null) { tbldataDetail.DeleteDataRows.Clear(); }
                if (tbldataDetail.UpdateDataRows != null) { tbldataDetail.UpdateDataRows.Clear(); }
                if (tbldataDetail.NewDataRows != null) { tbldataDetail.NewDataRows.Clear(); }
                tbldataDetail.NewDataRows = detailRows;
                // Each call saves one line by itself.
                tbldataDetail.Save();
                #endregion
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside a SQL string literal. For example, O'Hara
        /// becomes O''Hara. Null stays null.
        /// </summary>
        private static string QuoteSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}

/*
 * Saves document header rows for a table in one of three modes: staged delete, insert with
 * generated numbers, or update. The two SaveDocHeader overloads are linked: the first looks up the
 * transaction type for the table, then calls the second. On insert, each row that has the
 * configured number column gets the next number from the PCMBSENTERPRISENUMBERDOC counter, and
 * that counter and PCMBSTRANSTYPE are updated at once. Rows may also get a process ID and
 * sequence, and external and internal IDs from stored procedures. The rows go to a
 * SolreraDataTable through SaveNonCommit, and one running-table record is then written for the
 * batch.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace SoldeVex.PriveBex.Business.Logistic
{
    public partial class SysCore
    {
        /// <summary>
        /// Created by DatabaseFactory in the constructor; every lookup and counter update in this
        /// class goes through it.
        /// </summary>
        public IDatabase db;
        /// <summary>
        /// Builds the shared instance on the first read and returns the same object after that; the
        /// constructor stays public, so separate instances can still be made.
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
        private static SysCore instance;
        private List<Dictionary<string, object>> DataHeader { get; set; }
        private List<Dictionary<string, object>> DataDetail { get; set; }
        private List<Dictionary<string, object>> AccBalanceCurrent { get; set; }
        private List<Dictionary<string, object>> AccBalance { get; set; }
        private string warningerror = "";
        private string iscountingprofit = "Y";
        private object syncLock = new object();

        public SysCore()
        {
            db = DatabaseFactory.Create();
        }

        /// <summary>
        /// Finds the TransType for tableName in PCMBSTRANSHEADER, then calls the overload that
        /// takes it. A matching row must exist, because the result of FirstOrDefault is indexed
        /// without a null check.
        /// </summary>
        public string SaveDocHeader(string tableName, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, UserData user, string Token)
        {
            List<WhereClause> wc = new List<WhereClause>(){
                    new WhereClause() {
                        FieldName = "TableName",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = tableName}
                };
            var table = db.GetData("PCMBSTRANSHEADER", wc).FirstOrDefault();
            string transType = table["TransType"].ToString();

            return SaveDocHeader(tableName, transType, data, action, forceAction, simulate, user, Token);
        }

        /// <summary>
        /// Returns the new document number for WithAdd, the first row's DocNo for WithoutAdd, and
        /// an empty string for DeleteAndNew. The rows in data are changed in place before they are
        /// handed to the table, so data must give back the same dictionary objects each time it is
        /// enumerated.
        /// </summary>
        public string SaveDocHeader(string tableName, string transType, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, UserData user, string Token)
        {
            string DocID = string.Empty;
            SolreraDataTable table = new SolreraDataTable(db, tableName);
            table.FieldStructure = db.GetTableStructure(tableName).ToList();
            // These locals carry over from row to row, so the numbering and process values of one
            // row are the base for the next row.
            string zeros = "";
            string newNumber = "";
            string lastNumber = "";
            string prevProcessID = string.Empty;
            string lastProcessID = string.Empty;
            string procCurrentId = string.Empty;
            string nextSequence = string.Empty;
            string DocType = string.Empty;
            string DocDate = string.Empty;
            // In this mode the rows are only staged for deletion. No rows are added, and DocID
            // stays empty.
            if (action == ActionSave.DeleteAndNew)
            {
                table.DeleteDataRows = data.ToList();
                table.SaveNonCommit(Token);
            }

            if (action == ActionSave.WithAdd)
            {
                //Set AutoNumDoc
                string LabelUpdateDocID = string.Empty;
                List<WhereClause> wcNum = new List<WhereClause>(){
                    new WhereClause() {
                        FieldName = "TableName",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = tableName}
                };

                // When no numbering row exists for the table, LabelUpdateDocID stays empty and no
                // document numbers are generated.
                var ent = db.GetData("PCMBSENTERPRISENUMBERDOC", wcNum).FirstOrDefault();
                if (ent != null)
                {
                    lastNumber = ent["CurrentID"].ToString();
                    LabelUpdateDocID = ent["FieldName"].ToString();
                }

                foreach (var item in data)
                {
                    Dictionary<string, object> value = item;

                    // Only rows that contain the numbering column named in
                    // PCMBSENTERPRISENUMBERDOC.FieldName get a number.
                    if (!String.IsNullOrEmpty(LabelUpdateDocID))
                    {
                        if (value.ContainsKey(LabelUpdateDocID))
                        {
                            zeros = "";
                            // The zero mask has the same length as the stored counter, so the
                            // width of the number stays fixed.
                            for (int i = 0; i < lastNumber.Length; i++)
                            {
                                zeros = zeros + "0";
                            }

                            // Example: a counter of "000123" gives a mask of "000000" and a raw
                            // value of "124", and the result is "000" + "124" = "000124". If the
                            // increment adds a digit, as "999" to "1000", the Substring length
                            // becomes negative and the call throws.
                            newNumber = (long.Parse(lastNumber) + 1).ToString();
                            newNumber = zeros.Substring(0, zeros.Length - newNumber.Length) + newNumber;
                            // The next row of the same call takes the number after this one.
                            lastNumber = newNumber;

                            var Updatedata = new List<SolreraDataField>();
                            Updatedata.Add(new SolreraDataField() { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = newNumber });
                            Updatedata.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName });
                            Updatedata.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });

                            var WhClu = new List<WhereClause>();
                            WhClu.Add(new WhereClause() { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
                            WhClu.Add(new WhereClause() { FieldName = "FieldName", Operator = WhereClauseOperator.Equal, TargetValue = LabelUpdateDocID });

                            // The counter row is written once for each numbered row, so two
                            // numbered rows in one call move CurrentID forward by two.
                            db.UpdateData("PCMBSENTERPRISENUMBERDOC", Updatedata, WhClu);

                            Updatedata.Clear();
                            Updatedata.Add(new SolreraDataField() { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = newNumber });
                            Updatedata.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user.UserName });
                            Updatedata.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });

                            WhClu.Clear();
                            WhClu.Add(new WhereClause() { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                            // The same number is also saved as CurrentID on the PCMBSTRANSTYPE row
                            // for transType.
                            db.UpdateData("PCMBSTRANSTYPE", Updatedata, WhClu);

                            value[LabelUpdateDocID] = newNumber;
                        }
                    }
                    // Audit columns are filled only when the caller's row already has them; no new
                    // keys are added.
                    if (value.ContainsKey("CreateBy"))
                    {
                        value["CreateBy"] = user.UserName;
                    }
                    if (value.ContainsKey("CreateDate"))
                    {
                        value["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }
                    if (value.ContainsKey("ChangeBy"))
                    {
                        value["ChangeBy"] = user.UserName;
                    }
                    if (value.ContainsKey("ChangeDate"))
                    {
                        value["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }
                    // A non-empty ProcessID keeps its process and takes the next sequence after
                    // the highest one stored in PCMBSPROCRUNDETAIL. An empty ProcessID starts a
                    // new process at sequence 1.
                    if (value.ContainsKey("ProcessID"))
                    {
                        prevProcessID = value["ProcessID"].ToString();
                        if (prevProcessID != "")
                        {
                            lastProcessID = prevProcessID;
                            wcNum.Clear();
                            wcNum.Add(new WhereClause()
                            {
                                FieldName = "ProcessID",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = prevProcessID
                            });
                            // At least one detail row must exist for the given ProcessID, because
                            // the result is indexed without a null check.
                            var procrundetail = db.GetData("PCMBSPROCRUNDETAIL", wcNum).OrderByDescending(x => x["Sequence"]).FirstOrDefault();
                            nextSequence = (Convert.ToDecimal(procrundetail["Sequence"].ToString()) + 1).ToString();
                        }
                        else
                        {
                            wcNum.Clear();
                            wcNum.Add(new WhereClause()
                            {
                                FieldName = "TableName",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = "PCMBSPROCRUNDETAIL"
                            });
                            wcNum.Add(new WhereClause()
                            {
                                FieldName = "FieldName",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = "ProcessID"
                            });
                            var procrundetailsub = db.GetData("PCMBSENTERPRISENUMBERDOC", wcNum).FirstOrDefault();
                            // Reads the counter that belongs to the ProcessID column of
                            // PCMBSPROCRUNDETAIL.
                            procCurrentId = procrundetailsub["CurrentID"].ToString();

                            #region AUTONUM LAST PROCESS ID
                            String message = string.Empty;
                            List<Dictionary<string, object>> processRows = new List<Dictionary<string, object>>();
                            StringBuilder sqlquery = new StringBuilder();
                            var config = System.Configuration.ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                            DbParameter[] pars = new DbParameter[0];
                            DbParameter[] parsOut = new DbParameter[0];
                            DbAccess dbAccess = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);

                            // Pads counter+1 to eight characters. For example, CurrentID "41"
                            // becomes 42, then '0000000'+'42' = '000000042', and RIGHT 8 gives
                            // '00000042'.
                            var processIdSql = "DECLARE @a VARCHAR(8) = RIGHT(('0000000' + '" + (Convert.ToDecimal(procCurrentId) + 1) + "'),8) SELECT @a AS a ";
                            sqlquery.Append(processIdSql);
                            // The same statement is run twice on a separate DbAccess built from
                            // the SolreraDataAccess config section. Only the second run's first
                            // row is read, from its column a.
                            dbAccess.ExecuteNonQuery(pars, ref parsOut, true, sqlquery.ToString(), ref message);
                            processRows = dbAccess.ExecuteToDictionary(pars, ref parsOut, sqlquery.ToString(), ref message);
                            lastProcessID = processRows.FirstOrDefault()["a"].ToString();
                            nextSequence = "1";
                            #endregion
                        }
                        // lastProcessID keeps its value across rows. A row with an empty ProcessID
                        // gets a newly built ID, and a row with a value keeps its own.
                        value["ProcessID"] = lastProcessID;

                    }
                    // DocType and DocDate are read before the ID procedures run, so each call uses
                    // this row's values. If a row has no such keys, the values from the previous
                    // row are used.
                    if (value.ContainsKey("DocType"))
                    {
                        DocType = value["DocType"].ToString();
                    }
                    if (value.ContainsKey("DocDate"))
                    {
                        DocDate = value["DocDate"].ToString();
                    }
                    //Set External ID

                    if (value.ContainsKey("ExternalID"))
                    {
                        #region GET MAX EXT ID
                        String message = string.Empty;
                        List<Dictionary<string, object>> idRows = new List<Dictionary<string, object>>();
                        StringBuilder sql = new StringBuilder();
                        var config = System.Configuration.ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                        DbParameter[] pars = new DbParameter[0];
                        DbParameter[] parsOut = new DbParameter[0];
                        DbAccess dbAccess = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);


                        // Single quotes are doubled before the values are put inside the quoted
                        // procedure arguments. The ExtID column of the first returned row becomes
                        // the row's ExternalID.
                        var exid = "EXEC CKJLLOGEXTID '" + DocType.Replace("'", "''") + "', '" + DocDate.Replace("'", "''") + "' ";
                        sql.Append(exid);
                        dbAccess.ExecuteNonQuery(pars, ref parsOut, true, sql.ToString(), ref message);
                        idRows = dbAccess.ExecuteToDictionary(pars, ref parsOut, sql.ToString(), ref message);
                        string extId = idRows.FirstOrDefault()["ExtID"].ToString();
                        value["ExternalID"] = extId;
                        #endregion
                    }
                    //Set Internal ID
                    if (value.ContainsKey("InternalID"))
                    {
                        #region GET MAX INT ID
                        String message = string.Empty;
                        List<Dictionary<string, object>> idRows = new List<Dictionary<string, object>>();
                        StringBuilder sql = new StringBuilder();
                        var config = System.Configuration.ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                        DbParameter[] pars = new DbParameter[0];
                        DbParameter[] parsOut = new DbParameter[0];
                        DbAccess dbAccess = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);
                        // Works like the external ID: CKJLLOGINTID runs twice, and the IntID
                        // column of the first row is written into InternalID.
                        var inid = "EXEC CKJLLOGINTID '" + DocType.Replace("'", "''") + "', '" + DocDate.Replace("'", "''") + "' ";
                        sql.Append(inid);
                        dbAccess.ExecuteNonQuery(pars, ref parsOut, true, sql.ToString(), ref message);
                        idRows = dbAccess.ExecuteToDictionary(pars, ref parsOut, sql.ToString(), ref message);
                        string intId = idRows.FirstOrDefault()["IntID"].ToString();
                        value["InternalID"] = intId;
                        #endregion
                    }
                }
                // The rows are staged only after the loop, so every generated number, ID and audit
                // value is part of what gets inserted.
                table.NewDataRows = data.ToList();
                table.SaveNonCommit(Token);

                // The last number given out in this call is returned. It is empty when no row had
                // the numbering column.
                DocID = newNumber;

                //Save Running Table
                SaveTableProcess(transType, DocType, DocID, lastProcessID, nextSequence, Token);
            }

            // An update only refreshes ChangeBy and ChangeDate; creation fields and document
            // numbers are left as they are.
            if (action == ActionSave.WithoutAdd)
            {
                foreach (var item in data)
                {
                    Dictionary<string, object> value = item;
                    if (value.ContainsKey("ChangeBy"))
                    {
                        value["ChangeBy"] = user.UserName;
                    }
                    if (value.ContainsKey("ChangeDate"))
                    {
                        value["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }
                    if(value.ContainsKey("DocType"))
                    {
                        DocType = value["DocType"].ToString();                                                                      
                    }
                }
                // DocType is collected in the loop above, but the update uses the rows as they
                // are.
                table.UpdateDataRows = data.ToList();
                table.SaveNonCommit(Token);



                // Only the first row's DocNo is returned. An empty data throws here, and a row
                // without DocNo throws on the indexer.
                DocID = data.ElementAt(0)["DocNo"].ToString();
            }

            return DocID;
        }
    }
}

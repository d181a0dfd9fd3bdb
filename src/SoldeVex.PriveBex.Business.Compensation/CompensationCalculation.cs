/*
 * Computes per-employee fixed-pay and variable-pay compensation rows for a scenario, stores them
 * in calculation tables, posts chosen rows into payroll master tables, and exports stored rows to
 * an Excel file. Each Calculate method first loads configuration and scenario guide rows.
 * GetDataAll then caches the employee, payroll and wage-type rows valid in the guide's date window
 * into the instance fields, and GetEmployeeList and CalculateCompensationEmployee read those
 * cached fields for each employee. The fields are shared instance state, reachable through a
 * lazily created shared Instance, so GetDataAll must run before the per-employee methods, and a
 * later run replaces earlier cached data. Results travel as dictionaries keyed by column name;
 * they are serialized for the client and written by SaveCompensation, which deletes matching
 * stored rows before inserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Common;
using System.Globalization;
using System.Configuration;
using SoldeVex.PriveBex.Business.AuthorizationObject;
using SoldeVex.PriveBex.Core.Security;
using SoldeVex.PriveBex.Core.ExportImportExcel;
using System.Data;

namespace SoldeVex.PriveBex.Business.Compensation
{
    /// <summary>
    /// Holds the database handle and the cached tables used by one calculation run. Most table
    /// reads go through GetDataAccess, which turns prefixed filter keys into where clauses.
    /// </summary>
    public class CompensationCalculation
    {
        #region -- Construction --
        /// <summary>
        /// Data access handle created once per instance by DatabaseFactory. SaveCompensation also
        /// casts it to DatabaseBase to open and roll back a transaction, so it must be that
        /// concrete type there.
        /// </summary>
        private IDatabase db;

        // Reference instance static for this class
        static CompensationCalculation instance = null;

        /// <summary>
        /// Creates one shared instance on first read and returns it afterwards. The calculation
        /// fields below live on the instance, so all callers of Instance share them and overwrite
        /// each other's cached data.
        /// </summary>
        public static CompensationCalculation Instance
        {
            get
            {
                if (instance == null) instance = new CompensationCalculation();
                return instance;
            }
        }

        /// <summary>
        /// Each instance gets its own database handle. Creating an instance directly gives it a set
        /// of cached fields separate from those of Instance.
        /// </summary>
        public CompensationCalculation()
        {
            db = DatabaseFactory.Create();
        }

        #endregion

        #region -- Global Parameter --
        /// <summary>
        /// Date type code read from the DATE_SPESIFICATION_HIRING_DATE_CODE general parameter; when
        /// non-empty it selects which PHRPA0039 rows are loaded as hiring dates. It is only
        /// assigned when the parameter exists, so a value from an earlier run stays if the
        /// parameter is later absent.
        /// </summary>
        public string DateSpec = "";
        /// <summary>
        /// Movement type code from the HR_MOV_TYPE_HIRING parameter. When non-empty, PHRPA0002 rows
        /// with this MovementType are loaded into PHRPA0002HIRE as the fallback hiring-date source.
        /// Like DateSpec, it keeps an earlier value when the parameter is absent.
        /// </summary>
        public string MD2Assign = "";
        /// <summary>
        /// Value of the ENCRYPTPAYROLL payroll parameter. Only the text "1" sends wage amounts from
        /// PHRPA0004 through SQLUtil.SDE before parsing; any other value parses them as plain en-US
        /// numbers.
        /// </summary>
        public string isEncrypted = "";
        /// <summary>
        /// Cached row sets filled by GetDataAll; each row is a column-name-to-value dictionary.
        /// They start as empty lists, so a Where over them before GetDataAll yields nothing instead
        /// of failing on null. The date-window filters applied in GetDataAll are deferred LINQ
        /// queries, so they run again on each enumeration.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> PHRPA0002 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPA0003 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPA0004 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPA0029 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPA0039 = new List<Dictionary<string, object>>();
        /// <summary>
        /// Rows of PHRPA0002 whose MovementType is the hiring movement type. GetHiringDate uses the
        /// StartDate of an employee's first such row when PHRPA0039 gives no date.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> PHRPA0002HIRE = new List<Dictionary<string, object>>();
        /// <summary>
        /// Wage type definitions valid in the calculation window. The calculation matches
        /// WageTypeDefinition against the guide's wage types and reads Valuation to choose how a
        /// component is priced.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> PHRPYCU0300 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPYCU0303 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPYCU0304 = new List<Dictionary<string, object>>();
        public IEnumerable<Dictionary<string, object>> PHRPYCU0305 = new List<Dictionary<string, object>>();
        /// <summary>
        /// All general parameter rows, read without a filter at the start of each calculation. Rows
        /// are looked up by the Parameter column, and Value1 holds the setting.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> PCMEPGENPARAM = new List<Dictionary<string, object>>();
        /// <summary>
        /// First PHRCMSCENARIO row for the scenario of the latest calculation run, or null when the
        /// scenario has no row.
        /// </summary>
        public Dictionary<string, object> ScenarioDetail = new Dictionary<string, object>();

        #endregion

        /// <summary>
        /// Turns a filter dictionary into where clauses. The first character of each key picks the
        /// operator (0 Equal, 1 NotEqual, 2 Like, 3 MoreThan, 4 MoreThanEqual, 5 LessThan, 6
        /// LessThanEqual), and the rest of the key is the field name; the value is converted with
        /// ToString. Example: {"0Scenario": "S01", "4StartDate": "20230101"} gives Scenario = S01
        /// and StartDate &gt;= 20230101. A null value throws in ToString, and an empty key throws
        /// in Substring.
        /// </summary>
        public List<WhereClause> SetParam(Dictionary<string, object> _param)
        {
            List<WhereClause> WhereFilter = new List<WhereClause>();
            string keyfield = "";
            string filtervalue = "";

            foreach (KeyValuePair<string, object> a in _param)
            {
                keyfield = a.Key;
                filtervalue = a.Value.ToString();

                switch (keyfield.Substring(0, 1))
                {
                    case "0":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = filtervalue
                        });
                        break;
                    case "1":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.NotEqual,
                            TargetValue = filtervalue
                        });
                        break;
                    case "2":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.Like,
                            TargetValue = filtervalue
                        });
                        break;
                    case "3":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.MoreThan,
                            TargetValue = filtervalue
                        });
                        break;
                    case "4":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.MoreThanEqual,
                            TargetValue = filtervalue
                        });
                        break;
                    case "5":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.LessThan,
                            TargetValue = filtervalue
                        });
                        break;
                    case "6":
                        WhereFilter.Add(new WhereClause()
                        {
                            FieldName = keyfield.Substring(1, keyfield.Length - 1),
                            Operator = WhereClauseOperator.LessThanEqual,
                            TargetValue = filtervalue
                        });
                        break;
                    // A key whose first character is not a digit from 0 to 6 adds no clause, so
                    // that filter is silently ignored and the query returns more rows.
                    default:
                        break;
                }
            }
            return WhereFilter;
        }
        /// <summary>
        /// Reads rows of a table through db.GetData, using the clauses built by SetParam. Errors
        /// are not thrown: the exception text goes into _msg with type Error and an empty list is
        /// returned. A caller that indexes FirstOrDefault() directly therefore gets a
        /// NullReferenceException when the read fails or matches nothing. A later successful call
        /// does not reset _msg.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> GetDataAccess(string _tablename, Dictionary<string, object> _param, ref SolreraMessage _msg)
        {
            IEnumerable<Dictionary<string, object>> _list = new List<Dictionary<string, object>>();
            List<WhereClause> _listclause = new List<WhereClause>();

            try
            {
                // Both null and an empty dictionary leave the clause list empty, so GetData is
                // called with no filter and returns the whole table.
                if (_param != null && _param.Count() >= 0)
                {
                    _listclause = SetParam(_param);
                }
                _list = db.GetData(_tablename, _listclause);
            }
            catch (Exception err)
            {
                _msg.type = MessageType.Error;
                // Takes the message of the exception two levels down when it exists, else one
                // level down, else the top exception's own message.
                _msg.text = err.InnerException == null ? err.Message :
                            err.InnerException.InnerException == null ? err.InnerException.Message : err.InnerException.InnerException.Message;
            }
            return _list;
        }

        #region -- Execute Calculation --
        /// <summary>
        /// Runs a fixed-pay calculation for one scenario and payroll date. It loads the encryption
        /// flag and hiring-date sources, picks the PHRCMFIXEDGUIDE rows whose date window contains
        /// PayrolDate, and caches employee data for that window. Then, for each distinct employee
        /// group, it calculates every selected employee with that group's guide rows. The rows are
        /// returned to the client as JSON and saved to PHRCMTRFIXEDCAL. It returns early with
        /// success false when no guide row matches or when GetDataAll reports an error; exceptions
        /// from the per-employee step or the save are not caught here.
        /// </summary>
        public SolreraResult CalculateCompensationFixedPay(string Scenario, string EmployeeEnd, string EmployeeFrom, string PayrolDate, string MenuID, string Token, string AppraisalType, string PerfPeriod)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            Dictionary<string, object> param = new Dictionary<string, object>();
            List<Dictionary<string, object>> DataSave = new List<Dictionary<string, object>>();
            UserData user = UserData.GetByToken(Token);

            msg.type = MessageType.Success;
            result.success = true;

            #region -- Global Param --
            param.Clear();
            param.Add("0PayrollParameter", "ENCRYPTPAYROLL");
            // Throws NullReferenceException if PHRPYCU0307 has no ENCRYPTPAYROLL row, because
            // FirstOrDefault returns null before the Value lookup.
            isEncrypted = GetDataAccess("PHRPYCU0307", param, ref msg).FirstOrDefault()["Value"].ToString();

            param.Clear();
            // param was just cleared, so this loads every general parameter row.
            PCMEPGENPARAM = GetDataAccess("PCMEPGENPARAM", param, ref msg);
            //Date Spesification
            var dspesification = PCMEPGENPARAM.Where(a => a["Parameter"].ToString() == "DATE_SPESIFICATION_HIRING_DATE_CODE");
            // Only the first row with this parameter name is used. If there is none, DateSpec
            // keeps whatever it held before.
            if (dspesification.Count() > 0) DateSpec = dspesification.FirstOrDefault()["Value1"].ToString();
            if (DateSpec != "")
            {
                param.Clear();
                param.Add("0DateType", DateSpec);
                // Loaded only when a date type is configured; otherwise PHRPA0039 keeps its
                // previous contents, and GetHiringDate reads those.
                PHRPA0039 = GetDataAccess("PHRPA0039", param, ref msg);
            }
            //MD Assign
            var mdassign = PCMEPGENPARAM.Where(a => a["Parameter"].ToString() == "HR_MOV_TYPE_HIRING");
            if (mdassign.Count() > 0) MD2Assign = mdassign.FirstOrDefault()["Value1"].ToString();
            if (MD2Assign != "")
            {
                param.Clear();
                param.Add("0MovementType", MD2Assign);
                // The same PHRPA0002 table is loaded again without a filter by GetDataAll into the
                // separate PHRPA0002 field; this copy holds only hiring movements.
                PHRPA0002HIRE = GetDataAccess("PHRPA0002", param, ref msg);
            }
            #endregion
            param.Clear();
            param.Add("0Scenario", Scenario);
            // param still holds only 0Scenario, and the same filter is reused for the guide table
            // on the next line.
            ScenarioDetail = GetDataAccess("PHRCMSCENARIO", param, ref msg).FirstOrDefault();

            var ScenarioGuideDetail = GetDataAccess("PHRCMFIXEDGUIDE", param, ref msg);
            // Dates are compared as strings, which orders correctly when StartDate, EndDate and
            // PayrolDate share the same fixed-width digit format. Example: a guide row from
            // 20230101 to 20231231 is kept for PayrolDate 20230615 and dropped for 20240101. The
            // query is deferred, so each Count, Select or FirstOrDefault below filters the rows
            // again.
            var ScenarioGuide = ScenarioGuideDetail.Where(a => (a["StartDate"].ToString().CompareTo(PayrolDate) <= 0) && (a["EndDate"].ToString().CompareTo(PayrolDate) >= 0));

            if (ScenarioGuide.Count() == 0)
            {
                // Both early exits use message code 000005 and are told apart only by the text
                // passed as its parameter.
                msg = GetMessage.GetMessageWithParam("000005", user.LangId, " - 1 - Scenario Guide Not Found");
                result.success = false;
                result.message = msg;
                return result;
            }

            // Employee groups named by the matching guide rows, each listed once. The per-employee
            // calculation later receives only the guide rows of its own group.
            List<string> EmpGroup = ScenarioGuide.Select(a => a["EmployeeGroup"].ToString()).Distinct().ToList();

            if (EmpGroup.Count() == 0)
            {
                msg = GetMessage.GetMessageWithParam("000005", user.LangId, " - 2 - Employee Grouping Not Found");
                result.success = false;
                result.message = msg;
                return result;
            }

            // The data window comes from the first matching guide row only; groups whose guide
            // rows have other windows still use this window.
            string ScenarioStartDate = ScenarioGuide.FirstOrDefault()["StartDate"].ToString();
            string ScenarioEndDate = ScenarioGuide.FirstOrDefault()["EndDate"].ToString();

            // Fills the cached employee and wage-type fields for the window. Type "" skips loading
            // the variable-pay valuation tables PHRPYCU0303 to PHRPYCU0305.
            msg = GetDataAll(ScenarioStartDate, ScenarioEndDate, "", AppraisalType, PerfPeriod);

            // GetDataAll returns its own fresh message, so errors that the earlier reads recorded
            // in msg are replaced here and not checked.
            if (msg.type != MessageType.Success && msg.type != MessageType.None)
            {
                result.success = false;
                result.message = msg;
                return result;
            }

            foreach (var employeeGroup in EmpGroup)
            {
                // msg is passed by ref, so an error inside GetEmployeeList is recorded but does
                // not stop the loop; an empty list simply adds no rows.
                var EmployeeIDs = GetEmployeeList(employeeGroup, EmployeeFrom, EmployeeEnd, MenuID, user, ref msg);

                foreach (var employeeID in EmployeeIDs)
                {
                    // The guide rows are narrowed to this group on each call. The returned
                    // dictionary becomes one row of PHRCMTRFIXEDCAL.
                    var rslt = CalculateCompensationEmployee("FIX", employeeID, employeeGroup, PayrolDate, ScenarioGuide.Where(a => a["EmployeeGroup"].ToString() == employeeGroup).ToList(), user);
                    DataSave.Add(rslt);
                }
            }
            // The JSON is built before SaveCompensation changes ChangeDate in the same
            // dictionaries, so the client data keeps the earlier timestamp.
            result.data = JSONHelper.objectToJson(DataSave); // add to client side
            // If the save fails, the transaction is rolled back and the exception propagates to
            // the caller.
            SaveCompensation("PHRCMTRFIXEDCAL", Scenario, DataSave); // store into cal table

            return result;
        }
        /// <summary>
        /// Replaces stored calculation rows in tableName within one transaction. For each row it
        /// looks up existing rows with the same Scenario, EmpoyeeGroup, EmployeeID, StartDate and
        /// EndDate and deletes them through SaveNonCommit; it then inserts all rows of DataSave in
        /// one Save. Each row must contain those five keys, or a KeyNotFoundException rolls
        /// everything back. Any exception rolls back the transaction and is rethrown. An empty
        /// DataSave deletes nothing and passes an empty insert list to Save.
        /// </summary>
        public void SaveCompensation(string tableName, string Scenario, List<Dictionary<string, object>> DataSave)
        {
            List<WhereClause> _listclause = new List<WhereClause>();
            SolreraDataTable tableObjectDel = new SolreraDataTable(db, tableName);
            SolreraDataTable tableObject = new SolreraDataTable(db, tableName);

            // The transaction is opened on the shared handle before the reads below, so the
            // existence checks and deletes run inside it.
            try
            {
                ((DatabaseBase)db).Database.BeginTransaction(IsolationLevel.ReadCommitted);
                #region -- Delete data --
                SolreraDataTable targetObject = new SolreraDataTable(db, tableName);
                List<TableStructure> db_tableFieldStructure = (targetObject.FieldStructure = db.GetTableStructure(tableName).ToList());

                TableCatalog target_db_tableCatalog = db.GetTableCatalog(tableName).FirstOrDefault();

                List<TableKey> db_tableKey = db.GetTableKey(tableName).ToList();

                List<TableIndentity> db_tableIndentity = db.GetTableIndentity(tableName).ToList();

                // Each row triggers its own lookup and delete, so only the stored rows for
                // employees in this run are replaced; other employees' results in the same
                // scenario stay.
                foreach (Dictionary<string, object> row in DataSave)
                {
                    _listclause.Clear();
                    _listclause.Add(new WhereClause() { FieldName = "Scenario", Operator = WhereClauseOperator.Equal, TargetValue = row["Scenario"].ToString() });
                    _listclause.Add(new WhereClause() { FieldName = "EmpoyeeGroup", Operator = WhereClauseOperator.Equal, TargetValue = row["EmpoyeeGroup"].ToString() });
                    _listclause.Add(new WhereClause() { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = row["EmployeeID"].ToString() });
                    _listclause.Add(new WhereClause() { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = row["StartDate"].ToString() });
                    _listclause.Add(new WhereClause() { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = row["EndDate"].ToString() });
                    IEnumerable<Dictionary<string, object>> ListData = db.GetData(tableName, _listclause);
                    if (ListData.Count() > 0)
                    {

                        tableObjectDel.FieldStructure = db.GetTableStructure(tableName).ToList();
                        tableObjectDel.DeleteDataRows = ListData.ToList();
                        // The deleter object is reused for every row; its field structure and
                        // DeleteDataRows list are replaced before each SaveNonCommit call.
                        tableObjectDel.SaveNonCommit("");
                    }
                    // Every row, whether it matched stored rows or not, gets the current time from
                    // DatetimeToDateStrDB14, overwriting the ChangeDate set during calculation.
                    row["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                }
                #endregion -- End Delete --

                #region -- SaveNew --
                // The insert uses a separate table object whose delete, update and new lists are
                // cleared, so Save only sees the rows assigned next.
                tableObject.FieldStructure = db.GetTableStructure(tableName).ToList();
                if (tableObject.DeleteDataRows != null) { tableObject.DeleteDataRows.Clear(); }
                if (tableObject.UpdateDataRows != null) { tableObject.UpdateDataRows.Clear(); }
                if (tableObject.NewDataRows != null) { tableObject.NewDataRows.Clear(); }
                // ToList makes a new list, so later changes to the DataSave list do not alter what
                // is saved; the row dictionaries themselves are shared.
                tableObject.NewDataRows = DataSave.ToList();

                tableObject.Save();
                #endregion

            }
            catch (Exception)
            {
                ((DatabaseBase)db).Database.RollBackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Returns the employee's wage amount as a percentage of the midpoint of the matching
        /// PHRPYSALARYRANGE row for the company and wage type. A range row matches when each of
        /// PayrollType, PayrollArea, PayrollClass and PayrollGrade equals the employee's PHRPA0003
        /// value or is "*"; the first matching row in returned order wins. Returns 0 when there is
        /// no range or no match. Example: WTAmount 9,000,000 with MidAmount 12,000,000 gives 75. A
        /// MidAmount of 0 throws DivideByZeroException.
        /// </summary>
        public decimal SalaryRatio(string CompanyID, Dictionary<string, object> EmpPHRPA0003, string WageType, decimal WTAmount, ref SolreraMessage Message)
        {
            decimal result = 0;
            Dictionary<string, object> param = new Dictionary<string, object>();

            param.Clear();
            param.Add("0CompanyID", CompanyID);
            param.Add("0WageType", WageType);
            var SalaryRange = GetDataAccess("PHRPYSALARYRANGE", param, ref Message);

            if (SalaryRange.Count() == 0)
            {
                return result;
            }

            var SalaryRangeDetail = SalaryRange.Where(a => (a["PayrollType"].ToString() == EmpPHRPA0003["PayrollType"].ToString() || a["PayrollType"].ToString() == "*")
                                              && (a["PayrollArea"].ToString() == EmpPHRPA0003["PayrollArea"].ToString() || a["PayrollArea"].ToString() == "*")
                                              && (a["PayrollClass"].ToString() == EmpPHRPA0003["PayrollClass"].ToString() || a["PayrollClass"].ToString() == "*")
                                              && (a["PayrollGrade"].ToString() == EmpPHRPA0003["PayrollGrade"].ToString() || a["PayrollGrade"].ToString() == "*")).FirstOrDefault();

            if (SalaryRangeDetail == null)
            {
                return result;
            }

            // The direct cast requires the column to come back boxed as decimal; any other numeric
            // type throws InvalidCastException.
            decimal MidAmount = (decimal)SalaryRangeDetail["MidAmount"];
            result = (WTAmount / MidAmount) * 100;

            return result;
        }

        /// <summary>
        /// Runs a variable-pay calculation following the same flow as fixed pay, with these
        /// differences: it reads PHRCMVARIABLEGUIDE, loads the valuation tables through GetDataAll
        /// with type VAR, skips groups that have no PHRCMEMPGROUP rows, calculates with type VAR
        /// and saves to PHRCMTRVARIABLECAL.
        /// </summary>
        public SolreraResult CalculateCompensationVariablePay(string Scenario, string EmployeeEnd, string EmployeeFrom, string PayrolDate, string MenuID, string Token, string AppraisalType, string PerfPeriod)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();
            Dictionary<string, object> param = new Dictionary<string, object>();
            List<Dictionary<string, object>> DataSave = new List<Dictionary<string, object>>();
            UserData user = UserData.GetByToken(Token);

            result.success = true;
            param.Clear();
            param.Add("0PayrollParameter", "ENCRYPTPAYROLL");
            isEncrypted = GetDataAccess("PHRPYCU0307", param, ref msg).FirstOrDefault()["Value"].ToString();

            #region -- Global Param --
            param.Clear();
            PCMEPGENPARAM = GetDataAccess("PCMEPGENPARAM", param, ref msg);
            //Date Spesification
            var dspesification = PCMEPGENPARAM.Where(a => a["Parameter"].ToString() == "DATE_SPESIFICATION_HIRING_DATE_CODE");
            if (dspesification.Count() > 0) DateSpec = dspesification.FirstOrDefault()["Value1"].ToString();
            if (DateSpec != "")
            {
                param.Clear();
                param.Add("0DateType", DateSpec);
                PHRPA0039 = GetDataAccess("PHRPA0039", param, ref msg);
            }
            //MD Assign
            var mdassign = PCMEPGENPARAM.Where(a => a["Parameter"].ToString() == "HR_MOV_TYPE_HIRING");
            if (mdassign.Count() > 0) MD2Assign = mdassign.FirstOrDefault()["Value1"].ToString();
            if (MD2Assign != "")
            {
                param.Clear();
                param.Add("0MovementType", MD2Assign);
                PHRPA0002HIRE = GetDataAccess("PHRPA0002", param, ref msg);
            }
            #endregion

            param.Clear();
            param.Add("0Scenario", Scenario);
            ScenarioDetail = GetDataAccess("PHRCMSCENARIO", param, ref msg).FirstOrDefault();

            var ScenarioGuideDetail = GetDataAccess("PHRCMVARIABLEGUIDE", param, ref msg);
            // Same string-based window test as for fixed pay: a guide row is kept when StartDate
            // <= PayrolDate <= EndDate.
            var ScenarioGuide = ScenarioGuideDetail.Where(a => (a["StartDate"].ToString().CompareTo(PayrolDate) <= 0) && (a["EndDate"].ToString().CompareTo(PayrolDate) >= 0));

            if (ScenarioGuide.Count() == 0)
            {
                msg = GetMessage.GetMessageWithParam("000005", user.LangId, " - 1 - Scenario Guide Not Found");
                result.success = false;
                result.message = msg;
                return result;
            }
            // Window of the first matching guide row; it is read before the group check but only
            // used once that check passes.
            string ScenarioStartDate = ScenarioGuide.FirstOrDefault()["StartDate"].ToString();
            string ScenarioEndDate = ScenarioGuide.FirstOrDefault()["EndDate"].ToString();

            List<string> EmpGroup = ScenarioGuide.Select(a => a["EmployeeGroup"].ToString()).Distinct().ToList();

            if (EmpGroup.Count() == 0)
            {
                msg = GetMessage.GetMessageWithParam("000005", user.LangId, " - 2 - Employee Grouping Not Found");
                result.success = false;
                result.message = msg;
                return result;
            }

            msg = GetDataAll(ScenarioStartDate, ScenarioEndDate, "VAR", AppraisalType, PerfPeriod);
            if (msg.type != MessageType.Success && msg.type != MessageType.None)
            {
                result.success = false;
                result.message = msg;
                return result;
            }
            

            foreach (var employeeGroup in EmpGroup)
            {
                param.Clear();
                param.Add("0EmployeeGroup", employeeGroup);
                // Groups without definition rows are skipped here before any employee lookup; for
                // groups that pass, GetEmployeeList performs the same lookup again.
                var empgroupdetail = GetDataAccess("PHRCMEMPGROUP", param, ref msg);

                if (empgroupdetail.Count() == 0)
                {
                    continue;
                }

                var EmployeeIDs = GetEmployeeList(employeeGroup, EmployeeFrom, EmployeeEnd, MenuID, user, ref msg);

                foreach (var employeeID in EmployeeIDs)
                {
                    var rslt = CalculateCompensationEmployee("VAR", employeeID, employeeGroup, PayrolDate, ScenarioGuide.Where(a => a["EmployeeGroup"].ToString() == employeeGroup).ToList(), user);
                    DataSave.Add(rslt);
                }
            }
            result.data = JSONHelper.objectToJson(DataSave); // add to client side
            // As with fixed pay, a failing save rolls back and the exception reaches the caller.
            SaveCompensation("PHRCMTRVARIABLECAL", Scenario, DataSave); // store into cal table

            return result;
        }

        /// <summary>
        /// Returns length of service in years at PayrolDate, rounded to two decimals, and passes
        /// the hiring date out through HiringDate. The date comes from the employee's first
        /// PHRPA0039 row of the configured date type, else from the StartDate of the first hiring
        /// movement in PHRPA0002HIRE. With neither, HiringDate is left as passed in, and an empty
        /// value gives 0. Example: hired 20200101 with payroll 20230101 is 1096 days; 1096 / 365.25
        /// = 3.0007, returned as 3.00. A hire after the payroll date gives a negative value.
        /// </summary>
        public decimal GetHiringDate(string EmployeeID, string PayrolDate, ref string HiringDate)
        {
            decimal result = 0;
            if (PHRPA0039.Count() > 0)
            {
                var HireRecords = PHRPA0039.Where(a => a["EmployeeID"].ToString() == EmployeeID);

                if (HireRecords.Count() > 0) HiringDate = HireRecords.FirstOrDefault()["Date"].ToString();
            }

            if (HiringDate == "")
            {
                var HireRecords = PHRPA0002HIRE.Where(a => a["EmployeeID"].ToString() == EmployeeID);

                if (HireRecords.Count() > 0) HiringDate = HireRecords.FirstOrDefault()["StartDate"].ToString();
            }

            if (HiringDate != "")
            {
                DateTime HDate = DateConverter.Instance.DateStrDB8ToDatetime(HiringDate);
                DateTime PDate = DateConverter.Instance.DateStrDB8ToDatetime(PayrolDate);

                TimeSpan LOS = PDate.Subtract(HDate);

                // Dividing by 365.25 averages leap years into the year length, so whole years of
                // service come out close to integers.
                decimal ServiceYears = Convert.ToDecimal(LOS.TotalDays / 365.25);

                // Math.Round without a mode rounds a midpoint to the even digit, so 2.345 becomes
                // 2.34.
                result = Math.Round(ServiceYears, 2);
            }

            return result;
        }

        /// <summary>
        /// Returns a prorate factor that CalculateCompensationEmployee multiplies into increases.
        /// The employee qualifies only when the (possibly shifted) hiring date is before PayrolDate
        /// minus ProratePeriodMin days (type D) or months (type M). Otherwise, and for any other
        /// type, the result is 0. Qualifying employees get elapsed days plus one, or whole elapsed
        /// months, divided by ProrateConstanta and rounded to four decimals; callers cap values
        /// above 1 at 1. A ProrateConstanta of 0 throws DivideByZeroException once the period test
        /// passes.
        /// </summary>
        public decimal GetProrateNumber(string PayrolDate, string HiringDate, decimal ProratePeriodMin, string ProrateType, decimal ProrateConstanta, string ProrateRoundType)
        {
            decimal result = 0;

            DateTime PDate = DateConverter.Instance.DateStrDB8ToDatetime(PayrolDate);
            DateTime HDate = DateConverter.Instance.DateStrDB8ToDatetime(HiringDate);

            // round down
            if (ProrateRoundType == "RD")
            {
                // RD moves the hiring date one month earlier before both the period test and the
                // count, for both D and M types. Example: a hire on 20230615 counts as a hire on
                // 20230515.
                HDate = HDate.AddMonths(-1);
            }

            // Placeholder value; each branch below replaces it with its own threshold before use.
            DateTime NewHDate = System.DateTime.Today;

            if (ProrateType == "D")
            {
                NewHDate = PDate.AddDays(-Convert.ToDouble(ProratePeriodMin));

                if (HDate < NewHDate)
                {
                    TimeSpan NoOfDays = PDate - HDate;
                    double NODays = NoOfDays.TotalDays;
                    // The pre-increment counts both the hiring day and the payroll day. Example:
                    // hired 20230116, payroll 20230131, minimum 0, constant 30: the 15 elapsed
                    // days become 16, and 16 / 30 = 0.5333.
                    result = Convert.ToDecimal(++NODays) / ProrateConstanta;
                }
            }
            else if (ProrateType == "M")
            {

                // Convert.ToInt32 rounds a fractional ProratePeriodMin to the nearest integer,
                // with halves going to the even number.
                NewHDate = PDate.AddMonths(-Convert.ToInt32(ProratePeriodMin));

                if (HDate < NewHDate)
                {
                    // Example: payroll 20231231, hired 20230615, minimum 3, constant 12. The
                    // threshold 20230930 is after the hire date, and GetMonthsBetween gives 6, so
                    // the factor is 6 / 12 = 0.5. With RD the hire becomes 20230515, and the
                    // factor is 7 / 12 = 0.5833.
                    decimal NoOfMonths = GetMonthsBetween(PDate, HDate);
                    result = NoOfMonths / ProrateConstanta;
                }
            }

            // Rounds to four decimals with midpoint-to-even rounding; the day example 16 / 30 =
            // 0.53333 becomes 0.5333.
            return Math.Round(result, 4);
        }

        /// <summary>
        /// Writes selected calculation rows into a payroll master table through
        /// InsertData.SaveTableData, one call per row. Rows with an empty WageTypeTarget are
        /// skipped. For PHRPA0004 the entry runs from PayrollDate to 99991231; for any other table
        /// it starts and ends on PayrollDate. An Error message after a row's save marks the result
        /// as failed, but later rows are still attempted. An exception stops the loop and is
        /// reported in the result instead of being thrown.
        /// </summary>
        public SolreraResult SaveCompensationtoMDPayroll(List<Dictionary<string, object>> Data, string tableName, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage msg = new SolreraMessage();

            result.success = true;
            msg.type = MessageType.Success;

            UserData user = UserData.GetByToken(Token);

            try
            {
                foreach (var row in Data)
                {
                    // A row without a WageTypeTarget key throws KeyNotFoundException, which the
                    // catch below turns into an error result.
                    if (!string.IsNullOrEmpty(row["WageTypeTarget"].ToString()))
                    {
                        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                        Dictionary<string, object> param = new Dictionary<string, object>();

                        param.Add("EmployeeID", row["EmployeeID"].ToString());

                        if (tableName == "PHRPA0004")
                        {
                            param.Add("StartDate", row["PayrollDate"].ToString());
                            param.Add("EndDate", "99991231");
                            param.Add("Number", "1");
                            param.Add("Notes", "Generate from Compensation: Fixed Pay");
                        }
                        else
                        {
                            param.Add("StartDate", row["PayrollDate"].ToString());
                            param.Add("EndDate", row["PayrollDate"].ToString());
                            param.Add("Number", "1");
                            param.Add("Notes", "Generate from Compensation: Variable  Pay");
                        }
                        string WageType = row["WageTypeTarget"].ToString();
                        // Adds WageType, Flag, Overwrite and Currency to the entry, taken from the
                        // wage type definition and the default currency parameter.
                        GetWageTypeDetail(WageType, ref param);
                        decimal WageAmount = decimal.Parse(row["AmountTotal"].ToString());
                        // A non-zero AmountAdjustment replaces AmountTotal as the posted amount.
                        // Example: AmountTotal 5,000,000 with AmountAdjustment 5,250,000 posts
                        // 5,250,000; with AmountAdjustment 0 it posts 5,000,000. Both values are
                        // parsed with the current culture, so their text must fit that culture's
                        // number format.
                        if (decimal.Parse(row["AmountAdjustment"].ToString()) != 0)
                        {
                            WageAmount = decimal.Parse(row["AmountAdjustment"].ToString());
                        }
                        param.Add("Amount", WageAmount);
                        // ChangeBy, ChangeDate, CreateBy and CreateDate are sent empty; Token is
                        // passed along to SaveTableData with the entry.
                        param.Add("ChangeBy", "");
                        param.Add("ChangeDate", "");
                        param.Add("CreateBy", "");
                        param.Add("CreateDate", "");
                        param.Add("Sequence", 1);
                        list.Add(param);

                        var _listWT = InsertData.Instance.SaveTableData(tableName, list, ActionSave.Default, Token, ref msg);

                        // The same msg is passed for every row, and result.success turns false
                        // whenever its type is Error after a row's save.
                        if (msg.type == MessageType.Error)
                        {
                            result.success = false;
                            result.message = msg;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Same innermost-message rule as GetDataAccess; rows processed before the
                // exception are not revisited.
                result.success = false;
                msg.type = MessageType.Error;
                msg.text = err.InnerException == null ? err.Message :
                        err.InnerException.InnerException == null ? err.InnerException.Message : err.InnerException.InnerException.Message;
                result.message = msg;
            }

            return result;
        }

        /// <summary>
        /// Adds the wage type, its Valuation as Flag, its Overwrite setting and the
        /// PHRPYDEFAULTCURRENCY value to Data. It queries PHRPYCU0300 directly rather than the
        /// cached field, so it works without GetDataAll, and it uses the first definition row
        /// returned regardless of dates. A wage type with no definition row, or a missing currency
        /// parameter, throws NullReferenceException. Data must not already contain any of the four
        /// keys, since Dictionary.Add throws on a duplicate key.
        /// </summary>
        public void GetWageTypeDetail(string WageType, ref Dictionary<string, object> Data)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            SolreraMessage msg = new SolreraMessage();

            param.Clear();
            param.Add("0WageTypeDefinition", WageType);
            Dictionary<string, object> WageTypedef = GetDataAccess("PHRPYCU0300", param, ref msg).FirstOrDefault();

            // Query to PCMEPGENPARAM
            param.Clear();
            param.Add("0Parameter", "PHRPYDEFAULTCURRENCY");
            string curr = GetDataAccess("PCMEPGENPARAM", param, ref msg).FirstOrDefault()["Value1"].ToString();

            Data.Add("WageType", WageType);
            Data.Add("Flag", WageTypedef["Valuation"].ToString());
            Data.Add("Overwrite", WageTypedef["Overwrite"].ToString());
            Data.Add("Currency", curr);
        }

        /// <summary>
        /// Counts whole calendar months between two dates given in either order. It takes the
        /// difference of the month indexes, then subtracts one when the later date's day of month
        /// has not reached the earlier date's day. Example: 20230131 to 20230228 has an index
        /// difference of 1, but day 28 &lt; 31, so it returns 0; 20230115 to 20230315 returns 2.
        /// </summary>
        public int GetMonthsBetween(DateTime from, DateTime to)
        {
            // Swapping makes from the earlier date, so the result is never negative.
            if (from > to) return GetMonthsBetween(to, from);

            // Year times 12 plus the zero-based month gives a running month index; for example,
            // March 2023 is 24278.
            var monthDiff = Math.Abs((to.Year * 12 + (to.Month - 1)) - (from.Year * 12 + (from.Month - 1)));

            // AddMonths clamps to the last day of a short month, so the day comparison catches
            // end-of-month cases that the AddMonths test alone passes.
            if (from.AddMonths(monthDiff) > to || to.Day < from.Day)
            {
                return monthDiff - 1;
            }
            else
            {
                return monthDiff;
            }
        }

        /// <summary>
        /// Builds one result row for an employee. It collects identity and guide window,
        /// organisational fields from PHRPA0002, payroll fields from PHRPA0003, hiring date and
        /// service years, scores from PHRPA0029, and then amounts. type FIX or VAR picks the
        /// branch. Within each, guide rows whose ten range bounds are all "*" are used directly;
        /// otherwise rows are matched against the employee's scores and service years. When no
        /// usable guide, wage type definition or employee wage data is found, the row is returned
        /// with zero amounts. Relies on GetDataAll having filled the cached fields.
        /// </summary>
        public Dictionary<string, object> CalculateCompensationEmployee(string type, string Employee, string EmpGroup, string PayrolDate, List<Dictionary<string, object>> ScenarioGuideDetail, UserData User)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            SolreraMessage msg2 = new SolreraMessage();

            try
            {
                #region -- general employe data --
                param.Add("EmployeeID", Employee);
                // ScenarioGuideDetail must not be empty. The callers pass only a group taken from
                // those same guide rows, so at least one row is present.
                param.Add("StartDate", ScenarioGuideDetail.FirstOrDefault()["StartDate"].ToString());
                param.Add("EndDate", ScenarioGuideDetail.FirstOrDefault()["EndDate"].ToString());
                param.Add("Scenario", ScenarioGuideDetail.FirstOrDefault()["Scenario"].ToString());
                param.Add("EmpoyeeGroup", EmpGroup);
                param.Add("PayrollDate", PayrolDate);
                // Starts at 0. The ranged fixed-pay path and both variable-pay success paths
                // overwrite it with the computed total, so SaveCompensationtoMDPayroll posts that
                // total for them.
                param.Add("AmountAdjustment", 0);

                param.Add("ChangeBy", User.UserName);
                param.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                param.Add("CreateBy", User.UserName);
                param.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));

                //PHRPA0002
                var EmpPHRPA0002 = PHRPA0002.Where(b => b["EmployeeID"].ToString() == Employee).OrderBy(b => b["EndDate"].ToString()).FirstOrDefault();
                // The employee's PHRPA0002 record in the window with the smallest EndDate in
                // string order. An employee with no such record throws NullReferenceException
                // here, which ends the whole run.
                param.Add("EmployeeType", EmpPHRPA0002["EmployeeType"].ToString());
                param.Add("EmployeeSubType", EmpPHRPA0002["EmployeeSubType"].ToString());
                param.Add("PayrollGroup", EmpPHRPA0002["PayrollGroup"].ToString());
                param.Add("Job", EmpPHRPA0002["Job"].ToString());
                param.Add("CostCenter", EmpPHRPA0002["CostCenter"].ToString());
                param.Add("Organization", EmpPHRPA0002["Organization"].ToString());
                param.Add("Position", EmpPHRPA0002["Position"].ToString());
                param.Add("CompanyID", EmpPHRPA0002["CompanyID"].ToString());

                //PHRPA0003
                var EmpPHRPA0003 = PHRPA0003.Where(b => b["EmployeeID"].ToString() == Employee && (b["StartDate"].ToString().CompareTo(PayrolDate) <= 0) && (b["EndDate"].ToString().CompareTo(PayrolDate) >= 0)).OrderBy(b => b["EndDate"].ToString()).FirstOrDefault();
                // PHRPA0003 must have a record covering PayrolDate itself, not just the window;
                // among several, the one ending first is used.
                param.Add("PayrollArea", EmpPHRPA0003["PayrollArea"].ToString());
                param.Add("PayrollClass", EmpPHRPA0003["PayrollClass"].ToString());
                param.Add("PayrollType", EmpPHRPA0003["PayrollType"].ToString());
                param.Add("PayrollGrade", EmpPHRPA0003["PayrollGrade"].ToString());

                //YearofService
                string HiringDate = "";
                // HiringDate starts empty, so GetHiringDate only fills it from the cached hiring
                // sources.
                decimal YearOfService = GetHiringDate(Employee, PayrolDate, ref HiringDate);
                param.Add("HiringDate", HiringDate);
                param.Add("YearOfService", YearOfService);

                //PHRPA0004
                var EmpPHRPA0004 = PHRPA0004.Where(b => b["EmployeeID"].ToString() == Employee && (b["StartDate"].ToString().CompareTo(PayrolDate) <= 0) && (b["EndDate"].ToString().CompareTo(PayrolDate) >= 0)).OrderBy(b => b["EndDate"].ToString());

                //PHRPA0029
                decimal FinalScore = 0;
                decimal KPIScore = 0;
                decimal CompScore = 0;
                // Scores come from the employee's first PHRPA0029 row for the appraisal type and
                // period passed to GetDataAll; QualScore is stored as CompetencyScore.
                var PHRPA0029OBJ = PHRPA0029.Where(a => a["EmployeeID"].ToString() == Employee);

                if (PHRPA0029OBJ.Count() == 0)
                {
                    param.Add("PerformanceScore", 0);
                    param.Add("KPIScore", 0);
                    param.Add("CompetencyScore", 0);
                }
                else
                {
                    var obj = PHRPA0029OBJ.FirstOrDefault();
                    // decimal.Parse uses the current culture. The parsed values drive range
                    // matching, while the row stores the original text.
                    FinalScore = decimal.Parse(obj["FinalScore"].ToString());
                    KPIScore = decimal.Parse(obj["KPIScore"].ToString());
                    CompScore = decimal.Parse(obj["QualScore"].ToString());
                    param.Add("PerformanceScore", obj["FinalScore"].ToString());
                    param.Add("KPIScore", obj["KPIScore"].ToString());
                    param.Add("CompetencyScore", obj["QualScore"].ToString());
                }
                #endregion

                // A guide row with every score, service and salary-ratio bound set to "*" applies
                // to everyone in the group. When such rows exist, the range-matching branch is
                // skipped entirely, even if ranged rows exist too.
                var UnrangedGuides = ScenarioGuideDetail.Where(a => a["PerformanceScoreStart"].ToString() == "*" && a["PerformanceScoreEnd"].ToString() == "*"
                                                      && a["KPIScoreStart"].ToString() == "*" && a["KPIScoreEnd"].ToString() == "*"
                                                      && a["CompetencyScoreStart"].ToString() == "*" && a["CompetencyScoreEnd"].ToString() == "*"
                                                      && a["YearOfServiceStart"].ToString() == "*" && a["YearOfServiceEnd"].ToString() == "*"
                                                      && a["SalaryRatioStart"].ToString() == "*" && a["SalaryRatioEnd"].ToString() == "*");
                if (type == "FIX")
                {
                    // ProrateNumber starts at 0 for fixed pay and is replaced by the computed
                    // factor on the success paths.
                    param.Add("ProrateNumber", 0);
                    if (UnrangedGuides.Count() > 0) //Scenario Guide tidak punya range
                    {
                        // With two or more catch-all rows no single row is chosen, so the employee
                        // gets zero amounts and no wage type.
                        if (UnrangedGuides.Count() > 1)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("SalaryRatio", 0);

                            return param;
                        }

                        var detail = UnrangedGuides.FirstOrDefault();
                        string WageType = detail["WageTypeTarget"].ToString();

                        //GET PHRPYCU0300
                        param.Add("WageTypeTarget", detail["WageTypeTarget"].ToString());
                        // Confirms the target wage type has a definition valid in the window;
                        // without one, the row gets zero amounts but keeps WageTypeTarget.
                        var _WageTypeDefList = PHRPYCU0300.Where(a => a["WageTypeDefinition"].ToString() == WageType).Select(a => a["WageTypeDefinition"].ToString());
                        if (_WageTypeDefList.Count() == 0)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("SalaryRatio", 0);

                            return param;
                        }

                        var _WageTypeDef = _WageTypeDefList.FirstOrDefault();

                        //PHRAP0004
                        if (EmpPHRPA0004.Count() == 0)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("SalaryRatio", 0);

                            return param;
                        }

                        // EmpPHRPA0004 holds the employee's rows valid on PayrolDate, ordered by
                        // EndDate, so Last takes the row ending latest. If the employee has other
                        // wage types but not this one, Last throws InvalidOperationException and
                        // the run stops. The Number column must be stored as decimal for the cast.
                        decimal Number = (decimal)EmpPHRPA0004.Where(a => a["WageType"].ToString() == _WageTypeDef).Last()["Number"];
                        string Amount = EmpPHRPA0004.Where(a => a["WageType"].ToString() == _WageTypeDef).Last()["Amount"].ToString();
                        // The base wage is Number times the amount, rounded to a whole unit with
                        // midpoint-to-even rounding. When isEncrypted is "1", the stored amount
                        // text first goes through SQLUtil.SDE with a fixed key argument and is
                        // parsed with the current culture; otherwise it is parsed as an en-US
                        // number. Example: Number 1 and Amount "8500000.5" give 8500000.
                        decimal WageAmount = isEncrypted == "1" ? Math.Round(Number * decimal.Parse(SQLUtil.SDE(Amount, "<payroll-encryption-key>")),0) : Math.Round(Number * decimal.Parse(Amount, CultureInfo.CreateSpecificCulture("en-US")),0);

                        // The ratio is stored in the row but does not filter catch-all rows.
                        decimal SalRatio = SalaryRatio(EmpPHRPA0002["CompanyID"].ToString(), EmpPHRPA0003, WageType, WageAmount, ref msg2);
                        param.Add("SalaryRatio", SalRatio.ToString());

                        decimal TotalAmount = WageAmount;
                        decimal WagePercentageIncrease = 0;

                        // Example: WageAmount 10,000,000, PercentageIncrease 5 and AmountIncrease
                        // 100,000 give an increase of 500,000 + 100,000 = 600,000 before
                        // proration.
                        decimal PercentageIncrease = (decimal)detail["PercentageIncrease"];
                        if (PercentageIncrease != 0)
                        {
                            WagePercentageIncrease += (PercentageIncrease / 100) * TotalAmount;
                        }

                        decimal AmountIncrease = (decimal)detail["AmountIncrease"];
                        if (AmountIncrease != 0)
                        {
                            WagePercentageIncrease += AmountIncrease;
                        }

                        decimal ProrateNumber = 0;

                        // Proration uses the catch-all row's own settings and the hiring date
                        // found above.
                        ProrateNumber = GetProrateNumber(PayrolDate, HiringDate, decimal.Parse(detail["ProratePeriodMin"].ToString()), detail["ProrateType"].ToString(), decimal.Parse(detail["ProrateConstanta"].ToString()), detail["ProrateRoundType"].ToString());

                        // Factors strictly between 0 and 1 record the prorate type in Prorate, and
                        // factors above 1 are capped at 1. A factor of 0 stays 0 and cancels the
                        // whole increase; exactly 1 passes unchanged with no Prorate entry.
                        if (1 > ProrateNumber && ProrateNumber > 0)
                        {
                            param.Add("Prorate", detail["ProrateType"].ToString());
                        }
                        else if (ProrateNumber > 1) ProrateNumber = 1;

                        // Removes the placeholder 0 added at the start of the FIX branch, since
                        // Dictionary.Add would throw on the existing key.
                        if (param.ContainsKey("ProrateNumber")) param.Remove("ProrateNumber");
                        param.Add("ProrateNumber", ProrateNumber);

                        // Continuing the example with factor 0.5: 600,000 × 0.5 = 300,000, so
                        // AmountTotal is 10,300,000 while Amount stays 10,000,000.
                        WagePercentageIncrease = WagePercentageIncrease * ProrateNumber;
                        TotalAmount = TotalAmount + WagePercentageIncrease;

                        param.Add("Amount", WageAmount.ToString());
                        param.Add("PercentageIncrease", PercentageIncrease.ToString());
                        param.Add("AmountIncrease", AmountIncrease.ToString());
                        param.Add("AmountTotal", TotalAmount.ToString());
                        return param;
                    }
                    else
                    {
                        // Ranged rows need performance data, so an employee without a PHRPA0029
                        // row gets zero amounts.
                        if (PHRPA0029OBJ.Count() == 0)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("SalaryRatio", 0);

                            return param;
                        }

                        // A dimension passes when either of its bounds is "*", or when both bounds
                        // parse and the employee's value lies between them inclusively. Example:
                        // FinalScore 85 matches a row with PerformanceScoreStart 80 and End 90,
                        // and also a row with Start "*" and End 70. Salary ratio is checked later
                        // for each row, because it depends on that row's wage type.
                        var MatchedGuides = ScenarioGuideDetail.Where(a => (a["PerformanceScoreStart"].ToString() == "*" || a["PerformanceScoreEnd"].ToString() == "*" || (decimal.Parse(a["PerformanceScoreStart"].ToString()) <= FinalScore && decimal.Parse(a["PerformanceScoreEnd"].ToString()) >= FinalScore))
                                                            && (a["KPIScoreStart"].ToString() == "*" || a["KPIScoreEnd"].ToString() == "*" || (decimal.Parse(a["KPIScoreStart"].ToString()) <= KPIScore && decimal.Parse(a["KPIScoreEnd"].ToString()) >= KPIScore))
                                                            && (a["CompetencyScoreStart"].ToString() == "*" || a["CompetencyScoreEnd"].ToString() == "*" || (decimal.Parse(a["CompetencyScoreStart"].ToString()) <= CompScore && decimal.Parse(a["CompetencyScoreEnd"].ToString()) >= CompScore))
                                                            && (a["YearOfServiceStart"].ToString() == "*" || a["YearOfServiceEnd"].ToString() == "*" || (decimal.Parse(a["YearOfServiceStart"].ToString()) <= YearOfService && decimal.Parse(a["YearOfServiceEnd"].ToString()) >= YearOfService)));

                        if (MatchedGuides.Count() == 0)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("SalaryRatio", 0);

                            return param;
                        }

                        decimal TotalAmount = 0;
                        decimal PercentageIncrease = 0;
                        decimal AmountIncrease = 0;

                        string ProratePeriodMin = "0";
                        string ProrateType = "";
                        string ProrateConstanta = "0";
                        string ProrateRoundType = "";

                        // Matched rows are visited in order, and each one that also passes its
                        // salary-ratio check overwrites the totals, so the last passing row
                        // decides the result. If none passes, the totals stay 0, ProrateType stays
                        // empty, and the prorate factor becomes 0.
                        foreach (var guide in MatchedGuides)
                        {
                            string WageType = guide["WageTypeTarget"].ToString();
                            // WageTypeTarget follows the last row examined, even if that row is
                            // then skipped by the salary-ratio check.
                            param["WageTypeTarget"] = guide["WageTypeTarget"].ToString();
                            var _WageTypeDefList = PHRPYCU0300.Where(a => a["WageTypeDefinition"].ToString() == WageType).Select(a => a["WageTypeDefinition"].ToString());
                            if (_WageTypeDefList.Count() == 0)
                            {
                                param.Add("Amount", 0);
                                param.Add("PercentageIncrease", 0);
                                param.Add("AmountIncrease", 0);
                                param.Add("AmountTotal", 0);
                                param["SalaryRatio"] = 0;

                                return param;
                            }

                            var _WageTypeDef = _WageTypeDefList.FirstOrDefault();

                            if (EmpPHRPA0004.Count() == 0)
                            {
                                param.Add("Amount", 0);
                                param.Add("PercentageIncrease", 0);
                                param.Add("AmountIncrease", 0);
                                param.Add("AmountTotal", 0);
                                param.Add("SalaryRatio", 0);

                                return param;
                            }

                            decimal Number = (decimal)EmpPHRPA0004.Where(a => a["WageType"].ToString() == _WageTypeDef).Last()["Number"];
                            string Amount = EmpPHRPA0004.Where(a => a["WageType"].ToString() == _WageTypeDef).Last()["Amount"].ToString();
                            decimal WageAmount = isEncrypted == "1" ? Math.Round(Number * decimal.Parse(SQLUtil.SDE(Amount, "<payroll-encryption-key>")),0) : Math.Round(Number * decimal.Parse(Amount, CultureInfo.CreateSpecificCulture("en-US")),0);

                            decimal SalRatio = SalaryRatio(EmpPHRPA0002["CompanyID"].ToString(), EmpPHRPA0003, WageType, WageAmount, ref msg2);

                            string SRMin = guide["SalaryRatioStart"].ToString();
                            string SRMax = guide["SalaryRatioEnd"].ToString();

                            // The salary-ratio range applies only when at least one bound is not
                            // "*"; both bounds are then parsed, and the row is skipped when the
                            // ratio falls outside them.
                            if (SRMin != "*" || SRMax != "*")
                            {
                                decimal SRMinValue = decimal.Parse(SRMin);
                                decimal SRMaxValue = decimal.Parse(SRMax);

                                if (SRMinValue > SalRatio) continue;
                                if (SRMaxValue < SalRatio) continue;
                            }
                            // SalaryRatio in the row reflects the last row that passed the check.
                            param["SalaryRatio"] = SalRatio.ToString();

                            TotalAmount = WageAmount;
                            PercentageIncrease = (decimal)guide["PercentageIncrease"];
                            AmountIncrease = (decimal)guide["AmountIncrease"];
                            ProratePeriodMin = guide["ProratePeriodMin"].ToString();
                            ProrateType = guide["ProrateType"].ToString();
                            ProrateConstanta = guide["ProrateConstanta"].ToString();
                            ProrateRoundType = guide["ProrateRoundType"].ToString();
                        }
                        // Same increase arithmetic as the catch-all path, using the values kept
                        // from the last passing row.
                        decimal WageTotalAmount = TotalAmount;
                        decimal WagePercentageIncrease = 0;
                        if (PercentageIncrease != 0)
                        {
                            WagePercentageIncrease += (PercentageIncrease / 100) * WageTotalAmount;
                        }
                        if (AmountIncrease != 0)
                        {
                            WagePercentageIncrease += AmountIncrease;
                        }

                        decimal ProrateNumber = 0;

                        // With no passing row, ProrateType is empty, so GetProrateNumber returns
                        // 0.
                        ProrateNumber = GetProrateNumber(PayrolDate, HiringDate, decimal.Parse(ProratePeriodMin), ProrateType, decimal.Parse(ProrateConstanta), ProrateRoundType);

                        if (1 > ProrateNumber && ProrateNumber > 0)
                        {
                            param.Add("Prorate", ProrateType);
                        }
                        else if (ProrateNumber > 1) ProrateNumber = 1;

                        if (param.ContainsKey("ProrateNumber")) param.Remove("ProrateNumber");
                        param.Add("ProrateNumber", ProrateNumber);

                        WagePercentageIncrease = WagePercentageIncrease * ProrateNumber;
                        WageTotalAmount = WageTotalAmount + WagePercentageIncrease;

                        param.Add("Amount", TotalAmount.ToString());
                        param.Add("PercentageIncrease", PercentageIncrease.ToString());
                        param.Add("AmountIncrease", AmountIncrease.ToString());
                        param.Add("AmountTotal", WageTotalAmount.ToString());
                        // Unlike the catch-all path, this path also stores the prorated total in
                        // AmountAdjustment.
                        param["AmountAdjustment"] = WageTotalAmount.ToString();
                        return param;
                    }
                }
                else if (type == "VAR")
                {
                    // Variable pay has no salary ratio, so it is fixed at 0.
                    param.Add("SalaryRatio", 0);
                    if (UnrangedGuides.Count() > 0) //Scenario tidak punya range, datanya method type
                    {
                        // As for fixed pay, more than one catch-all row gives zero amounts; here
                        // Number and ProrateNumber are also 0.
                        if (UnrangedGuides.Count() > 1)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("Number", 0);
                            param.Add("ProrateNumber", 0);

                            return param;
                        }

                        var detail = UnrangedGuides.FirstOrDefault();
                        decimal ProrateNumber = 0;

                        // Variable pay computes the prorate factor before reading wages, so the
                        // factor is in the row even when later checks return zeros.
                        ProrateNumber = GetProrateNumber(PayrolDate, HiringDate, decimal.Parse(detail["ProratePeriodMin"].ToString()), detail["ProrateType"].ToString(), decimal.Parse(detail["ProrateConstanta"].ToString()), detail["ProrateRoundType"].ToString());

                        if (1 > ProrateNumber && ProrateNumber > 0)
                        {
                            param.Add("Prorate", detail["ProrateType"].ToString());
                        }
                        else if (ProrateNumber > 1) ProrateNumber = 1;

                        param.Add("ProrateNumber", ProrateNumber);

                        string WageType = detail["WageTypeTarget"].ToString();
                        param.Add("WageTypeTarget", detail["WageTypeTarget"].ToString());

                        //GET PHRPYCU0300
                        var _WageTypeBase = detail["WageTypeBase"].ToString();
                        param.Add("WageTypeBase", detail["WageTypeBase"].ToString());
                        // WageTypeBase must have a definition valid in the window; without one,
                        // the row keeps the guide's Number but has zero amounts.
                        var _WageTypeBaseDefObject = PHRPYCU0300.Where(a => a["WageTypeDefinition"].ToString() == _WageTypeBase).Select(a => a["WageTypeDefinition"].ToString());
                        if (_WageTypeBaseDefObject.Count() == 0)
                        {
                            param.Add("Number", detail["Number"].ToString());
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);

                            return param;
                        }

                        // PHRPYCU0305 rows whose WageTypeCum equals the base type list the
                        // component wage types whose amounts are summed below.
                        var ItemsWTBaseList = PHRPYCU0305.Where(a => a["WageTypeCum"].ToString() == _WageTypeBaseDefObject.FirstOrDefault());
                        if (ItemsWTBaseList.Count() == 0)
                        {
                            param.Add("Number", detail["Number"].ToString());
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            // This early return sets Number and ProrateNumber to 0 through the
                            // indexer, overwriting the values added above.
                            param["Number"] = 0;
                            param["ProrateNumber"] = 0;

                            return param;
                        }

                        decimal TotalAmount = 0;
                        decimal WageAmount = 0;

                        //PHRAP0004
                        if (EmpPHRPA0004.Count() == 0)
                        {
                            param.Add("Number", detail["Number"].ToString());
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);

                            return param;
                        }

                        // Components the employee has no PHRPA0004 row for add nothing. Each found
                        // component adds its rounded Number × Amount, taken from the latest-ending
                        // row valid on PayrolDate; here every component is priced from the
                        // employee's own amount, whatever its valuation.
                        foreach (Dictionary<string, object> ItemsWTBase in ItemsWTBaseList)
                        {
                            if (EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Count() == 0)
                            {
                                continue;
                            }

                            decimal Number = (decimal)EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Last()["Number"];
                            string Amount = EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Last()["Amount"].ToString();
                            WageAmount = isEncrypted == "1" ? Math.Round(Number * decimal.Parse(SQLUtil.SDE(Amount, "<payroll-encryption-key>")),0) : Math.Round(Number * decimal.Parse(Amount, CultureInfo.CreateSpecificCulture("en-US")),0);

                            TotalAmount += WageAmount;
                        }
                        decimal WageTotalAmount = 0;
                        decimal WageNumberAmount = 0;
                        // detail["Number"] multiplies the summed base. Example: components of
                        // 8,000,000 and 2,000,000 sum to 10,000,000; Number 1.5 gives 15,000,000;
                        // DirectAmount 500,000 gives 15,500,000; a prorate factor of 0.5 makes
                        // AmountTotal 7,750,000.00. With Number 0 the base is dropped and only
                        // DirectAmount remains.
                        decimal NumberFactor = (decimal)detail["Number"];
                        param.Add("Number", detail["Number"].ToString());
                        if (NumberFactor != 0)
                        {
                            WageNumberAmount = NumberFactor * TotalAmount;
                            WageTotalAmount += WageNumberAmount;
                        }

                        // DirectAmount is added after the multiplier and is prorated together with
                        // it.
                        decimal AmountIncrease = (decimal)detail["DirectAmount"];
                        if (AmountIncrease != 0)
                        {
                            WageTotalAmount = AmountIncrease + WageTotalAmount;
                        }

                        param.Add("Amount", TotalAmount.ToString());
                        param.Add("PercentageIncrease", 0);
                        param.Add("AmountIncrease", AmountIncrease.ToString());
                        // The total is rounded to two decimals and written to both AmountTotal and
                        // AmountAdjustment; PercentageIncrease is always 0 for variable pay.
                        param.Add("AmountTotal", Math.Round((WageTotalAmount * ProrateNumber), 2).ToString());
                        param["AmountAdjustment"] = Math.Round((WageTotalAmount * ProrateNumber), 2).ToString();
                        return param;
                    }
                    else
                    {
                        // Ranged variable-pay rows need performance data; without a PHRPA0029 row,
                        // all amounts, Number and ProrateNumber are 0.
                        if (PHRPA0029OBJ.Count() == 0)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("Number", 0);
                            param.Add("ProrateNumber", 0);

                            return param;
                        }

                        // Same range matching as fixed pay on scores and service years, where "*"
                        // on either bound disables a dimension; there is no salary-ratio dimension
                        // here.
                        var MatchedGuides = ScenarioGuideDetail.Where(a => (a["PerformanceScoreStart"].ToString() == "*" || a["PerformanceScoreEnd"].ToString() == "*" || (decimal.Parse(a["PerformanceScoreStart"].ToString()) <= FinalScore && decimal.Parse(a["PerformanceScoreEnd"].ToString()) >= FinalScore))
                                                            && (a["KPIScoreStart"].ToString() == "*" || a["KPIScoreEnd"].ToString() == "*" || (decimal.Parse(a["KPIScoreStart"].ToString()) <= KPIScore && decimal.Parse(a["KPIScoreEnd"].ToString()) >= KPIScore))
                                                            && (a["CompetencyScoreStart"].ToString() == "*" || a["CompetencyScoreEnd"].ToString() == "*" || (decimal.Parse(a["CompetencyScoreStart"].ToString()) <= CompScore && decimal.Parse(a["CompetencyScoreEnd"].ToString()) >= CompScore))
                                                            && (a["YearOfServiceStart"].ToString() == "*" || a["YearOfServiceEnd"].ToString() == "*" || (decimal.Parse(a["YearOfServiceStart"].ToString()) <= YearOfService && decimal.Parse(a["YearOfServiceEnd"].ToString()) >= YearOfService)));

                        // Exactly one matching row is required; zero or several matches give zero
                        // amounts.
                        if (MatchedGuides.Count() != 1)
                        {
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);
                            param.Add("Number", 0);
                            param.Add("ProrateNumber", 0);

                            return param;
                        }

                        var detail = MatchedGuides.FirstOrDefault();
                        decimal ProrateNumber = 0;

                        ProrateNumber = GetProrateNumber(PayrolDate, HiringDate, decimal.Parse(detail["ProratePeriodMin"].ToString()), detail["ProrateType"].ToString(), decimal.Parse(detail["ProrateConstanta"].ToString()), detail["ProrateRoundType"].ToString());

                        if (1 > ProrateNumber && ProrateNumber > 0)
                        {
                            param.Add("Prorate", detail["ProrateType"].ToString());
                        }
                        else if (ProrateNumber > 1) ProrateNumber = 1;

                        param.Add("ProrateNumber", ProrateNumber);

                        string WageType = detail["WageTypeTarget"].ToString();
                        param.Add("WageTypeTarget", detail["WageTypeTarget"].ToString());

                        //GET PHRPYCU0300
                        var _WageTypeBase = detail["WageTypeBase"].ToString();
                        param.Add("WageTypeBase", detail["WageTypeBase"].ToString());
                        // Same base wage type and component lookups as the catch-all variable
                        // path, with the same zero-amount exits.
                        var _WageTypeBaseDefObject = PHRPYCU0300.Where(a => a["WageTypeDefinition"].ToString() == _WageTypeBase).Select(a => a["WageTypeDefinition"].ToString());
                        if (_WageTypeBaseDefObject.Count() == 0)
                        {
                            param.Add("Number", detail["Number"].ToString());
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);

                            return param;
                        }

                        var ItemsWTBaseList = PHRPYCU0305.Where(a => a["WageTypeCum"].ToString() == _WageTypeBaseDefObject.FirstOrDefault());
                        if (ItemsWTBaseList.Count() == 0)
                        {
                            param.Add("Number", detail["Number"].ToString());
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);

                            return param;
                        }

                        decimal TotalAmount = 0;
                        decimal WageAmount = 0;

                        //PHRAP0004
                        if (EmpPHRPA0004.Count() == 0)
                        {
                            param.Add("Number", detail["Number"].ToString());
                            param.Add("Amount", 0);
                            param.Add("PercentageIncrease", 0);
                            param.Add("AmountIncrease", 0);
                            param.Add("AmountTotal", 0);

                            return param;
                        }

                        // Unlike the catch-all path, each component here is priced according to
                        // the Valuation of its own wage type definition.
                        foreach (Dictionary<string, object> ItemsWTBase in ItemsWTBaseList)
                        {
                            // Reset for each component, so a skipped or unrecognized valuation
                            // adds 0 instead of the previous component's amount.
                            WageAmount = 0;
                            if (EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Count() == 0)
                            {
                                continue;
                            }

                            // Takes the component's last definition row in the window; a component
                            // without any definition throws InvalidOperationException.
                            var WageTypeDefRow = PHRPYCU0300.Where(a => a["WageTypeDefinition"].ToString() == ItemsWTBase["WageType"].ToString()).Last();

                            // Valuation D prices the component from the employee's own PHRPA0004
                            // amount, decrypted when isEncrypted is "1", the same way as the
                            // fixed-pay wage.
                            if (WageTypeDefRow["Valuation"].ToString() == "D")
                            {
                                decimal Number = (decimal)EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Last()["Number"];
                                string Amount = EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Last()["Amount"].ToString();
                                WageAmount = isEncrypted == "1" ? Math.Round(Number * decimal.Parse(SQLUtil.SDE(Amount, "<payroll-encryption-key>")),0) : Math.Round(Number * decimal.Parse(Amount, CultureInfo.CreateSpecificCulture("en-US")),0);
                            }
                            else if (WageTypeDefRow["Valuation"].ToString() == "I1")
                            {
                                //GET PHRPYCU0303
                                var ItemPHRPYCU0303 = PHRPYCU0303.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString());
                                // Valuation I1 takes Number from the employee and the unit amount
                                // from the last PHRPYCU0303 row for the wage type; without such a
                                // row the component is skipped. Example: Number 2 and Amount
                                // 150,000 give 300,000.
                                if (ItemPHRPYCU0303.Count() == 0)
                                {
                                    continue;
                                }

                                decimal Number = (decimal)EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Last()["Number"];
                                decimal Amount = (decimal)ItemPHRPYCU0303.Last()["Amount"];
                                WageAmount = Math.Round(Number * Amount, 0);
                            }
                            else if (WageTypeDefRow["Valuation"].ToString() == "I2")
                            {
                                //GET PHRPYCU0304
                                var ItemPHRPYCU0304 = PHRPYCU0304.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()
                                                                          && (a["PayrollType"].ToString() == "*" || a["PayrollType"].ToString() == EmpPHRPA0003["PayrollType"].ToString())
                                                                          && (a["PayrollArea"].ToString() == "*" || a["PayrollArea"].ToString() == EmpPHRPA0003["PayrollArea"].ToString())
                                                                          && (a["PayrollClass"].ToString() == "*" || a["PayrollClass"].ToString() == EmpPHRPA0003["PayrollClass"].ToString())
                                                                          && (a["PayrollGrade"].ToString() == "*" || a["PayrollGrade"].ToString() == EmpPHRPA0003["PayrollGrade"].ToString()));
                                // Valuation I2 takes the amount from the last PHRPYCU0304 row
                                // whose payroll type, area, class and grade each equal the
                                // employee's PHRPA0003 values or are "*". Without a match the
                                // component is skipped. These table amounts are not run through
                                // SQLUtil.SDE.
                                if (ItemPHRPYCU0304.Count() == 0)
                                {
                                    continue;
                                }

                                decimal Number = (decimal)EmpPHRPA0004.Where(a => a["WageType"].ToString() == ItemsWTBase["WageType"].ToString()).Last()["Number"];
                                decimal Amount = (decimal)ItemPHRPYCU0304.Last()["Amount"];
                                WageAmount = Math.Round(Number * Amount, 0);
                            }
                            // Any other valuation leaves WageAmount at 0, so the component adds
                            // nothing.
                            TotalAmount += WageAmount;
                        }
                        decimal WageTotalAmount = 0;
                        decimal WageNumberAmount = 0;
                        // Same multiplier, direct amount, proration and two-decimal rounding as
                        // the catch-all variable path.
                        decimal NumberFactor = (decimal)detail["Number"];
                        param.Add("Number", detail["Number"].ToString());
                        if (NumberFactor != 0)
                        {
                            WageNumberAmount = NumberFactor * TotalAmount;
                            WageTotalAmount += WageNumberAmount;
                        }

                        decimal AmountIncrease = (decimal)detail["DirectAmount"];
                        if (AmountIncrease != 0)
                        {
                            WageTotalAmount = AmountIncrease + WageTotalAmount;
                        }

                        param.Add("Amount", TotalAmount.ToString());
                        param.Add("PercentageIncrease", 0);
                        param.Add("AmountIncrease", AmountIncrease.ToString());
                        param.Add("AmountTotal", Math.Round((WageTotalAmount * ProrateNumber), 2).ToString());
                        param["AmountAdjustment"] = Math.Round((WageTotalAmount * ProrateNumber), 2).ToString();
                        return param;
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so any lookup, parse or cast failure above ends the calling
                // run.
                throw;
            }
            // Reached only for a type other than FIX or VAR; the row then holds the general fields
            // without amounts.
            return param;
        }

        #endregion

        #region -- Function General --
        /// <summary>
        /// Returns the sorted, distinct employee IDs of one employee group. Each PHRCMEMPGROUP row
        /// for the group filters the cached PHRPA0002 records by company, employee type, subtype
        /// and payroll group, and the cached PHRPA0003 records by payroll type, area, class and a
        /// grade range. The two sets are joined on EmployeeID, and the matches of all definition
        /// rows are combined. The list is then limited by the menu's authorization and by
        /// EmployeeFrom and EmployeeTo.
        /// </summary>
        public List<string> GetEmployeeList(string EmployeeGroup, string EmployeeFrom, string EmployeeTo, string MenuID, UserData user, ref SolreraMessage Message)
        {
            List<string> result = new List<string>();

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Clear();
            param.Add("0EmployeeGroup", EmployeeGroup);
            var empgroupdetail = GetDataAccess("PHRCMEMPGROUP", param, ref Message);

            if (empgroupdetail.Count() == 0)
            {
                return result;
            }

            // Each definition row adds employees, so a group with several rows is the union of
            // their matches.
            foreach (var EmpGroupGuide in empgroupdetail)
            {
                var GroupPHRPA0002 = PHRPA0002;
                var GroupPHRPA0003 = PHRPA0003;

                // An empty criterion or "*" leaves the records unfiltered for that column; any
                // other value must match exactly.
                if (!string.IsNullOrEmpty(EmpGroupGuide["CompanyID"].ToString()))
                {
                    GroupPHRPA0002 = GroupPHRPA0002.Where(a => EmpGroupGuide["CompanyID"].ToString() == "*" || a["CompanyID"].ToString() == EmpGroupGuide["CompanyID"].ToString());
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["EmployeeType"].ToString()))
                {
                    GroupPHRPA0002 = GroupPHRPA0002.Where(a => EmpGroupGuide["EmployeeType"].ToString() == "*" || a["EmployeeType"].ToString() == EmpGroupGuide["EmployeeType"].ToString());
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["EmployeeSubType"].ToString()))
                {
                    GroupPHRPA0002 = GroupPHRPA0002.Where(a => EmpGroupGuide["EmployeeSubType"].ToString() == "*" || a["EmployeeSubType"].ToString() == EmpGroupGuide["EmployeeSubType"].ToString());
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["PayrollGroup"].ToString()))
                {
                    GroupPHRPA0002 = GroupPHRPA0002.Where(a => EmpGroupGuide["PayrollGroup"].ToString() == "*" || a["PayrollGroup"].ToString() == EmpGroupGuide["PayrollGroup"].ToString());
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["PayrollType"].ToString()))
                {
                    GroupPHRPA0003 = GroupPHRPA0003.Where(a => EmpGroupGuide["PayrollType"].ToString() == "*" || a["PayrollType"].ToString() == EmpGroupGuide["PayrollType"].ToString());
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["PayrollArea"].ToString()))
                {
                    GroupPHRPA0003 = GroupPHRPA0003.Where(a => EmpGroupGuide["PayrollArea"].ToString() == "*" || a["PayrollArea"].ToString() == EmpGroupGuide["PayrollArea"].ToString());
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["PayrollClass"].ToString()))
                {
                    GroupPHRPA0003 = GroupPHRPA0003.Where(a => EmpGroupGuide["PayrollClass"].ToString() == "*" || a["PayrollClass"].ToString() == EmpGroupGuide["PayrollClass"].ToString());
                }

                // Grades are compared as text, so "10" sorts before "9"; PayrollGradeStart and
                // PayrollGradeEnd bound the range inclusively.
                if (!string.IsNullOrEmpty(EmpGroupGuide["PayrollGradeStart"].ToString()))
                {
                    GroupPHRPA0003 = GroupPHRPA0003.Where(a => EmpGroupGuide["PayrollGradeStart"].ToString() == "*" || a["PayrollGrade"].ToString().CompareTo(EmpGroupGuide["PayrollGradeStart"].ToString()) >= 0);
                }

                if (!string.IsNullOrEmpty(EmpGroupGuide["PayrollGradeEnd"].ToString()))
                {
                    GroupPHRPA0003 = GroupPHRPA0003.Where(a => EmpGroupGuide["PayrollGradeEnd"].ToString() == "*" || a["PayrollGrade"].ToString().CompareTo(EmpGroupGuide["PayrollGradeEnd"].ToString()) <= 0);
                }

                // An employee is kept only with a matching record in both tables within the
                // window; the two records need not cover the same dates.
                result = result.Concat(GroupPHRPA0002.Join(GroupPHRPA0003,
                                    a => a["EmployeeID"].ToString(),
                                    b => b["EmployeeID"].ToString(),
                                    (a, b) => a["EmployeeID"].ToString())).Distinct().OrderBy(a => a).ToList();
            }

            #region -- Authorization --
            var auth = new AuthObject();
            List<string> authEmpIDs = null;

            param.Clear();
            param.Add("0MenuId", MenuID);
            // Throws NullReferenceException if MenuID has no SMENU row.
            var menu = GetDataAccess("SMENU", param, ref Message).FirstOrDefault();
            string AuthObjValue = menu["AuthorizationObject"].ToString();

            // A menu with an empty authorization object keeps every employee found; otherwise only
            // IDs in the authorized list stay.
            if (AuthObjValue != "")
            {
                var authpos = auth.ListEmpIDAuth(MenuID, user.LangId);
                // Only the first row of the authorization result is read. Its EmployeeID text is a
                // comma-separated list with spaces removed; for example, "E01, E02" becomes E01
                // and E02.
                var authstr = authpos.FirstOrDefault()["EmployeeID"].ToString().Replace(" ", "");
                authEmpIDs = authstr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                result = result.Where(a => authEmpIDs.Contains(a)).ToList();
            }

            #endregion

            // employee range filter
            if (EmployeeFrom != "" && EmployeeTo != "") result = result.Where(a => a.CompareTo(EmployeeTo) <= 0 && a.CompareTo(EmployeeFrom) >= 0).ToList();
            else if (EmployeeFrom != "" && EmployeeTo == "") result = result.Where(a => a == EmployeeFrom).ToList();
            else if (EmployeeFrom == "" && EmployeeTo != "") result = result.Where(a => a == EmployeeTo).ToList();

            // Before this return, the list is narrowed by range. With both EmployeeFrom and
            // EmployeeTo it keeps IDs in that inclusive text range; with only one of them it keeps
            // exactly that ID; with neither it keeps all.
            return result;
        }

        /// <summary>
        /// Reloads the cached tables for one calculation window. Employee records, payroll records,
        /// wage amounts and wage type definitions are read whole and kept when their validity
        /// overlaps StartDate to EndDate. PHRPA0029 is read by appraisal type and period. With type
        /// VAR the three valuation tables are loaded the same way; otherwise they keep their
        /// earlier contents. Returns the message from these reads: Error if any read failed,
        /// carrying the text of the last failure.
        /// </summary>
        public SolreraMessage GetDataAll(string StartDate, string EndDate, string type, string AppraisalType, string PerfPeriod)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            SolreraMessage Message = new SolreraMessage();

            param.Clear();
            PHRPA0002 = GetDataAccess("PHRPA0002", param, ref Message);
            // A record is kept when it covers the window start, covers the window end, or lies
            // inside the window. Example: for the window 20230101 to 20231231, 20220601–20230315
            // is kept (covers the start), 20230401–20230430 is kept (inside), and
            // 20240101–99991231 is dropped. The dates must be strings, because the as cast gives
            // null for other types and enumeration then throws.
            PHRPA0002 = PHRPA0002.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));
            PHRPA0003 = GetDataAccess("PHRPA0003", param, ref Message);
            PHRPA0003 = PHRPA0003.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));
            PHRPA0004 = GetDataAccess("PHRPA0004", param, ref Message);
            PHRPA0004 = PHRPA0004.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));

            param.Clear();
            param.Add("0AppraisalType", AppraisalType);
            param.Add("0Period", PerfPeriod);
            // Not date-filtered; every score row for the appraisal type and period is kept.
            PHRPA0029 = GetDataAccess("PHRPA0029", param, ref Message);

            param.Clear();
            // param was cleared above, so the whole definition table is read before window
            // filtering.
            PHRPYCU0300 = GetDataAccess("PHRPYCU0300", param, ref Message);
            PHRPYCU0300 = PHRPYCU0300.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                       || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));

            // Fixed-pay runs pass "" and leave these tables as the last variable-pay run on the
            // same instance loaded them, or empty.
            if (type == "VAR")
            {
                PHRPYCU0303 = GetDataAccess("PHRPYCU0303", param, ref Message);
                PHRPYCU0303 = PHRPYCU0303.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                               || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                               || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));

                PHRPYCU0304 = GetDataAccess("PHRPYCU0304", param, ref Message);
                PHRPYCU0304 = PHRPYCU0304.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                          || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                          || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));

                PHRPYCU0305 = GetDataAccess("PHRPYCU0305", param, ref Message);
                PHRPYCU0305 = PHRPYCU0305.Where(a => ((a["StartDate"] as string).CompareTo(StartDate) <= 0 && (a["EndDate"] as string).CompareTo(StartDate) >= 0)
                                          || ((a["StartDate"] as string).CompareTo(EndDate) <= 0 && (a["EndDate"] as string).CompareTo(EndDate) >= 0)
                                          || ((a["StartDate"] as string).CompareTo(StartDate) >= 0 && (a["EndDate"] as string).CompareTo(EndDate) <= 0));
            }

            return Message;
        }

        /// <summary>
        /// Builds an Excel file of stored results. Type "0" reads PHRCMTRFIXEDCAL, and any other
        /// value reads PHRCMTRVARIABLECAL, using the comma-separated filter in _params. For both
        /// types the columns come from the structure of PDSCMVAREXPORT, all typed as text, and only
        /// result fields with a matching column name are copied. The file path is returned in
        /// result.data; errors become an error message with success false.
        /// </summary>
        public SolreraResult ExportDatatoExcel(string Type, string _params)
        {
            SolreraResult result = new SolreraResult();
            DataTable dataTable = new DataTable();
            IEnumerable<TableStructure> _listFieldStruct = new List<TableStructure>();
            result.success = true;

            try
            {
                List<Dictionary<string, object>> dt = new List<Dictionary<string, object>>();
                if (Type == "0") dt = GetCompensationFixPayExport(_params);
                else dt = GetCompensationVarPayExport(_params);

                // With no result rows the table has no columns, but a file is still written.
                if (dt.Count() > 0)
                {
                    _listFieldStruct = db.GetTableStructure("PDSCMVAREXPORT");

                    foreach (var field in _listFieldStruct)
                    {
                        // Columns follow PDSCMVAREXPORT's field order; a result field with no
                        // column of that name is dropped.
                        dataTable.Columns.Add(field.FieldName, typeof(string));
                    }
                    foreach (Dictionary<string, object> dr in dt)
                    {
                        DataRow dtRow = dataTable.NewRow();
                        foreach (KeyValuePair<string, object> item in dr)
                        {
                            if (dataTable.Columns.Contains(item.Key))
                            {
                                // Null values leave the cell unset, so it keeps DBNull.
                                if (item.Value != null)
                                {
                                    dtRow[item.Key] = item.Value.ToString();
                                }
                            }
                        }
                        dataTable.Rows.Add(dtRow);
                    }
                }

                ExcelExport ExcelObj = new ExcelExport();
                // The setting is joined to the file name by plain string concatenation, so it must
                // end with a path separator.
                string DestPath = ConfigurationSettings.AppSettings["UploadFolder"];
                // Every export uses the same file name, so a later export replaces the earlier
                // file.
                string fileName = DestPath + "CompensationResult." + "xls";
                ExcelObj.ExportDataTable(dataTable, fileName);
                result.data = fileName;

            }
            catch (Exception err)
            {
                // Same innermost-message rule as GetDataAccess.
                SolreraMessage msg = new SolreraMessage();
                msg.type = MessageType.Error;
                msg.text = err.InnerException == null ? err.Message :
                            err.InnerException.InnerException == null ? err.InnerException.Message : err.InnerException.InnerException.Message;
                result.success = false;
                result.message = msg;
            }
            return result;
        }

        /// <summary>
        /// Doubles each single quote, the SQL way to write a quote inside a single-quoted literal;
        /// null is returned unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Reads stored fixed-pay results for export with a SQL query built as text. _params holds
        /// the scenario, first employee ID, last employee ID and payroll date, separated by commas;
        /// empty parts add no filter. Lookup tables are LEFT JOINed, so a result keeps its row with
        /// null descriptions when a code has no lookup entry. SELECT DISTINCT removes identical
        /// rows. Returns an empty list when nothing matches.
        /// </summary>
        public List<Dictionary<string, object>> GetCompensationFixPayExport(string _params)
        {
            List<Dictionary<string, object>> _list = new List<Dictionary<string, object>>();
            // Query Where Clause

            IDatabase tmpdb = DatabaseFactory.Create();
            string Params = string.Empty;
            string Scenario = string.Empty;
            string EmpIDFrom = string.Empty;
            string EmpIDTo = string.Empty;
            string PayToDate = string.Empty;
            // Needs at least four comma-separated parts, otherwise indexing throws
            // IndexOutOfRangeException; a comma inside a value shifts the parts.
            string[] Paramlist = _params.Split(',');
            Scenario = Paramlist[0];
            EmpIDFrom = Paramlist[1];
            EmpIDTo = Paramlist[2];
            PayToDate = Paramlist[3];


            // Starting with 1 = 1 lets every filter below be appended with AND, and with no
            // filters the WHERE clause is still valid.
            Params += " 1 = 1";
            if (Scenario != "")
                Params += " AND fx.Scenario = '" + EscapeSql(Scenario) + "'";

            // Employee IDs follow the same rules as GetEmployeeList: both bounds give an inclusive
            // range, and one bound gives an exact match.
            if (EmpIDFrom != "" && EmpIDTo != "")
            {
                Params += " AND (fx.EmployeeID >= '" + EscapeSql(EmpIDFrom) + "' AND fx.EmployeeID <= '" + EscapeSql(EmpIDTo) + "')";
            }
            else if (EmpIDFrom != "")
                Params += " AND fx.EmployeeID = '" + EscapeSql(EmpIDFrom) + "'";
            else if (EmpIDTo != "")
                Params += " AND fx.EmployeeID = '" + EscapeSql(EmpIDTo) + "'";

            // PayToDate is compared with the stored PayrollDate as is, so it must be in the stored
            // format, while the selected dates are reformatted by dbo.fn_formatdatetime with
            // 'DD/MM/YYYY'.
            if (PayToDate != "")
                Params += " AND fx.PayrollDate = '" + EscapeSql(PayToDate) + "'";

            //Query Select Payroll Result

            StringBuilder sql = new StringBuilder().AppendFormat(
                        @"SELECT DISTINCT "
                        + "dbo.fn_formatdatetime(fx.StartDate, 'DD/MM/YYYY') StartDate, "
                        + " dbo.fn_formatdatetime(fx.EndDate, 'DD/MM/YYYY') EndDate , "
                        + " dbo.fn_formatdatetime(fx.PayrollDate, 'DD/MM/YYYY') PayrollDate , "
                        + " sc.ScenarioDescription , "
                        + " eg.EmployeeGroupDesc , "
                        + " fx.EmployeeID , "
                        + " comp.CompanyDescription , "
                        + " dbo.fn_formatdatetime(fx.HiringDate, 'DD/MM/YYYY') HiringDate , "
                        + " fx.Position , "
                        + " fx.Organization , "
                        + " fx.Job , "
                        + " fx.CostCenter , "
                        + " etype.EmployeeTypeDescription , "
                        + " estype.EmployeeSubTypeDesc , "
                        + " pgroup.PayrollGroupDescription , "
                        + " ptype.PayrollTypeDescription , "
                        + " parea.PayrollAreaDescription , "
                        + " pclass.PayrollClassDescription , "
                        + " pgrade.PayrollGradeDescription  , "
                        + " fx.PerformanceScore , "
                        + " fx.KPIScore , "
                        + " fx.CompetencyScore , "
                        + " fx.YearOfService , "
                        + " fx.SalaryRatio ,"
                        + " fx.WageTypeTarget , "
                        + " fx.Amount , "
                        + " fx.PercentageIncrease , "
                        + " fx.AmountIncrease , "
                        + " fx.Prorate , "
                        + " fx.ProrateNumber , "
                        + " fx.AmountTotal , "
                        + " fx.AmountAdjustment , "
                        + " fx.Notes , "
                        + " fx.CreateBy , "
                        + " fx.CreateDate , "
                        + " fx.ChangeBy , "
                        + " fx.ChangeDate "
                        + " FROM PHRCMTRFIXEDCAL fx"
                        + " LEFT JOIN PHRCMSCENARIO sc ON sc.Scenario = fx.Scenario" + " LEFT JOIN PHRCMEMPGROUP eg ON eg.EmployeeGroup = fx.EmpoyeeGroup" +
                        " LEFT JOIN PCMEPCOMPID comp ON comp.CompanyID = fx.CompanyID" + " LEFT JOIN PCMEPEMPTYP etype ON etype.EmployeeType = fx.EmployeeType" +
                        " LEFT JOIN PCMEPEMPSTYP estype ON estype.EmployeeSubType = fx.EmployeeSubType" + " LEFT JOIN PHRPYPGRUP pgroup ON pgroup.PayrollGroup = fx.PayrollGroup" +
                        " LEFT JOIN PHRPYPTYP ptype ON ptype.PayrollType = fx.PayrollType" + " LEFT JOIN PHRPYPAREA parea ON parea.PayrollArea = fx.PayrollArea" +
                        " LEFT JOIN PHRPYPCLASS pclass ON pclass.PayrollClass = fx.PayrollClass" + " LEFT JOIN PHRPYPGRAD pgrade ON pgrade.PayrollGrade = fx.PayrollGrade" +
                        " WHERE {0}",
                Params);

            string tmpLog = string.Empty;

            // The query runs on a handle created in this method, not on the instance's db.
            IEnumerable<Dictionary<string, object>> dtResultList = tmpdb.GetDataDictionaryByQuery(sql.ToString(), ref tmpLog);
            // Copies the result into a list only when it has rows; otherwise the empty list
            // created at the start is returned.
            if (dtResultList.Count() > 0)
            {
                _list = dtResultList.ToList();
            }
            return _list;
        }

        /// <summary>
        /// Same as GetCompensationFixPayExport, but it reads PHRCMTRVARIABLECAL and also selects
        /// WageTypeBase and Number.
        /// </summary>
        public List<Dictionary<string, object>> GetCompensationVarPayExport(string _params)
        {
            List<Dictionary<string, object>> _list = new List<Dictionary<string, object>>();
            // Query Where Clause

            IDatabase tmpdb = DatabaseFactory.Create();
            string Params = string.Empty;
            string Scenario = string.Empty;
            string EmpIDFrom = string.Empty;
            string EmpIDTo = string.Empty;
            string PayToDate = string.Empty;
            // Same four comma-separated parts as the fixed-pay export; fewer than four throw
            // IndexOutOfRangeException.
            string[] Paramlist = _params.Split(',');
            Scenario = Paramlist[0];
            EmpIDFrom = Paramlist[1];
            EmpIDTo = Paramlist[2];
            PayToDate = Paramlist[3];


            // Filters are built exactly as for the fixed-pay export, on the fx alias of the
            // variable-pay table.
            Params += " 1 = 1";
            if (Scenario != "")
                Params += " AND fx.Scenario = '" + EscapeSql(Scenario) + "'";

            if (EmpIDFrom != "" && EmpIDTo != "")
            {
                Params += " AND (fx.EmployeeID >= '" + EscapeSql(EmpIDFrom) + "' AND fx.EmployeeID <= '" + EscapeSql(EmpIDTo) + "')";
            }
            else if (EmpIDFrom != "")
                Params += " AND fx.EmployeeID = '" + EscapeSql(EmpIDFrom) + "'";
            else if (EmpIDTo != "")
                Params += " AND fx.EmployeeID = '" + EscapeSql(EmpIDTo) + "'";

            if (PayToDate != "")
                Params += " AND fx.PayrollDate = '" + EscapeSql(PayToDate) + "'";

            //Query Select Payroll Result

            StringBuilder sql = new StringBuilder().AppendFormat(
                        @"SELECT DISTINCT "
                        + "dbo.fn_formatdatetime(fx.StartDate, 'DD/MM/YYYY') StartDate , "
                        + " dbo.fn_formatdatetime(fx.EndDate, 'DD/MM/YYYY') EndDate , "
                        + " dbo.fn_formatdatetime(fx.PayrollDate, 'DD/MM/YYYY') PayrollDate , "
                        + " sc.ScenarioDescription , "
                        + " eg.EmployeeGroupDesc , "
                        + " fx.EmployeeID , "
                        + " comp.CompanyDescription , "
                        + " dbo.fn_formatdatetime(fx.HiringDate, 'DD/MM/YYYY') HiringDate , "
                        + " fx.Position , "
                        + " fx.Organization , "
                        + " fx.Job , "
                        + " fx.CostCenter , "
                        + " etype.EmployeeTypeDescription , "
                        + " estype.EmployeeSubTypeDesc , "
                        + " pgroup.PayrollGroupDescription , "
                        + " ptype.PayrollTypeDescription , "
                        + " parea.PayrollAreaDescription , "
                        + " pclass.PayrollClassDescription , "
                        + " pgrade.PayrollGradeDescription  , "
                        + " fx.PerformanceScore , "
                        + " fx.KPIScore , "
                        + " fx.CompetencyScore , "
                        + " fx.YearOfService , "
                        + " fx.SalaryRatio ,"
                        + " fx.WageTypeTarget , "
                        + " fx.WageTypeBase , "
                        + " fx.Amount , "
                        + " fx.PercentageIncrease , "
                        + " fx.AmountIncrease , "
                        + " fx.Number ,"
                        + " fx.Prorate , "
                        + " fx.ProrateNumber , "
                        + " fx.AmountTotal , "
                        + " fx.AmountAdjustment , "
                        + " fx.Notes , "
                        + " fx.CreateBy , "
                        + " fx.CreateDate , "
                        + " fx.ChangeBy , "
                        + " fx.ChangeDate "
                        + " FROM PHRCMTRVARIABLECAL fx"
                        + " LEFT JOIN PHRCMSCENARIO sc ON sc.Scenario = fx.Scenario" + " LEFT JOIN PHRCMEMPGROUP eg ON eg.EmployeeGroup = fx.EmpoyeeGroup" +
                        " LEFT JOIN PCMEPCOMPID comp ON comp.CompanyID = fx.CompanyID" + " LEFT JOIN PCMEPEMPTYP etype ON etype.EmployeeType = fx.EmployeeType" +
                        " LEFT JOIN PCMEPEMPSTYP estype ON estype.EmployeeSubType = fx.EmployeeSubType" + " LEFT JOIN PHRPYPGRUP pgroup ON pgroup.PayrollGroup = fx.PayrollGroup" +
                        " LEFT JOIN PHRPYPTYP ptype ON ptype.PayrollType = fx.PayrollType" + " LEFT JOIN PHRPYPAREA parea ON parea.PayrollArea = fx.PayrollArea" +
                        " LEFT JOIN PHRPYPCLASS pclass ON pclass.PayrollClass = fx.PayrollClass" + " LEFT JOIN PHRPYPGRAD pgrade ON pgrade.PayrollGrade = fx.PayrollGrade" +
                        " WHERE {0}",
                Params);

            string tmpLog = string.Empty;

            // Runs on a handle created in this method; an empty result leaves the initial empty
            // list to be returned.
            IEnumerable<Dictionary<string, object>> dtResultList = tmpdb.GetDataDictionaryByQuery(sql.ToString(), ref tmpLog);
            if (dtResultList.Count() > 0)
            {
                _list = dtResultList.ToList();
            }
            return _list;
        }

        #endregion
    }
}

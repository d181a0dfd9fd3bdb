/*
 * Builds a one-year pay budget per cost object and writes it to one of three budget tables.
 * RunBudget checks that the period spans exactly one year and reads pay rows through the inherited
 * GetPayAmountByObjectType. It groups those rows by object ID, object type and wage type, and
 * turns each group into a V_BudgetResult with one monthly amount repeated across the year. It then
 * hands the list to SaveBudget, which replaces earlier rows for the same scenario, period and cost
 * object inside one database transaction. SaveBudget also accepts edited rows as dictionaries,
 * recomputing their adjustment total and change stamp before inserting them. Both methods report
 * problems by setting errorMessage.
 */
using SoldeVex.PriveBex.Core.Application.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;


using SoldeVex.PriveBex.Business.PY;
using SoldeVex.PriveBex.HR.SysData;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Builder;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// Passes all four constructor values to PayrollCollection and keeps the user and scenario
    /// locally for stamping and tagging the rows it writes.
    /// </summary>
    public class BudgetCalculation : PayrollCollection
    {
        /// <summary>
        /// Written to CreateBy and ChangeBy on rows built by RunBudget, and to ChangeBy on
        /// dictionary rows in SaveBudget.
        /// </summary>
        private string _userId; 
        /// <summary>
        /// Becomes the Scenario value of every generated row and the version that RunBudget passes
        /// to SaveBudget, so the delete filter and the inserted rows use the same scenario.
        /// </summary>
        private string _scenarioId;
      

        public BudgetCalculation(string userId, string scenarioId,  string start_date, string end_date) : base(userId, scenarioId, start_date, end_date)
        {
            _userId = userId;
            _scenarioId = scenarioId;
        }

        /// <summary>
        /// Rows come from GetPayAmountByObjectType for the start_objectid to end_objectid range.
        /// Nothing is returned; a failed period check or save is reported only through
        /// errorMessage.
        /// </summary>
        public void RunBudget(ObjectType objectType,
                            string start_date,
                            string end_date,
                            string start_objectid,
                            string end_objectid,
                            ref string errorMessage)
        {
            string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Today);
            // The period must end on the day before the same start date one year later. For
            // example, 20240101 gives last_date 20231231, so end_date must be 20241231. For
            // 20240301, last_date is 20240229, and AddYears moves that to 20250228.
            string last_date = DateConverter.Instance.DateStrDB8ToDatetime(start_date).AddDays(-1).ToString("yyyyMMdd");

            string end_date_year = DateConverter.Instance.DateStrDB8ToDatetime(last_date).AddYears(1).ToString("yyyyMMdd");

            // This is an ordinal string comparison, so end_date must be written in the same
            // yyyyMMdd form to match, even when it names the same date. On a mismatch the method
            // returns before reading or saving anything.
            if (end_date_year.CompareTo(end_date)!= 0)
            {
                errorMessage = "Budgeting Period specified is not 1 year budgeting. Cek Start and End Date Budget.";
                return;
            }

            // errorMessage is passed through by ref, and the method carries on to grouping and
            // saving whatever it has set.
            var collection = GetPayAmountByObjectType(start_date, end_date, objectType, start_objectid, end_objectid,ref errorMessage );

            // A single timestamp is shared by every generated row, so CreateDate and ChangeDate
            // match across the whole run.
            DateTime dtNow = DateTime.Now;
            String costCenter = "";
           
            if (objectType.ToString() != "CC")
            {
                costCenter = "01";
            }
            else { costCenter = end_objectid; }
            
            // Each field is read from the group's first row. The Where repeats the group key,
            // which every member already matches, so it always yields that same first row. Other
            // rows in a group are not summed. All twelve Month and Adjustment values equal
            // BudgetAmount, and both totals are BudgetAmount times 12; for example, 1,500 gives
            // 18,000. Because of AsParallel, the list order need not follow the input order.
            var compiled = collection.AsParallel().GroupBy(cx => new { cx.ObjectID, cx.ObjectType, cx.WageType }).Select(c => new V_BudgetResult
            {
                StartDate = start_date,
                EndDate = end_date,
                CostObjectID = c.Where(a=> a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().ObjectID,
                CostObjectType = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().ObjectType,
                Scenario = _scenarioId,
                EmployeeGroup = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().EmpGroup,
                CompanyID = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().CompanyID,
                CostCenter = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().CostCenter,
                CostElement = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().CostElementID,
                WageType = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().WageType,
                AmountBase = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().Basemount,
                PercentageIncrease = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().PercentIncrease,
                AmountIncrease = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().AmountIncrease,
                NewAmount = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().NewAmount,
                NewTariff = 0,
                Month01 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month02 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month03 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month04 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month05 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month06 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month07 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month08 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month09 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month10 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month11 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Month12 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                TotalAmount = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount * 12,
                Adjustment01 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment02 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment03 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment04 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment05 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment06 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment07 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment08 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment09 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment10 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment11 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                Adjustment12 = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount,
                TotalAdjustment = c.Where(a => a.ObjectID == c.Key.ObjectID && a.ObjectType == c.Key.ObjectType && a.WageType == c.Key.WageType).First().BudgetAmount * 12,
                Notes = "" ,
                CreateBy = this._userId,
                CreateDate = dtNow,
                ChangeBy = this._userId,
                ChangeDate = dtNow
            }).ToList();

            // dataList is null here, so SaveBudget takes its typed-row branch. A failed save
            // overwrites errorMessage.
            SaveBudget(this._scenarioId, start_date, end_date, objectType, compiled, null, ref errorMessage);
        }

        /// <summary>
        /// Saves budget rows into one of three tables chosen by object type. If data is non-null it
        /// is used; otherwise the rows come from dataList. Before each row is added, any rows
        /// already stored for the same scenario, period, cost object type and cost object ID are
        /// deleted, so a rerun replaces rows instead of duplicating them. The deletes and inserts
        /// run in one transaction. Errors are not thrown; they are reported through errorMessage,
        /// and the stored rows stay as they were.
        /// </summary>
        public void SaveBudget(string version, string start_date, string end_date, ObjectType costObjectType, List<V_BudgetResult> data, List<Dictionary<string, object>> dataList, ref string errorMessage)
        {
            // Declared outside the try so the catch can roll back. It stays null if the factory
            // call or the cast fails first, which is why the rollback uses ?.
            DbInstance database = null;
            try
            {

                // The cast to DatabaseBase throws if the factory returns another type. That
                // exception lands in the catch below like any other.
                var db = DatabaseFactory.Create();
                database = ((DatabaseBase)db).Database;
                // The deletes and the final insert all run inside this transaction.
                database.BeginTransaction(IsolationLevel.ReadCommitted);
                List<Dictionary<String, Object>> SaveDataList = new List<Dictionary<string, object>>();
                List<WhereClause> Wheres = new List<WhereClause>();

                string table_name = "";
                // Only these three object types select a table name.
                if (costObjectType == ObjectType.CostCenter)
                    table_name = "PHRBU0002";
                if (costObjectType == ObjectType.Employee)
                    table_name = "PHRBU0001";
                if (costObjectType == ObjectType.Position)
                    table_name = "PHRBU0003";

                // Three table objects share the chosen name. The delete object carries removals of
                // old rows, and the update object carries the final insert.
                var dt = new SolreraDataTable(db, table_name);
                var delete_grid_table = new SolreraDataTable(db, table_name);
                var update_grid_table = new SolreraDataTable(db, table_name);

                // The chained assignment sets dt.FieldStructure and the local variable to the same
                // list.
                var table_structure = dt.FieldStructure = db.GetTableStructure(table_name).ToList();
                var table_catalog = db.GetTableCatalog(table_name).FirstOrDefault();
                var table_keys = db.GetTableKey(table_name).ToList();
                var table_identity = db.GetTableIndentity(table_name).ToList();

                // Typed rows win when both inputs are given. If both are null, the foreach over
                // dataList throws, and the catch reports that through errorMessage.
                if (data != null)
                {
                    foreach (var x in data)
                    {
                        // Wheres is reused for every row, so it is cleared first to keep filters
                        // from piling up across rows.
                        Wheres.Clear();
                        // The filter uses the version argument, while the inserted row carries
                        // x.Scenario. From RunBudget both come from _scenarioId.
                        Wheres.Add(new WhereClause { FieldName = "Scenario", Operator = WhereClauseOperator.Equal, TargetValue = version });
                        Wheres.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = x.StartDate });
                        Wheres.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = x.EndDate });
                        Wheres.Add(new WhereClause { FieldName = "CostObjectType", Operator = WhereClauseOperator.Equal, TargetValue = x.CostObjectType });
                        Wheres.Add(new WhereClause { FieldName = "CostObjectID", Operator = WhereClauseOperator.Equal, TargetValue = x.CostObjectID });

                        // Deletes run row by row before anything is inserted, inside the
                        // transaction, so a failed insert further down undoes them.
                        var getdata_old = db.GetData(table_name, Wheres);
                        // Rows with no earlier match skip the delete step and are only inserted.
                        if (getdata_old.Count() > 0)
                        {
                            // The structure is loaded again on each delete so the delete table
                            // carries the field layout before it writes.
                            delete_grid_table.FieldStructure = db.GetTableStructure(table_name).ToList();
                            delete_grid_table.DeleteDataRows = getdata_old.ToList();
                            delete_grid_table.SaveNonCommit("");
                        }

                        // The keys are the table's column names. ChangeBy and ChangeDate copy
                        // CreateBy and CreateDate, both dates are formatted with
                        // DatetimeToDateStrDB14, and Notes is written empty whatever x.Notes
                        // holds.
                        var dict = new Dictionary<string, object>();
                        dict.Add("Adjustment01", x.Adjustment01);
                        dict.Add("Adjustment02", x.Adjustment02);
                        dict.Add("Adjustment03", x.Adjustment03);
                        dict.Add("Adjustment04", x.Adjustment04);
                        dict.Add("Adjustment05", x.Adjustment05);
                        dict.Add("Adjustment06", x.Adjustment06);
                        dict.Add("Adjustment07", x.Adjustment07);
                        dict.Add("Adjustment08", x.Adjustment08);
                        dict.Add("Adjustment09", x.Adjustment09);
                        dict.Add("Adjustment10", x.Adjustment10);
                        dict.Add("Adjustment11", x.Adjustment11);
                        dict.Add("Adjustment12", x.Adjustment12);
                        dict.Add("AmountBase", x.AmountBase);
                        dict.Add("AmountIncrease", x.AmountIncrease);
                        dict.Add("ChangeBy", x.CreateBy);
                        dict.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(x.CreateDate));
                        dict.Add("CompanyID", x.CompanyID);
                        dict.Add("CostCenter", x.CostCenter);
                        dict.Add("CostElement", x.CostElement);
                        dict.Add("CostObjectID", x.CostObjectID);
                        dict.Add("CostObjectType", x.CostObjectType);
                        dict.Add("CreateBy", x.CreateBy);
                        dict.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(x.CreateDate));
                        dict.Add("EmployeeGroup", x.EmployeeGroup);
                        dict.Add("EndDate", x.EndDate);
                        dict.Add("Month01", x.Month01);
                        dict.Add("Month02", x.Month02);
                        dict.Add("Month03", x.Month03);
                        dict.Add("Month04", x.Month04);
                        dict.Add("Month05", x.Month05);
                        dict.Add("Month06", x.Month06);
                        dict.Add("Month07", x.Month07);
                        dict.Add("Month08", x.Month08);
                        dict.Add("Month09", x.Month09);
                        dict.Add("Month10", x.Month10);
                        dict.Add("Month11", x.Month11);
                        dict.Add("Month12", x.Month12);
                        dict.Add("NewAmount", x.NewAmount);
                        dict.Add("NewTariff", x.NewTariff);
                        dict.Add("Notes", "");
                        dict.Add("PercentageIncrease", x.PercentageIncrease);
                        dict.Add("Scenario", x.Scenario);
                        dict.Add("StartDate", x.StartDate);
                        dict.Add("TotalAdjustment", x.TotalAdjustment);
                        dict.Add("TotalAmount", x.TotalAmount);
                        dict.Add("WageType", x.WageType);
                        SaveDataList.Add(dict);
                    }

                }
                else
                {
                    // This is the caller's list itself, not a copy, so the TotalAdjustment and
                    // change-stamp edits below change the caller's dictionaries and are exactly
                    // what gets inserted.
                    SaveDataList = dataList;

                    // Each dictionary needs StartDate, EndDate, CostObjectType, CostObjectID and
                    // Adjustment01 to Adjustment12. A missing key or a null value throws, and the
                    // catch turns that into errorMessage.
                    foreach (var x in dataList)
                    {
                        Wheres.Clear();
                        Wheres.Add(new WhereClause { FieldName = "Scenario", Operator = WhereClauseOperator.Equal, TargetValue = version });
                        Wheres.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = x["StartDate"].ToString() });
                        Wheres.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = x["EndDate"].ToString() });
                        Wheres.Add(new WhereClause { FieldName = "CostObjectType", Operator = WhereClauseOperator.Equal, TargetValue = x["CostObjectType"].ToString() });
                        Wheres.Add(new WhereClause { FieldName = "CostObjectID", Operator = WhereClauseOperator.Equal, TargetValue = x["CostObjectID"].ToString() });

                        var getdata_old = db.GetData(table_name, Wheres);
                        if (getdata_old.Count() > 0)
                        {
                            delete_grid_table.FieldStructure = db.GetTableStructure(table_name).ToList();
                            delete_grid_table.DeleteDataRows = getdata_old.ToList();
                            delete_grid_table.SaveNonCommit("");
                        }
                        // TryParse sets adj to 0 when parsing fails, so an unreadable value adds
                        // nothing. For example, "100", "abc", "50" and nine "0" values sum to 150.
                        decimal totalAmount = 0;
                        decimal adj = 0;

                        decimal.TryParse(x["Adjustment01"].ToString(), out adj);
                        totalAmount += adj;                        
                            
                        decimal.TryParse(x["Adjustment02"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment03"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment04"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment05"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment06"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment07"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment08"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment09"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment10"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment11"].ToString(), out adj);
                        totalAmount += adj;

                        decimal.TryParse(x["Adjustment12"].ToString(), out adj);
                        totalAmount += adj;

                        // Only TotalAdjustment is recomputed. TotalAmount and the Month values are
                        // stored as supplied.
                        x["TotalAdjustment"] = totalAmount;

                        x["ChangeBy"] = this._userId;
                        // The timestamp is taken per row, so ChangeDate can differ slightly
                        // between rows, unlike the single time RunBudget uses.
                        DateTime dtNow = DateTime.Now;
                        x["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(dtNow);
                    }                   
                    
                }

                // The update table gets its own field layout before rows are assigned to it.
                update_grid_table.FieldStructure = db.GetTableStructure(table_name).ToList();

                // Leftover delete, update or new rows are cleared so this Save carries only the
                // inserts assigned next.
                if (update_grid_table.DeleteDataRows != null)
                {
                    update_grid_table.DeleteDataRows.Clear();
                }

                if (update_grid_table.UpdateDataRows != null)
                {
                    update_grid_table.UpdateDataRows.Clear();
                }

                if (update_grid_table.NewDataRows != null)
                {
                    update_grid_table.NewDataRows.Clear();
                }

                // ToList gives NewDataRows its own list object, though it holds the same
                // dictionary instances as SaveDataList.
                update_grid_table.NewDataRows = SaveDataList.ToList();


                // All rows are inserted in one Save after every old row has been deleted; Save
                // commits the deletes with them.
                update_grid_table.Save();

            }
            catch (Exception ex)
            {
                // The rollback undoes any deletes already sent with SaveNonCommit, so stored rows
                // remain as before the call.
                database?.RollBackTransaction();
                // The message comes from the deepest exception within two InnerException levels.
                // For example, an error wrapping A, which wraps B, reports B's message. Nothing is
                // rethrown, so callers must check errorMessage.
                errorMessage = "Error Method in SaveBudet :" + (ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }
    }
}

/*
 * Builds payroll budget lines (V_PayrollCollection) for one scenario over a start/end window. It
 * combines wage type definitions, employee or position master data and the scenario's increase
 * rules. The constructor loads the shared reference lists once. SetEmployeeByRange or
 * SetEmployeeByCostCenter must then fill the employee fields before GetPayAmountByObject_E_CC_O
 * reads them, and GetAllPosition must run before GetRecursiveCostCenterByOrg because it fills the
 * organization and cost center lists. GetPayAmountByObjectType dispatches: employees and cost
 * centers go through GetPayAmountByObject_E_CC_O, positions through GetPayAmountByObject_P, and
 * cost center results are then summed by GroupByCostCenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Business.PY;
using SoldeVex.PriveBex.Core.Application.Message;
using System.Collections;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.HR.SysData;
using System.Globalization;
using SoldeVex.PriveBex.Core.Security;

namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// Each instance is bound to the scenario id and the start/end window given to the constructor.
    /// The reference lists it caches are read once and then reused by every call. The SetEmployee
    /// methods replace the employee lists rather than merging into them, so the most recent call
    /// decides which employees a later pay calculation sees.
    /// </summary>
    public class PayrollCollection
    {
        /// <summary>
        /// Created once in the constructor. Every query method below reuses it, alongside the
        /// PY_DBACCESS helper.
        /// </summary>
        private IDatabase db;
        /// <summary>
        /// Dates are yyyyMMdd strings, matching DateConverter's DB8 format, so plain string
        /// comparison orders them chronologically.
        /// </summary>
        private string _scenarioId, _start_date, _end_date;
        /// <summary>
        /// Set in the constructor to the day before start_date, e.g. a window starting on the first
        /// of a month gives the last day of the previous month. It fixes the snapshot date for
        /// employee assignments and payroll settings, and its first four characters give the pay
        /// year.
        /// </summary>
        private string _refDate = string.Empty;
        /// <summary>
        /// Today's date, fixed when the instance is created. It is used only to pick the company
        /// references that are valid now. SetEmployeeByRange declares its own local copy with the
        /// same format.
        /// </summary>
        private string datenow = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
        /// <summary>
        /// True when the "EncDataImp" app setting equals "1". In that case regular payroll amounts
        /// are passed through SQLUtil.SDE before they are parsed.
        /// </summary>
        private bool _isEncrypted;

        /// <summary>
        /// Filled only by SetEmployeeByRange. The "E" branch of GetPayAmountByObject_E_CC_O reads
        /// FullName from it, so employee mode needs that method to run first.
        /// </summary>
        private List<Dictionary<string, object>> _employeePersonalData { get; set; }
        /// <summary>
        /// Replaced by both SetEmployee methods. GetPayAmountByObject_E_CC_O restarts each
        /// scenario's employee filters from this set.
        /// </summary>
        private IEnumerable<Dictionary<string, object>> _employeeAssignment { get; set; }
        /// <summary>
        /// Payroll settings restricted to the current employees. Each scenario narrows a copy of it
        /// by payroll type, area and grade.
        /// </summary>
        private IEnumerable<Dictionary<string, object>> _employeePayrollSetting { get; set; }

        /// <summary>
        /// Overwritten on every regular payroll query inside the wage type loop, so only the last
        /// employee's result survives between calls.
        /// </summary>
        private List<Dictionary<string, object>> _employeeRegularPayroll { get; set; }
        /// <summary>
        /// Overwritten for each call of the irregular payroll procedure. Only the latest result is
        /// kept.
        /// </summary>
        private List<Dictionary<string, object>> _employeeIrregularPayroll { get; set; }
        /// <summary>
        /// Overwritten for each call of the transaction payroll procedure. Only the latest result
        /// is kept.
        /// </summary>
        private List<Dictionary<string, object>> _employeeTransactionPayroll { get; set; }

        /// <summary>
        /// Wage type definitions loaded by the constructor. They are filtered by BudgetAcc (cost
        /// element) or by WageTypeDefinition, depending on how the scenario is defined.
        /// </summary>
        private List<Dictionary<string, object>> _wageTypeDef { get; set; }
        /// <summary>
        /// Holds the single-row result that tells which master data table (PHRPA0004 or PHRPA0005)
        /// carries a wage type. It is replaced for every wage type.
        /// </summary>
        private List<Dictionary<string, object>> _wageTypeMDSub { get; set; }

        private List<Dictionary<string, object>> _scenarioIdDetail { get; set; }

        /// <summary>
        /// Employee groupings valid in the window. Each scenario's EmployeeGroup picks one of them
        /// to filter employees.
        /// </summary>
        private List<Dictionary<string, object>> _employeeGrouping { get; set; }
        /// <summary>
        /// Scenario parameter rows for _scenarioId in the window. Each row is one guideline: cost
        /// object type, company, employee group, cost element or wage type, and increase values.
        /// </summary>
        private List<Dictionary<string, object>> _scenarioList { get; set; }

        /// <summary>
        /// Pay scale rows. ReadTarif uses them for I2 valuation, and the position path uses them
        /// for wage types other than 1000.
        /// </summary>
        private List<Dictionary<string, object>> _CustPayScale { get; set; }
        /// <summary>
        /// Tariff constants, read by ReadTarif for I1 valuation.
        /// </summary>
        private List<Dictionary<string, object>> _CustTarifConstant { get; set; }

        /// <summary>
        /// Company rows valid at construction time. They are keyed by CompanyID and supply
        /// CompanyDescription.
        /// </summary>
        private List<Dictionary<string, object>> _CompanyRefs { get; set; }

        /// <summary>
        /// Filled by GetAllPosition. GetRecursiveCostCenterByOrg reads the CostCenter of parent
        /// organizations from it.
        /// </summary>
        private List<Dictionary<string, object>> AllObjectDetailOrganization { get; set; }
        /// <summary>
        /// Filled by GetAllPosition. It maps a cost center ObjectID to its CompanyID.
        /// </summary>
        private List<Dictionary<string, object>> AllObjectDetailCostCenter { get; set; }

        /// <summary>
        /// Helper for the parameter-dictionary reads (getDataAccess). The SQL-string reads go
        /// through db instead.
        /// </summary>
        PY_DBACCESS PY_DBACCESS = new PY_DBACCESS();

        /// <summary>
        /// Starts empty and is settable by callers. The position path matches its ObjectID against
        /// a position's job_catalog, so with no contents those lookups return null.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> _JobDetails
            = new List<Dictionary<string, object>>();

        /// <summary>
        /// _userId is accepted but not stored. All reference lists are read here, once, for the
        /// given scenario and window.
        /// </summary>
        public PayrollCollection(string _userId, string scenarioId, string start_date, string end_date)
        {
            // Each new instance gets its own database handle from the factory.
            db = DatabaseFactory.Create();
            _scenarioId = scenarioId;
            _start_date = start_date;
            _end_date = end_date;

            //find ref date
            _refDate = DateConverter.Instance.DateStrDB8ToDatetime(start_date)
                .AddDays(-1).ToString("yyyyMMdd");

            //GET ALL WAGETYPE
            var whereClauses = new List<WhereClause>();
            // Wage type definitions are filtered on StartDate and EndDate against _refDate. This
            // ties them to the day before the window, not to the window itself.
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = _refDate
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = _refDate
            });
            _wageTypeDef = db.GetData("PHRPYCU0300", whereClauses).ToList();

            //GET ALL EMPLOYEE GROUPING
            whereClauses.Clear();
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = start_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = end_date
            });
            // Employee groupings are taken for the requested start_date and end_date.
            // GetPayAmountByObject_E_CC_O later picks the first one that covers both dates and
            // matches the scenario's group.
            _employeeGrouping = db.GetData("PHRBUEMPGROUP", whereClauses).ToList();

            //Get All Scenario
            whereClauses.Clear();
            // Scenario rows are filtered by scenario id as well as by the window. A row missing
            // from either filter is invisible to every pay calculation.
            whereClauses.Add(new WhereClause()
            {
                FieldName = "Scenario",
                Operator = WhereClauseOperator.Equal,
                TargetValue = scenarioId
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = start_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = end_date
            });
            _scenarioList = db.GetData("PHRBUCALPARAM", whereClauses).ToList();

            //Get All Pay Scale
            whereClauses.Clear();
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = start_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = end_date
            });
            // Pay scales are read for the window, not for _refDate. Tariff lookups therefore use
            // the scale valid in the budget period.
            _CustPayScale = db.GetData("PHRPYCU0304", whereClauses).ToList();

            //Get All Tarif Constant
            whereClauses.Clear();
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = start_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = end_date
            });
            // Tariff constants share the window filter used for pay scales.
            _CustTarifConstant = db.GetData("PHRPYCU0303", whereClauses).ToList();

            //GET APPSET
            _isEncrypted = SystUtility.GetAppSet("EncDataImp") == "1";


            //GET ALL COMPANY REF
            whereClauses.Clear();
            // Company references use today's date, not the budget window, so a company that
            // existed only in the window can be missing here.
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = datenow
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = datenow
            });
            // _CompanyRefs feeds SingleOrDefault and First lookups. Two rows with the same
            // CompanyID make those calls throw.
            _CompanyRefs = db.GetData("PCMEPCOMPID", whereClauses).ToList();

        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. a'b becomes
        /// a''b. Null stays null, and string.Format renders it as an empty literal.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns true when at least one PHROM0006 row for position_id has an ObjectID missing
        /// from the PHROM0001 list fetched with PositionHead "1". It returns false when every row
        /// for the position is in that list, or when there are no rows.
        /// </summary>
        public bool IsVacantPosition(string position_id, string start_date, string end_date)
        {
            SolreraMessage msget = new SolreraMessage();
            Dictionary<string, object> param;

            var retVal = true;
            param = new Dictionary<string, object>();
            param.Add("3StartDate", start_date);
            param.Add("5EndDate", end_date);
            param.Add("0PositionHead", "1");
            //Get Vacant Position 
            var positionIDHeadCount = PY_DBACCESS.getDataAccess("PHROM0001", param, null, ref msget)
                                                                                    .Select(a => a["ObjectID"].ToString()).ToList();

            param.Clear();
            param.Add("3StartDate", start_date);
            param.Add("5EndDate", end_date);
            param.Add("0ObjectID", position_id);

            var employeeByPos = PY_DBACCESS.getDataAccess("PHROM0006", param, null, ref msget);
            // The query is deferred, so Count() below runs the Contains filter. Each Contains is a
            // linear scan of the head-count list.
            var positionIDList = employeeByPos.Where(i => positionIDHeadCount.Contains(i["ObjectID"].ToString()) == false);
            retVal = positionIDList.Count() > 0;


            return retVal;
        }

        /// <summary>
        /// Loads the organization and cost center detail lists into the instance fields as a side
        /// effect. GetRecursiveCostCenterByOrg depends on those lists.
        /// </summary>
        public List<Dictionary<string, object>> GetAllPosition(string start_date, string end_date)
        {
            var _lstAllPos = string.Empty;
            var ret = new List<Dictionary<string, object>>();

            StringBuilder str = new StringBuilder();
            // Joins positions (PHROM0001) to their relationships (PHROM0002) and position details
            // (PHROM0006). Both the details and the relationships are restricted to rows with
            // StartDate on or before start_date and EndDate on or after end_date, and to the fixed
            // relationship codes shown.
            str.AppendFormat(@" SELECT  O.StartDate ,
          O.EndDate ,
          O.ObjectID ,
          O.ObjectDescription,
          REL.RelationshipObject,
          P.Job,
          P.CostCenter,
          P.MonthlySalary,
          P.PayrollGradeStart,
          P.PayrollGradeEnd,
          P.MinSalary
  FROM    PHROM0001 O
          INNER JOIN PHROM0002 REL ON O.ObjectID = REL.ObjectID
                                      AND O.ObjectClass = REL.ObjectClass
          INNER JOIN PHROM0006 P ON REL.ObjectID = P.ObjectID
                                      AND ( P.StartDate <= '{0}'
                                           AND P.EndDate >= '{1}'
                                         )
                                      AND ( REL.StartDate <= '{0}'
                                           AND REL.EndDate >= '{1}'
                                         )
                                      AND REL.ObjectClass = 'P'
                                      AND REL.RelationshipClass = 'O'
                                      AND REL.RelationshipDirectory = 'B'
                                      AND REL.RelationshipType = '001' "
                                        , SqlValue(start_date)
                                        , SqlValue(end_date));
            var ResultItems = db.GetDataDictionaryByQuery(str.ToString(), ref _lstAllPos);

            #region Get All Organization 
            // The organization rows use the same date window. Cost center inheritance depends on
            // which organizations appear in this list.
            var organQuery = string.Format(@" SELECT * FROM PHROM0004 WHERE StartDate <= '{0}' AND EndDate >= '{1}' ", SqlValue(start_date), SqlValue(end_date));
            AllObjectDetailOrganization = db.GetDataDictionaryByQuery(organQuery, ref _lstAllPos).ToList();
            var allCostCenter = string.Format(@" SELECT * FROM PHROM0016 WHERE StartDate <= '{0}' AND EndDate >= '{1}' ", SqlValue(start_date), SqlValue(end_date));
            AllObjectDetailCostCenter = db.GetDataDictionaryByQuery(allCostCenter, ref _lstAllPos).ToList();

            #endregion

            if (ResultItems.Count() > 0)
            {
                // For each position the cost center is resolved in three steps: the position's own
                // CostCenter, then its organization's CostCenter, then a recursive walk up the
                // organization tree.
                foreach (var item in ResultItems)
                {
                    //check for cost center 
                    string costCenterID = item["CostCenter"].ToString();
                    string idOrganisasi = item["RelationshipObject"].ToString();

                    // IsNullOrEmpty is used here, so a whitespace-only cost center skips the
                    // organization lookup. The IsNullOrWhiteSpace test below then sends it to the
                    // recursive walk.
                    if (string.IsNullOrEmpty(costCenterID))
                    {
                        var dataOrg = AllObjectDetailOrganization.FirstOrDefault(i => i["ObjectID"].ToString() == idOrganisasi);
                        if (dataOrg != null)
                        {
                            costCenterID = dataOrg["CostCenter"].ToString();
                        }
                    }

                    var _companyID = string.Empty;

                    if (string.IsNullOrWhiteSpace(costCenterID))
                    {
                        // Runs only when neither the position nor its direct organization supplies
                        // a cost center.
                        costCenterID = GetRecursiveCostCenterByOrg(idOrganisasi);
                    }

                    Dictionary<string, object> obj = new Dictionary<string, object>();
                    if (!string.IsNullOrWhiteSpace(costCenterID))
                    {
                        obj = AllObjectDetailCostCenter.FirstOrDefault(i => i["ObjectID"].ToString() == costCenterID);
                    }
                    // A cost center that is not in AllObjectDetailCostCenter makes FirstOrDefault
                    // return null, which leaves the company id empty.
                    _companyID = (obj != null ? obj["CompanyID"].ToString() : string.Empty);
                }
            }
            return ret;
        }

        /// <summary>
        /// Walks upward through PHROM0002 parent links until it finds an organization with a
        /// non-blank CostCenter. An empty id ends the recursion with an empty result. For example,
        /// if org A has no cost center but its parent B has "CC1", the call for A reads B and
        /// returns "CC1".
        /// </summary>
        public string GetRecursiveCostCenterByOrg(string objectid)
        {
            string _retVal = string.Empty;
            string _lstAllCC = string.Empty;
            if (string.IsNullOrWhiteSpace(objectid))
            {
                return _retVal;
            }
            // Takes the relationship row of an organization ("O") pointing to another
            // organization, using direction "B". No date filter is applied here, so the first
            // matching row decides the parent.
            var object1Query = string.Format(@" SELECT * FROM PHROM0002 WHERE ObjectID = '{0}' AND ObjectClass = 'O' AND RelationshipClass = 'O' AND RelationshipDirectory = 'B' ", SqlValue(objectid));
            var retItem = db.GetDataDictionaryByQuery(object1Query, ref _lstAllCC).FirstOrDefault();

            string orgParent = string.Empty;
            if (retItem != null)
            {
                orgParent = retItem["RelationshipObject"].ToString();
                // The parent must be present in AllObjectDetailOrganization. FirstOrDefault
                // returning null would make the indexer throw.
                _retVal = AllObjectDetailOrganization.FirstOrDefault(i => i["ObjectID"].ToString() == orgParent)["CostCenter"].ToString();
            }
            // When the parent has no cost center, the walk continues from the parent. When no
            // parent row exists, orgParent stays empty and the next call returns empty
            // immediately.
            if (string.IsNullOrWhiteSpace(_retVal))
            {
                _retVal = GetRecursiveCostCenterByOrg(orgParent);
            }
            return _retVal;
        }

        /// <summary>
        /// The meaning of end_objectID depends on the object type. For employees it is the upper
        /// bound of the employee range; for cost centers it is a code ("01" or empty, "02", "03",
        /// "04") that chooses how wage types are resolved.
        /// </summary>
        public IList<V_PayrollCollection> GetPayAmountByObjectType(string start_date, string end_date, ObjectType _objectType, string start_objectID, string end_objectID, ref string errorMessage)
        {
            IList<V_PayrollCollection> retVal = new List<V_PayrollCollection>();

            switch (_objectType)
            {
                case ObjectType.Employee:

                    // Must run before the pay calculation because GetPayAmountByObject_E_CC_O
                    // reads the assignment, payroll setting and personal data fields it fills.
                    SetEmployeeByRange(start_date, end_date, start_objectID, end_objectID);
                    retVal = GetPayAmountByObject_E_CC_O(start_date, end_date, start_objectID, end_objectID, "E", ref errorMessage);

                    break;
                case ObjectType.Position:
                    // Positions need no employee loading. Only start_objectID is used, as the
                    // single position id.
                    retVal = GetPayAmountByObject_P(start_date, end_date, start_objectID, ref errorMessage);
                    break;
                case ObjectType.CostCenter:
                    // Restricts employees to those assigned to this cost center as of _refDate.
                    // Personal data is not loaded, which the CC branch does not need.
                    SetEmployeeByCostCenter(start_date, end_date, start_objectID);
                    retVal = GetPayAmountByObject_E_CC_O(start_date, end_date, start_objectID, end_objectID, "CC", ref errorMessage);

                    var scenarioItems = _scenarioList.ToList();
                    // The per-employee lines are replaced by one summed line per cost center and
                    // wage type for each CC scenario row.
                    retVal = GroupByCostCenter(start_date, end_date, retVal, "CC", start_objectID, end_objectID, scenarioItems);

                    break;
                // Organization has no calculation of its own, so the empty list is returned.
                case ObjectType.Organization:
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// start_date and end_date are not used. Both reads are pinned to _refDate instead.
        /// </summary>
        public void SetEmployeeByCostCenter(string start_date, string end_date, string costCenter)
        {
            var param = new Dictionary<string, object>();
            SolreraMessage msget = new SolreraMessage();

            //GetEmployeeOrg
            param.Clear();
            param.Add("3StartDate", _refDate);
            param.Add("5EndDate", _refDate);
            param.Add("0CostCenter", costCenter);
            var employeeByOrg = PY_DBACCESS.getDataAccess("PHRPA0002", param, null, ref msget);
            _employeeAssignment = employeeByOrg;

            param.Clear();
            param.Add("3StartDate", _refDate);
            param.Add("5EndDate", _refDate);
            // Payroll settings are read for every employee at _refDate and then narrowed to the
            // cost center's employees by the join below.
            var payrollSetting = PY_DBACCESS.getDataAccess("PHRPA0003", param, null, ref msget);

            // The join keeps the payroll setting row (a). A setting is repeated once per matching
            // assignment row, and settings of employees outside the cost center are dropped.
            _employeePayrollSetting = payrollSetting.Join(employeeByOrg, a => a["EmployeeID"].ToString(), b => b["EmployeeID"].ToString(), (a, b) => a);
        }

        /// <summary>
        /// cost_object_type is "E", "CC" or "O" and selects both the scenario rows and how object
        /// id, description and cost center are filled. Each scenario row is crossed with each
        /// filtered employee and each matching wage type to emit one line. Requires a prior
        /// SetEmployee call.
        /// </summary>
        public IList<V_PayrollCollection> GetPayAmountByObject_E_CC_O(string start_date, string end_date,
                                                                     string start_objectID, string end_objectID,
                                                                      string cost_object_type,
                                                                      ref string errorMessage)
        {
            // _refDate is yyyyMMdd, so the first four characters are the year.
            var refYear = _refDate.Substring(0, 4);
            SolreraMessage msget = new SolreraMessage();
            Dictionary<string, object> param = new Dictionary<string, object>();
            IList<V_PayrollCollection> collections = new List<V_PayrollCollection>();
            var employeeByOrg = _employeeAssignment;
            var payrollSetting = _employeePayrollSetting;

            // Only scenario rows whose CostObjectType equals the requested type are processed. A
            // type with no rows yields an empty list.
            List<Dictionary<string, object>> scenarioItems = _scenarioList.Where(a => a["CostObjectType"].ToString() == cost_object_type).ToList();
            param.Clear();
            param.Add("0PayPeriodYear", refYear);
            param.Add("0RunPeriodYear", refYear);

            // Note that a break on a configuration error inside this loop stops all remaining
            // scenario rows, not just the current one.
            foreach (var _scenarioItem in scenarioItems)
            {
                string _objectDescription = string.Empty;
                // NewTariff is parsed as a decimal, so "1" and "1.00" both switch on tariff mode.
                // An empty or non-numeric value makes decimal.Parse throw.
                var readFromTariff = decimal.Parse(_scenarioItem["NewTariff"].ToString()) == 1;
                string CompanyID = string.Empty;
                string CompanyDescription = string.Empty;
                //Get Employee By Company
                if (!string.IsNullOrWhiteSpace(_scenarioItem["CompanyID"].ToString()))
                {
                    // A company missing from _CompanyRefs leaves CompanyID and CompanyDescription
                    // empty. The line is still produced.
                    var queryCompanyCheck = _CompanyRefs.SingleOrDefault(i => i["CompanyID"].ToString() == _scenarioItem["CompanyID"].ToString());

                    if (queryCompanyCheck != null)
                    {
                        CompanyID = queryCompanyCheck["CompanyID"].ToString();
                        CompanyDescription = queryCompanyCheck["CompanyDescription"].ToString();
                    }
                }
                // EmployeeGroup is mandatory for this path. A blank value sets errorMessage and
                // abandons this and all later scenario rows.
                if (string.IsNullOrWhiteSpace(_scenarioItem["EmployeeGroup"].ToString()))
                {
                    errorMessage = "Please Setting Employee Grouping, for this Version Guidline.";
                    break;
                }
                //get employee grouping
                var employeeGrouping = _employeeGrouping.Where(a => a["StartDate"].ToString().CompareTo(start_date) <= 0
                                                            && a["EndDate"].ToString().CompareTo(end_date) >= 0
                                                            && a["EmployeeGroup"].ToString() == _scenarioItem["EmployeeGroup"].ToString()
                                                            ).FirstOrDefault();

                // A scenario row must name either a cost element or a wage type, with the other
                // set to "*". Naming both is reported as an error and ends the scenario loop.
                if (_scenarioItem["CostElement"].ToString() != "*" && _scenarioItem["WageType"].ToString() != "*")
                {
                    errorMessage = "Please choose One Guidline By Cost Element or By WageType ?. please setting correctly ";
                    break;
                }

                var _costElementID = string.Empty;
                var costElementName = string.Empty;
                var scenarioCostElementID = string.Empty;
                // Resolves the named cost element in PHROM0001 for the window. The row must exist,
                // since dataCE is indexed without a null check.
                if (_scenarioItem["CostElement"].ToString() != "*")
                {
                    param.Clear();
                    param.Add("3StartDate", start_date);
                    param.Add("5EndDate", end_date);
                    param.Add("0ObjectID", _scenarioItem["CostElement"].ToString());
                    param.Add("0ObjectClass", "CE");
                    var dataCE = PY_DBACCESS.getDataAccess("PHROM0001", param, null, ref msget).FirstOrDefault();
                    costElementName = dataCE["ObjectDescription"].ToString();
                    _costElementID = dataCE["ObjectID"].ToString();
                    scenarioCostElementID = _costElementID;
                }

                //Get Employee By Criteria
                // Each scenario's filters start again from the full employee set.
                employeeByOrg = _employeeAssignment;
                payrollSetting = _employeePayrollSetting;
                // Each filter below is skipped when its grouping value is "*". Assignment fields
                // filter employeeByOrg, and payroll fields filter payrollSetting.
                if (employeeGrouping != null)
                {
                    if (_scenarioItem["CompanyID"].ToString() != "*" && !string.IsNullOrWhiteSpace(_scenarioItem["CompanyID"].ToString()))
                        employeeByOrg = employeeByOrg.Where(a => a["CompanyID"].ToString() == _scenarioItem["CompanyID"].ToString()).ToList();

                    if (employeeGrouping["EmployeeType"].ToString() != "*")
                        employeeByOrg = employeeByOrg.Where(a => a["EmployeeType"].ToString() == employeeGrouping["EmployeeType"].ToString()).ToList();

                    if (employeeGrouping["EmployeeSubType"].ToString() != "*")
                        employeeByOrg = employeeByOrg.Where(a => a["EmployeeSubType"].ToString() == employeeGrouping["EmployeeSubType"].ToString()).ToList();

                    if (employeeGrouping["PayrollType"].ToString() != "*")
                        payrollSetting = payrollSetting.Where(a => a["PayrollType"].ToString() == employeeGrouping["PayrollType"].ToString()).ToList();

                    if (employeeGrouping["PayrollArea"].ToString() != "*")
                        payrollSetting = payrollSetting.Where(a => a["PayrollArea"].ToString() == employeeGrouping["PayrollArea"].ToString()).ToList();

                    // A grade start with end "*" means an exact grade match. With both set, grades
                    // are compared as strings inclusively, e.g. start "03" and end "05" keep "03",
                    // "04" and "05".
                    if (employeeGrouping["PayrollGradeStart"].ToString() != "*" && employeeGrouping["PayrollGradeEnd"].ToString() == "*")
                        payrollSetting = payrollSetting.Where(a => a["PayrollGrade"].ToString() == employeeGrouping["PayrollGradeStart"].ToString()).ToList();

                    else if (employeeGrouping["PayrollGradeStart"].ToString() != "*" && employeeGrouping["PayrollGradeEnd"].ToString() != "*")
                        payrollSetting = payrollSetting.Where(a => a["PayrollGrade"].ToString().CompareTo(employeeGrouping["PayrollGradeStart"].ToString()) >= 0
                                            && a["PayrollGrade"].ToString().CompareTo(employeeGrouping["PayrollGradeEnd"].ToString()) <= 0).ToList();
                }

                //Join Employee by Payroll and Organizational Assignment
                var employeeIDs = employeeByOrg.Join(payrollSetting, a => a["EmployeeID"].ToString(), b => b["EmployeeID"].ToString(), (a, b) => new { emp_id = a["EmployeeID"].ToString(), cost_center = a["CostCenter"].ToString(), Organization = a["Organization"].ToString() }).Distinct().ToList();

                foreach (var currentEmp in employeeIDs)
                {
                    string _objectid = "";
                    var _currentCostCenter = currentEmp.cost_center;
                    var _currentCostCenterName = string.Empty;
                    var currentOrgStructure = string.Empty;
                    var currentOrgStructureDesc = string.Empty;
                    var _costElementGroupID = string.Empty;
                    var _costElementGroupName = string.Empty;
                    // In employee mode the object is the employee, and the description is the
                    // FullName from personal data, which must contain every joined employee.
                    if (cost_object_type == "E")
                    {
                        _objectDescription = _employeePersonalData.FirstOrDefault(a => a["EmployeeID"].ToString() == currentEmp.emp_id)["FullName"].ToString();
                        _objectid = currentEmp.emp_id;
                        // Hyphens are removed before the cost center name lookup, e.g. "10-200"
                        // becomes "10200". The relation lookup on the next lines still uses the
                        // original id with its hyphens.
                        _currentCostCenter = currentEmp.cost_center.Replace("-", "");
                        _currentCostCenterName = ((!string.IsNullOrWhiteSpace(_currentCostCenter)) ? GetObject(_currentCostCenter, "CC", start_date, end_date)["ObjectDescription"].ToString() : "");
                        // The relation row must exist whenever a cost center is set, because its
                        // RelationshipObject is read directly. It gives the cost center group
                        // ("CG") whose description is read next.
                        if (!string.IsNullOrWhiteSpace(_currentCostCenter)) currentOrgStructure = GetObjectRel(currentEmp.cost_center, "CC", start_date, end_date, "001", "B")["RelationshipObject"].ToString();
                        if (!string.IsNullOrWhiteSpace(_currentCostCenter)) currentOrgStructureDesc = ((!string.IsNullOrWhiteSpace(currentOrgStructure)) ? GetObject(currentOrgStructure, "CG", start_date, end_date)["ObjectDescription"].ToString() : "");
                    }
                    else if (cost_object_type == "CC")
                    {
                        // In cost center mode the object is the employee's cost center, so all
                        // employees of one cost center share the same ObjectID.
                        _objectid = currentEmp.cost_center;
                        _currentCostCenter = currentEmp.cost_center;
                        _currentCostCenterName = (!string.IsNullOrWhiteSpace(_currentCostCenter)) ? GetObject(currentEmp.cost_center, cost_object_type, start_date, end_date)["ObjectDescription"].ToString() : "";
                        if (!string.IsNullOrWhiteSpace(_currentCostCenter)) currentOrgStructure = GetObjectRel(currentEmp.cost_center, cost_object_type, start_date, end_date, "001", "B")["RelationshipObject"].ToString();
                        if (!string.IsNullOrWhiteSpace(_currentCostCenter)) currentOrgStructureDesc = (!string.IsNullOrWhiteSpace(currentOrgStructure)) ? GetObject(currentOrgStructure, "CG", start_date, end_date)["ObjectDescription"].ToString() : "";

                        if (!string.IsNullOrWhiteSpace(_objectid))
                        {
                            _objectDescription = GetObject(_objectid, cost_object_type, start_date, end_date)["ObjectDescription"].ToString();
                        }

                    }
                    else if (cost_object_type == "O")
                    {
                        // In organization mode the object is the employee's organization. The cost
                        // center fields are still filled from the assignment.
                        _objectid = currentEmp.Organization;
                        _currentCostCenter = currentEmp.cost_center;
                        _currentCostCenterName = (!string.IsNullOrWhiteSpace(_currentCostCenter)) ? GetObject(currentEmp.cost_center, "CC", start_date, end_date)["ObjectDescription"].ToString() : "";
                        if (!string.IsNullOrWhiteSpace(_currentCostCenter)) currentOrgStructure = GetObjectRel(currentEmp.cost_center, "CC", start_date, end_date, "001", "B")["RelationshipObject"].ToString();
                        if (!string.IsNullOrWhiteSpace(_currentCostCenter)) currentOrgStructureDesc = (!string.IsNullOrWhiteSpace(currentOrgStructure)) ? GetObject(currentOrgStructure, "CG", start_date, end_date)["ObjectDescription"].ToString() : "";

                        if (!string.IsNullOrWhiteSpace(_objectid))
                        {
                            _objectDescription = GetObject(_objectid, cost_object_type, start_date, end_date)["ObjectDescription"].ToString();
                        }
                    }

                    var wageTypeDefs = new List<Dictionary<string, object>>();
                    var wageTypeMDSubs = new List<Dictionary<string, object>>();
                    var NewwageTypeDef = new List<Dictionary<string, object>>();
                    // Outside CC mode, wage types come from the cost element (BudgetAcc) when the
                    // scenario names one, otherwise from the scenario's WageType.
                    if (cost_object_type != "CC")
                    {
                        if (!string.IsNullOrWhiteSpace(scenarioCostElementID))
                        {
                            wageTypeDefs = _wageTypeDef.Where(a => a["BudgetAcc"].ToString() == _costElementID).ToList();
                        }
                        else
                        {
                            wageTypeDefs = _wageTypeDef.Where(a => a["WageTypeDefinition"].ToString() == _scenarioItem["WageType"].ToString()).ToList();
                        }
                    }
                    else
                    {
                        // In CC mode end_objectID picks the source. "01" or empty uses the wage
                        // type definitions just like the other modes. "02" and "04" read
                        // PHRTVCOSTYP, and "03" reads PHRBNMEDCOSTYP, for the scenario's wage
                        // type.
                        if (end_objectID == "01" || string.IsNullOrEmpty(end_objectID))
                        {
                            if (!string.IsNullOrWhiteSpace(scenarioCostElementID))
                            {
                                wageTypeDefs = _wageTypeDef.Where(a => a["BudgetAcc"].ToString() == _costElementID).ToList();
                            }
                            else
                            {
                                wageTypeDefs = _wageTypeDef.Where(a => a["WageTypeDefinition"].ToString() == _scenarioItem["WageType"].ToString()).ToList();
                            }
                        }
                        else if (end_objectID == "02")
                        {
                            param.Clear();
                            param.Add("0Wagetype", _scenarioItem["WageType"].ToString());
                            wageTypeMDSubs = PY_DBACCESS.getDataAccess("PHRTVCOSTYP", param, null, ref msget).ToList();
                        }
                        else if (end_objectID == "03")
                        {
                            param.Clear();
                            param.Add("0Wagetype", _scenarioItem["WageType"].ToString());
                            NewwageTypeDef = PY_DBACCESS.getDataAccess("PHRBNMEDCOSTYP", param, null, ref msget).ToList();
                        }
                        else if (end_objectID == "04")
                        {
                            param.Clear();
                            param.Add("0Wagetype", _scenarioItem["WageType"].ToString());
                            wageTypeMDSubs = PY_DBACCESS.getDataAccess("PHRTVCOSTYP", param, null, ref msget).ToList();
                        }
                    }

                    // Lines are emitted from wageTypeDefs only outside CC mode, or in CC mode with
                    // code "01" or empty. With codes "02" to "04" wageTypeDefs stays empty, so
                    // those employees produce no lines here.
                    if (cost_object_type != "CC" ||
                        cost_object_type == "CC" && (end_objectID == "01" || string.IsNullOrEmpty(end_objectID)))
                        foreach (var _wageType in wageTypeDefs)
                        {
                            // The cost element group is looked up again for every wage type.
                            // GetCostElementByWageType below may overwrite it.
                            if (!string.IsNullOrWhiteSpace(scenarioCostElementID))
                            {
                                //find cost element group
                                _costElementGroupID = GetObjectRel(_costElementID, "CE", start_date, end_date, "001", "B")["RelationshipObject"].ToString();
                                _costElementGroupName = (!string.IsNullOrWhiteSpace(_costElementGroupID) ? GetObject(_costElementGroupID, "EG", start_date, end_date)["ObjectDescription"].ToString() : "");
                            }

                            // The base amount starts at 0 and stays 0 when no record matches or
                            // when parsing fails in one of the empty catch blocks.
                            decimal _basemount = 0;
                            if (!readFromTariff)
                            {
                                //check employee 
                                var msgError = string.Empty;
                                var currentDate = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
                                if (cost_object_type == "E" || cost_object_type == "CC" || cost_object_type == "O")
                                {
                                    // Finds which master data table lists this wage type. MIN
                                    // picks PHRPA0004 when both tables list it, and any other
                                    // result falls through to the transaction payroll procedure.
                                    var costElementQueryString = string.Format(@" SELECT DISTINCT MIN(TableName) AS TableName FROM dbo.PCMEPMDCONSUB 
                                                                           WHERE TableName IN ('PHRPA0004','PHRPA0005') and MdSub = '{0}' ", SqlValue(_wageType["WageTypeDefinition"].ToString()));

                                    _wageTypeMDSub = db.GetDataDictionaryByQuery(costElementQueryString, ref msgError).ToList();

                                    if (_wageTypeMDSub.FirstOrDefault()["TableName"].ToString() == "PHRPA0004")
                                    {
                                        StringBuilder strEmpBy = new StringBuilder();
                                        // Reads PHRPA0004 rows valid today for employees whose
                                        // PHRPA0002 status is '01' on _refDate.
                                        strEmpBy.AppendFormat(@" SELECT  MD4.*
  FROM    PHRPA0004 MD4
          INNER JOIN dbo.PHRPA0002 MD2 ON MD4.EmployeeID = MD2.EmployeeID
                                         AND MD2.StartDate <= '{0}'
                                         AND MD2.EndDate >= '{0}'
                                         AND MD2.EmployeeStatus = '01'
  WHERE   MD4.StartDate <= '{1}'
          AND     MD4.EndDate >= '{1}' ", _refDate, currentDate);

                                        // Both bounds are the same emp_id, so a non-blank id
                                        // narrows the query to that one employee, and a blank id
                                        // adds no filter.
                                        if (!string.IsNullOrWhiteSpace(currentEmp.emp_id) && !string.IsNullOrWhiteSpace(currentEmp.emp_id))
                                            strEmpBy.AppendFormat(@" AND MD2.EmployeeID >= '{0}' AND MD2.EmployeeID <= '{1}' ", SqlValue(currentEmp.emp_id), SqlValue(currentEmp.emp_id));
                                        else if (!string.IsNullOrWhiteSpace(currentEmp.emp_id) && string.IsNullOrWhiteSpace(currentEmp.emp_id))
                                            strEmpBy.AppendFormat(@" AND MD2.EmployeeID = '{0}' ", SqlValue(currentEmp.emp_id));
                                        else if (string.IsNullOrWhiteSpace(currentEmp.emp_id) && !string.IsNullOrWhiteSpace(currentEmp.emp_id))
                                            strEmpBy.AppendFormat(@" AND MD2.EmployeeID = '{0}' ", SqlValue(currentEmp.emp_id));


                                        _employeeRegularPayroll = db.GetDataDictionaryByQuery(strEmpBy.ToString(), ref msgError).ToList();

                                        // Takes the first record matching both the employee and
                                        // the wage type. Other rows returned by the query are
                                        // ignored.
                                        var resultItem = _employeeRegularPayroll.FirstOrDefault(i => i["EmployeeID"].ToString() == currentEmp.emp_id && i["WageType"].ToString() == _wageType["WageTypeDefinition"].ToString());
                                        try
                                        {
                                            // Amounts are decrypted first when _isEncrypted is
                                            // set. They are then parsed with en-US rules, so
                                            // "1,234.50" reads as 1234.50.
                                            _basemount = (resultItem != null) ? decimal.Parse((_isEncrypted ? SQLUtil.SDE(resultItem["Amount"].ToString(), "<ENCRYPTION_KEY>") : resultItem["Amount"].ToString()), CultureInfo.CreateSpecificCulture("en-US")) : 0;
                                        }
                                        catch { }
                                    }
                                    else if (_wageTypeMDSub.FirstOrDefault()["TableName"].ToString() == "PHRPA0005")
                                    {
                                        StringBuilder strEmpBy = new StringBuilder();
                                        // The irregular payroll procedure receives the employee,
                                        // the window and today's date. The first returned row with
                                        // the wage type gives the amount.
                                        strEmpBy.AppendFormat(" EXECUTE PHRBUDGETIRREGULARPAYROLL '{0}','{1}','{2}', '{3}' "
                                                            , SqlValue(currentEmp.emp_id)
                                                            , SqlValue(start_date), SqlValue(end_date), currentDate);
                                        _employeeIrregularPayroll = db.GetDataDictionaryByQuery(strEmpBy.ToString(), ref msgError).ToList();
                                        var resultItem = _employeeIrregularPayroll.FirstOrDefault(i => i["WageType"].ToString() == _wageType["WageTypeDefinition"].ToString());
                                        try
                                        {
                                            _basemount = (resultItem != null) ? decimal.Parse(resultItem["Amount"].ToString(), CultureInfo.CreateSpecificCulture("en-US")) : 0;
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        StringBuilder strTransPayroll = new StringBuilder();
                                        // The transaction payroll procedure additionally receives
                                        // the wage type. Its first matching row gives the amount,
                                        // parsed the same way as above.
                                        strTransPayroll.AppendFormat(" EXECUTE PHRBUDGETTRANSPAYROLL '{0}','{1}','{2}', '{3}', '{4}' "
                                                            , SqlValue(currentEmp.emp_id)
                                                            , SqlValue(start_date), SqlValue(end_date), currentDate
                                                            , SqlValue(_wageType["WageTypeDefinition"].ToString()));
                                        _employeeTransactionPayroll = db.GetDataDictionaryByQuery(strTransPayroll.ToString(), ref msgError).ToList();

                                        var resultItem = _employeeTransactionPayroll.FirstOrDefault(i => i["WageType"].ToString() == _wageType["WageTypeDefinition"].ToString());
                                        try
                                        {
                                            _basemount = (resultItem != null) ? decimal.Parse(resultItem["Amount"].ToString(), CultureInfo.CreateSpecificCulture("en-US")) : 0;
                                        }
                                        catch { }
                                    }
                                }
                            }
                            else
                            {
                                // In tariff mode the grade range comes from the employee grouping.
                                // employeeGrouping must be non-null on this path, or the lookup
                                // throws.
                                _basemount = ReadTarif(_wageType["Valuation"].ToString(), _wageType["WageTypeDefinition"].ToString(), employeeGrouping["PayrollGradeStart"].ToString(), employeeGrouping["PayrollGradeEnd"].ToString());
                            }

                            // Each wage type line starts with zeroed increase figures, so values
                            // from one iteration never carry into the next.
                            decimal _budgetAmount = 0;
                            decimal _perIncrease = 0;
                            decimal _amtIncrease = 0;
                            decimal _replaceAmount = 0;
                            decimal _percentIncrease = 0;
                            decimal _amountIncrease = 0;
                            decimal _newAmount = 0;

                            // Valuation is compared with the names of the TarifContantKey members.
                            // For any valuation other than D, I1, I2 or I3 all increases stay 0,
                            // and outside tariff mode the budget amount stays 0 too.
                            if (_wageType["Valuation"].ToString() == TarifContantKey.D.ToString()
                                || _wageType["Valuation"].ToString() == TarifContantKey.I1.ToString()
                                || _wageType["Valuation"].ToString() == TarifContantKey.I2.ToString()
                                || _wageType["Valuation"].ToString() == TarifContantKey.I3.ToString())
                            {
                                //New Assignment 
                                if (_basemount == 0)
                                {
                                    _percentIncrease = 0;
                                    _newAmount = 0;
                                    _amountIncrease = 0;

                                }
                                else
                                {
                                    // These direct casts need the scenario columns to hold boxed
                                    // decimals. Any other stored type throws InvalidCastException.
                                    _percentIncrease = (decimal)_scenarioItem["PercentageIncrease"];
                                    _amountIncrease = (decimal)_scenarioItem["AmountIncrease"];
                                    _newAmount = (decimal)_scenarioItem["NewAmount"];
                                }
                            }

                            if (!readFromTariff)
                            {
                                // Only the case where all three increase kinds are set counts as
                                // an error. It exits the wage type loop for this employee only,
                                // and the scenario loop continues.
                                if (_percentIncrease > 0 && _newAmount > 0 && _amountIncrease > 0)
                                {
                                    errorMessage = "Please Choose one Increase, Amount Increase / Percent  or Replace Amount";
                                    break;
                                }

                                // The rules run in order and later ones overwrite earlier ones.
                                // With a base of 1000: percent 10 gives 1100; amount 50 alone
                                // gives 1050; both give 1000 + 100 + 50 = 1150; a NewAmount of
                                // 1200 replaces any of these with 1200.
                                if (_percentIncrease > 0)
                                {
                                    _perIncrease = _percentIncrease;
                                    _budgetAmount = _basemount + ((_basemount) * (_perIncrease / 100));
                                }
                                if (_amountIncrease > 0)
                                {
                                    _amtIncrease = _amountIncrease;
                                    _budgetAmount = _basemount + _amtIncrease;
                                }

                                if (_amountIncrease > 0 && _percentIncrease > 0)
                                {
                                    _perIncrease = _percentIncrease;
                                    _amtIncrease = _amountIncrease;
                                    _budgetAmount = _basemount + ((_basemount) * (_perIncrease / 100)) + _amtIncrease;
                                }

                                if (_newAmount > 0)
                                {
                                    _replaceAmount = _newAmount;
                                    _budgetAmount = _replaceAmount;
                                }
                            }
                            else
                            {
                                // In tariff mode the tariff amount is used as the budget directly,
                                // with no increase applied.
                                _budgetAmount = _basemount;
                            }

                            // When the wage type's BudgetAcc resolves to a cost element, its id,
                            // name and group overwrite the values taken from the scenario. An
                            // empty dictionary leaves them unchanged.
                            var dataCECollect = GetCostElementByWageType(_wageType["WageTypeDefinition"].ToString());
                            if (dataCECollect.Count() > 0)
                            {
                                _costElementID = dataCECollect["obj_id"].ToString();
                                costElementName = dataCECollect["obj_desc"].ToString();
                                _costElementGroupID = dataCECollect["obj_group"].ToString();
                                _costElementGroupName = dataCECollect["obj_group_desc"].ToString();
                            }

                            //Collection
                            collections.Add(new V_PayrollCollection
                            {
                                DtPeriodStart = start_date,
                                DtPeriodEnd = end_date,
                                ObjectDescription = _objectDescription,
                                CompanyID = CompanyID,
                                CompanyName = CompanyDescription,
                                EmpGroup = _scenarioItem["EmployeeGroup"].ToString(),
                                ObjectID = _objectid,
                                ObjectType = cost_object_type,
                                WageType = _wageType["WageTypeDefinition"].ToString(),
                                WageTypeName = _wageType["WTDefinitionDesc"].ToString(),
                                NewAmount = _replaceAmount,
                                Basemount = _basemount,
                                PercentIncrease = _perIncrease,
                                AmountIncrease = _amtIncrease,
                                BudgetAmount = _budgetAmount,
                                CostElementID = _costElementID,
                                CostElementName = costElementName,
                                CostCenter = _currentCostCenter,
                                CostCenterName = _currentCostCenterName,
                                CostCenterGroup = currentOrgStructure,
                                CostCenterGroupName = currentOrgStructureDesc,
                                CostElementGroupID = _costElementGroupID,
                                CostElementGroupName = _costElementGroupName,
                                ReadFromTarif = readFromTariff

                            });
                        }
                }

            }
            return collections;
        }

        /// <summary>
        /// Builds lines for the single position start_objectID. Each "P" scenario row is crossed
        /// with its matching wage types. The base comes from the position's salary band (wage type
        /// 1000), from the pay scale, or from ReadTarif in tariff mode.
        /// </summary>
        public IList<V_PayrollCollection> GetPayAmountByObject_P(string start_date, string end_date,
                                                                     string start_objectID,
                                                                      ref string errorMessage)
        {
            var refYear = _refDate.Substring(0, 4);
            SolreraMessage msget = new SolreraMessage();
            Dictionary<string, object> param = new Dictionary<string, object>();
            IList<V_PayrollCollection> collections = new List<V_PayrollCollection>();

            // Position rows are selected by the literal "P". GetPayAmountByObject_E_CC_O takes its
            // type as an argument instead.
            List<Dictionary<string, object>> scenarioItems = _scenarioList.Where(a => a["CostObjectType"].ToString() == "P").ToList();

            foreach (var _scenarioItem in scenarioItems)
            {
                var readFromTariff = decimal.Parse(_scenarioItem["NewTariff"].ToString()) == 1;
                string CompanyID = string.Empty;
                string CompanyDescription = string.Empty;

                if (!string.IsNullOrWhiteSpace(_scenarioItem["CompanyID"].ToString()))
                {
                    var queryCompanyCheck = _CompanyRefs.SingleOrDefault(i => i["CompanyID"].ToString() == _scenarioItem["CompanyID"].ToString());

                    if (queryCompanyCheck != null)
                    {
                        CompanyID = queryCompanyCheck["CompanyID"].ToString();
                        CompanyDescription = queryCompanyCheck["CompanyDescription"].ToString();
                    }
                }


                // Same guard as the employee path: naming both a cost element and a wage type ends
                // processing of all remaining scenario rows.
                if (_scenarioItem["CostElement"].ToString() != "*" && _scenarioItem["WageType"].ToString() != "*")
                {
                    errorMessage = "Please choose One Guidline By Cost Element or By WageType ?. please setting correctly ";
                    break;
                }

                string _costElementID = string.Empty;
                string costElementName = string.Empty;
                if (_scenarioItem["CostElement"].ToString() != "*")
                {
                    param.Clear();
                    param.Add("3StartDate", start_date);
                    param.Add("5EndDate", end_date);
                    param.Add("0ObjectID", _scenarioItem["CostElement"].ToString());
                    param.Add("0ObjectClass", "CE");
                    // The cost element row must exist for the window, because dataCE is indexed
                    // directly.
                    var dataCE = PY_DBACCESS.getDataAccess("PHROM0001", param, null, ref msget).FirstOrDefault();
                    costElementName = dataCE["ObjectDescription"].ToString();
                    _costElementID = dataCE["ObjectID"].ToString();
                }

                var _wageTypeDefs = new List<Dictionary<string, object>>();
                // A resolved cost element selects wage types by BudgetAcc. Otherwise the
                // scenario's WageType is matched by definition id.
                if (!string.IsNullOrWhiteSpace(_costElementID))
                {
                    _wageTypeDefs = _wageTypeDef.Where(a => a["BudgetAcc"].ToString() == _costElementID).ToList();
                }
                else
                {
                    _wageTypeDefs = _wageTypeDef.Where(a => a["WageTypeDefinition"].ToString() == _scenarioItem["WageType"].ToString()).ToList();
                }


                //Get Wage Type
                foreach (var _wageTypeDef in _wageTypeDefs)
                {
                    string _currentCostCenter = string.Empty;
                    string _currentCostCenterName = string.Empty;
                    string currentOrgStructure = string.Empty;
                    string currentOrgStructureDesc = string.Empty;
                    string currentPositionDesc = string.Empty;
                    decimal _currentMonthlySalary = 0;

                    // Starts as a fresh object. Only the wage type 1000 branch replaces it with
                    // data read from PHROM0014.
                    V_PosBbyCompany currentPosScale = new V_PosBbyCompany();

                    // For wage type 1000 the base is the position's MiddleSalary from PHROM0014. A
                    // blank MinimumSalary or MiddleSalary is read as 0, and a non-blank one is
                    // parsed with decimal.Parse.
                    if (_wageTypeDef["WageTypeDefinition"].ToString() == "1000")
                    {
                        param.Clear();
                        param.Add("0ObjectID", start_objectID);
                        param.Add("0ObjectClass", "P");
                        // The projection fills company_id, cost_center, job_catalog and
                        // ObjectDescription with empty strings. The cost center and description
                        // taken from it below are therefore empty.
                        currentPosScale = PY_DBACCESS.getDataAccess("PHROM0014", param, null, ref msget).Select(a => new V_PosBbyCompany
                        {
                            company_id = "",
                            cost_center = "",
                            job_catalog = "",
                            min_salary = string.IsNullOrEmpty(a["MinimumSalary"].ToString()) ? 0 : decimal.Parse(a["MinimumSalary"].ToString()),
                            monthly_salary = string.IsNullOrEmpty(a["MiddleSalary"].ToString()) ? 0 : decimal.Parse(a["MiddleSalary"].ToString()),
                            @object = a["ObjectID"].ToString(),
                            ObjectDescription = "",
                            pay_grade = a["PayrollGradeStart"].ToString(),
                            pay_grade_end = a["PayrollGradeEnd"].ToString()
                        }).FirstOrDefault();

                        if (currentPosScale != null)
                        {
                            //Get Detail Position
                            var PosStaffingItem = _JobDetails
                                                .SingleOrDefault(a => a["ObjectID"].ToString() == currentPosScale.job_catalog);
                            _currentCostCenter = currentPosScale.cost_center;
                            currentPositionDesc = currentPosScale.ObjectDescription;

                            if (currentPosScale != null && currentPosScale.min_salary != null)
                            {
                                // Every branch below assigns monthly_salary, so whenever a
                                // PHROM0014 row exists the base equals its MiddleSalary.
                                _currentMonthlySalary = Convert.ToDecimal(currentPosScale.monthly_salary);

                                if (_currentMonthlySalary == 0)
                                {
                                    if (PosStaffingItem != null)
                                    {
                                        _currentMonthlySalary = Convert.ToDecimal(currentPosScale.monthly_salary);
                                    }
                                }
                            }
                            else
                            {
                                if (PosStaffingItem != null)
                                {
                                    _currentMonthlySalary = Convert.ToDecimal(currentPosScale.monthly_salary);
                                }
                            }
                        }

                    }
                    else
                    {
                        // Other wage types read the pay scale. The lookup uses the still-fresh
                        // currentPosScale, and SingleOrDefault throws if two _JobDetails rows
                        // share the matched ObjectID.
                        var PosStaffingItem = _JobDetails
                                            .SingleOrDefault(a => a["ObjectID"].ToString() == currentPosScale.job_catalog);
                        if (PosStaffingItem != null)
                        {
                            string _payGradeEnd = string.Empty;
                            _currentCostCenter = currentPosScale.cost_center;
                            currentPositionDesc = currentPosScale.ObjectDescription;

                            // The grade used for the pay scale is chosen in order: the position's
                            // end grade, the staffing item's end grade, the position's start
                            // grade, and finally the staffing item's start grade.
                            _payGradeEnd = (!string.IsNullOrWhiteSpace(currentPosScale.pay_grade_end)) ? currentPosScale.pay_grade_end
                                                        : PosStaffingItem["PayrollGradeEnd"].ToString();

                            if (string.IsNullOrWhiteSpace(_payGradeEnd))
                            {
                                _payGradeEnd = (!string.IsNullOrWhiteSpace(currentPosScale.pay_grade)) ? currentPosScale.pay_grade
                                                        : PosStaffingItem["PayrollGradeStart"].ToString();
                            }

                            // Only active pay scale rows for this wage type whose PayrollGrade
                            // equals the chosen grade qualify. The first one's Amount becomes the
                            // base, cast directly, so it must be stored as a decimal.
                            var _payscaleItem = _CustPayScale.Where(a => a["IsActive"].ToString() == "1"
                                                                         && a["WageType"].ToString() == _wageTypeDef["WageTypeDefinition"].ToString()
                                                                         && a["PayrollGrade"].ToString() == _payGradeEnd);

                            if (_payscaleItem.Count() > 0)
                            {
                                //if exist read from tariff
                                _currentMonthlySalary = (decimal)_payscaleItem.First()["Amount"];
                            }
                        }
                    }


                    decimal _budgetAmount = 0;
                    decimal _percentIncrease = 0;
                    decimal _amountIncrease = 0;
                    decimal _newAmount = 0;
                    // A percentage together with a replacement amount is rejected. The break
                    // leaves the wage type loop for this scenario row.
                    if ((decimal)_scenarioItem["PercentageIncrease"] > 0
                                && (decimal)_scenarioItem["NewAmount"] > 0)
                    {
                        errorMessage = "Please Choose one Setting Guidline Amount , Percent / New Amount ";
                        break;
                    }

                    var IsVacantPos = IsVacantPosition(start_objectID, start_date, end_date);

                    //Per
                    if ((decimal)_scenarioItem["PercentageIncrease"] > 0)
                    {
                        _percentIncrease = (decimal)_scenarioItem["PercentageIncrease"];
                        _budgetAmount = _currentMonthlySalary + (_currentMonthlySalary * (_percentIncrease / 100));
                    }

                    //If Amount
                    if ((decimal)_scenarioItem["AmountIncrease"] > 0)
                    {
                        _amountIncrease = (decimal)_scenarioItem["AmountIncrease"];
                        _budgetAmount = _currentMonthlySalary + _amountIncrease;
                    }

                    if ((decimal)_scenarioItem["NewAmount"] > 0)
                    {
                        _newAmount = (decimal)_scenarioItem["NewAmount"];
                        _budgetAmount = _newAmount;
                    }

                    //is cost center
                    var dataCC = new Dictionary<string, object>();
                    // The id is first tried as a cost center. If no "CC" object exists it is
                    // treated as a cost center group ("CG"), which then also fills the group
                    // fields directly.
                    if (!string.IsNullOrWhiteSpace(_currentCostCenter))
                    {
                        dataCC = GetObject(_currentCostCenter, "CC", start_date, end_date);
                        if (dataCC == null)
                        {
                            dataCC = GetObject(_currentCostCenter, "CG", start_date, end_date);
                            _currentCostCenterName = dataCC["ObjectDescription"].ToString();
                            currentOrgStructure = _currentCostCenter;
                            currentOrgStructureDesc = dataCC["ObjectDescription"].ToString();
                        }
                        else
                        {
                            _currentCostCenterName = dataCC["ObjectDescription"].ToString();
                        }
                    }

                    //Org Structure
                    if (!string.IsNullOrWhiteSpace(_currentCostCenter))
                    {
                        // The group is looked up through the relationship only when the CG
                        // fallback above did not already set it.
                        if (string.IsNullOrWhiteSpace(currentOrgStructure))
                        {
                            currentOrgStructure = GetObjectRel(_currentCostCenter, "CC", start_date, end_date, "001", "B")["RelationshipObject"].ToString();
                            currentOrgStructureDesc = !string.IsNullOrWhiteSpace(currentOrgStructure) ? GetObject(currentOrgStructure, "CG", start_date, end_date)["ObjectDescription"].ToString() : "";
                        }
                    }

                    string _costElementGroupID = string.Empty;
                    string _costElementGroupName = string.Empty;
                    if (!string.IsNullOrWhiteSpace(_costElementID))
                    {
                        //find cost element group
                        _costElementGroupID = GetObjectRel(_costElementID, "CE", start_date, end_date, "001", "B")["RelationshipObject"].ToString();
                        _costElementGroupName = (!string.IsNullOrWhiteSpace(_costElementGroupID) ? GetObject(_costElementGroupID, "EG", start_date, end_date)["ObjectDescription"].ToString() : "");
                    }

                    // In tariff mode the tariff replaces the band salary and the increases: both
                    // Basemount and BudgetAmount are the tariff amount.
                    if (readFromTariff)
                    {
                        _newAmount = 0;
                        _percentIncrease = 0;
                        _amountIncrease = 0;
                        _currentMonthlySalary = ReadTarif(_wageTypeDef["Valuation"].ToString(), _wageTypeDef["WageTypeDefinition"].ToString(),
                                                            currentPosScale.pay_grade, currentPosScale.pay_grade_end);
                        _budgetAmount = _currentMonthlySalary;
                    }
                    // In tariff mode ReadTarif receives the grades from currentPosScale, which are
                    // filled only when the PHROM0014 row was read.
                    var dataCECollect = GetCostElementByWageType(_wageTypeDef["WageTypeDefinition"].ToString());
                    //Collection
                    collections.Add(new V_PayrollCollection
                    {
                        DtPeriodStart = start_date,
                        DtPeriodEnd = end_date,
                        ObjectDescription = currentPositionDesc,
                        CompanyID = CompanyID,
                        CompanyName = CompanyDescription,
                        EmpGroup = _scenarioItem["EmployeeGroup"].ToString(),
                        ObjectID = start_objectID,
                        ObjectType = "P",
                        WageType = _wageTypeDef["WageTypeDefinition"].ToString(),
                        WageTypeName = _wageTypeDef["WTDefinitionDesc"].ToString(),
                        Basemount = _currentMonthlySalary,
                        NewAmount = _newAmount,
                        PercentIncrease = _percentIncrease,
                        AmountIncrease = _amountIncrease,
                        BudgetAmount = _budgetAmount,
                        CostElementID = _costElementID,
                        CostElementName = costElementName,
                        CostCenter = _currentCostCenter,
                        CostCenterName = _currentCostCenterName,
                        CostCenterGroup = currentOrgStructure,
                        CostCenterGroupName = currentOrgStructureDesc,
                        CostElementGroupID = _costElementGroupID,
                        CostElementGroupName = _costElementGroupName,
                        ReadFromTarif = readFromTariff
                    });
                }
            }
            return collections;
        }

        /// <summary>
        /// Sums the per-employee cost center lines into one line per wage type and cost center
        /// group key, for each scenario row of cost_object_type. costCenterID is stamped on every
        /// output line as both CostCenter and ObjectID.
        /// </summary>
        public IList<V_PayrollCollection> GroupByCostCenter(string start_date, string end_date,
                                                            IList<V_PayrollCollection> data, string cost_object_type,
                                                            string costCenterID, string end_objectID,
                                                            List<Dictionary<string, object>> scenarioList)
        {
            IList<V_PayrollCollection> retVal = new List<V_PayrollCollection>();

            // Filters the list passed in by the caller, so passing the full scenario list still
            // keeps only rows of the requested type.
            var scenarioItems = scenarioList.Where(a => a["CostObjectType"].ToString() == cost_object_type);
            foreach (var _scenarioItem in scenarioItems)
            {
                var _costElementID = _scenarioItem["CostElement"].ToString();
                var _employeeGroup = _scenarioItem["EmployeeGroup"].ToString();
                var _objectDescription = string.Empty;
                var _costElementName = string.Empty;
                var _companyDesc = string.Empty;
                var _currentCostCenter = string.Empty;
                var _currentCostCenterName = string.Empty;
                var _costElementGrpID = string.Empty;
                var currentOrgStructure = string.Empty;
                var currentOrgStructureDesc = string.Empty;
                var _costElementGrpDesc = string.Empty;
                if (!string.IsNullOrEmpty(_scenarioItem["CompanyID"].ToString()))
                {
                    // First() throws when the scenario's CompanyID is missing from _CompanyRefs.
                    // Any non-empty company id must therefore be valid today.
                    _companyDesc = _CompanyRefs.Where(a => a["CompanyID"].ToString() == _scenarioItem["CompanyID"].ToString()).First()["CompanyDescription"].ToString();
                }

                _currentCostCenter = costCenterID;


                // The description lookups need the object and its relation to exist for the
                // window, because their results are indexed without null checks.
                _currentCostCenterName = (!string.IsNullOrWhiteSpace(_currentCostCenter)) ? GetObject(_currentCostCenter, cost_object_type, start_date, end_date)["ObjectDescription"].ToString() : "";

                currentOrgStructure = (!string.IsNullOrWhiteSpace(_currentCostCenter)) ?
                                                                      GetObjectRel(_currentCostCenter, cost_object_type, start_date, end_date, "001", "B")["RelationshipObject"].ToString()
                                                                       : "";

                currentOrgStructureDesc = (!string.IsNullOrWhiteSpace(currentOrgStructure)) ?
                                                                        GetObject(currentOrgStructure, "CG", start_date, end_date)["ObjectDescription"].ToString()
                                                                        : "";

                if (!string.IsNullOrWhiteSpace(_currentCostCenter))
                {
                    _objectDescription = GetObject(_currentCostCenter, cost_object_type, start_date, end_date)["ObjectDescription"].ToString();
                }

                List<Dictionary<string, object>> wageTypeDefs = new List<Dictionary<string, object>>();

                if (cost_object_type != "CC")
                {
                    if (!string.IsNullOrWhiteSpace(_costElementID))
                        wageTypeDefs = _wageTypeDef.Where(a => a["BudgetAcc"].ToString() == _costElementID).ToList();
                    else
                    {
                        wageTypeDefs = _wageTypeDef.Where(a => a["WageTypeDefinition"].ToString() == _scenarioItem["WageType"].ToString()).ToList();
                    }
                }
                else
                {
                    // Only code "01" or empty yields wage types in CC mode. Other codes leave the
                    // list empty and emit nothing.
                    if (end_objectID == "01" || string.IsNullOrEmpty(end_objectID))
                    {
                        // In this method the cost element is read raw from the scenario, so "*"
                        // has to be excluded explicitly before it is used as a BudgetAcc filter.
                        if (!string.IsNullOrWhiteSpace(_costElementID) && _costElementID != "*")
                        {
                            wageTypeDefs = _wageTypeDef.Where(a => a["BudgetAcc"].ToString() == _costElementID).ToList();
                        }
                        else
                        {
                            wageTypeDefs = _wageTypeDef.Where(a => a["WageTypeDefinition"].ToString() == _scenarioItem["WageType"].ToString()).ToList();
                        }
                    }
                }
                
                if (cost_object_type != "CC" ||
                        cost_object_type == "CC" && (end_objectID == "01" || string.IsNullOrEmpty(end_objectID)))
                    foreach (var _wageType in wageTypeDefs)
                    {
                        if (!string.IsNullOrWhiteSpace(_costElementID) && _costElementID != "*")
                        {
                            _costElementGrpID = GetObjectRel(_costElementID, "CE", start_date, end_date, "001", "B")["RelationshipObject"].ToString();

                            //find cost element group
                            _costElementGrpDesc = (!string.IsNullOrWhiteSpace(_costElementGrpID)) ? GetObject(_costElementGrpID, "EG", start_date, end_date)["ObjectDescription"].ToString() : "";
                        }

                        // Selects the lines for this wage type and groups them by their CostCenter
                        // value. Lines with different cost centers form separate groups.
                        var currentPayrollCollection = data.Where(a => a.WageType == _wageType["WageTypeDefinition"].ToString());
                        var dataGroup = currentPayrollCollection.GroupBy(t => t.CostCenter);

                        foreach (var dataSum in dataGroup)
                        {
                            // The group base is the sum of the employee bases. For example, 1000
                            // and 2000 give 3000, and a 5 percent increase makes the budget 3150.
                            decimal _basemount = dataSum.Sum(a => a.Basemount);
                            decimal _percentIncrease = (decimal)_scenarioItem["PercentageIncrease"];
                            decimal _amtIncrease = (decimal)_scenarioItem["AmountIncrease"];
                            decimal _budgetAmount = 0;
                            // Here a percentage together with an amount throws instead of
                            // combining the two. NewAmount is not applied, so with neither set the
                            // budget stays 0.
                            if (_percentIncrease > 0 && _amtIncrease > 0)
                            {
                                throw new Exception("Invalid Guidline");
                            }
                            if (_percentIncrease > 0)
                                _budgetAmount = _basemount + ((_basemount) * (_percentIncrease / 100));

                            if (_amtIncrease > 0)
                                _budgetAmount = _basemount + _amtIncrease;

                            retVal.Add(new V_PayrollCollection()
                            {
                                CostCenter = costCenterID,
                                WageType = _wageType["WageTypeDefinition"].ToString(),
                                WageTypeName = _wageType["WTDefinitionDesc"].ToString(),
                                DtPeriodStart = start_date,
                                DtPeriodEnd = end_date,
                                ObjectDescription = _objectDescription,
                                CompanyID = _scenarioItem["CompanyID"].ToString(),
                                CompanyName = _companyDesc,
                                EmpGroup = _employeeGroup,
                                ObjectID = costCenterID,
                                ObjectType = cost_object_type,
                                Basemount = _basemount,
                                PercentIncrease = _percentIncrease,
                                AmountIncrease = _amtIncrease,
                                BudgetAmount = _budgetAmount,
                                CostElementID = _costElementID,
                                CostElementName = _costElementName,
                                CostCenterName = _currentCostCenterName,
                                CostCenterGroup = currentOrgStructure,
                                CostCenterGroupName = currentOrgStructureDesc,
                                CostElementGroupID = _costElementGrpID,
                                CostElementGroupName = _costElementGrpDesc
                            });
                        }
                    }
            }

            return retVal;
        }

        /// <summary>
        /// Returns 0 for valuations other than I1 and I2, or when no active row matches.
        /// Pay_Grade_start "*" disables grade filtering for I2.
        /// </summary>
        public decimal ReadTarif(string valuation, string wagetype, string Pay_Grade_start, string Pay_Grade_end)
        {
            decimal retValue = 0;

            if (valuation == TarifContantKey.I1.ToString())
            {
                // SingleOrDefault throws if two active constants exist for the wage type. The
                // Amount is parsed with the current culture.
                var _constant = _CustTarifConstant
                           .SingleOrDefault(a => a["WageType"].ToString() == wagetype && a["IsActive"].ToString() == "1");

                if (_constant != null)
                {
                    retValue = decimal.Parse(_constant["Amount"].ToString());
                }
            }
            else if (valuation == TarifContantKey.I2.ToString())
            {
                var _pay_scale = _CustPayScale
                            .Where(a => a["WageType"].ToString() == wagetype && a["IsActive"].ToString() == "1").ToList();

                // Start only means an exact PayrollGradeFrom match. With both set, rows need From
                // at or above the start and To at or below the end, compared as strings, so "10"
                // sorts before "9".
                if (Pay_Grade_start != "*" && Pay_Grade_end == "*")
                {
                    _pay_scale = _pay_scale.Where(a => a["PayrollGradeFrom"].ToString() == Pay_Grade_start).ToList();
                }

                else if (Pay_Grade_start != "*" && Pay_Grade_end != "*")
                {
                    _pay_scale = _pay_scale.Where(a => a["PayrollGradeFrom"].ToString().CompareTo(Pay_Grade_start) >= 0
                                                    && a["PayrollGradeTo"].ToString().CompareTo(Pay_Grade_end) <= 0).ToList();

                }

                // When several pay scale rows qualify, the first one in list order wins.
                var _pay_scaleItem = _pay_scale.FirstOrDefault();

                if (_pay_scaleItem != null)
                {
                    retValue = decimal.Parse(_pay_scaleItem["Amount"].ToString());
                }
            }

            return retValue;
        }

        /// <summary>
        /// Returns an empty dictionary when the wage type has no BudgetAcc or that account is not a
        /// cost element valid at _start_date. Otherwise it returns the keys obj_id, obj_desc,
        /// obj_group and obj_group_desc. SingleOrDefault throws if two definitions share the wage
        /// type.
        /// </summary>
        public Dictionary<string, object> GetCostElementByWageType(string wagetype)
        {
            Dictionary<string, object> retVal = new Dictionary<string, object>();
            var _queryError = string.Empty;
            var wgObject = _wageTypeDef.SingleOrDefault(a => a["WageTypeDefinition"].ToString() == wagetype);
            var budgetAcc = string.Empty;
            if (wgObject != null)
            {
                budgetAcc = wgObject["BudgetAcc"].ToString();
            }

            if (!string.IsNullOrWhiteSpace(budgetAcc))
            {
                StringBuilder str = new StringBuilder();
                // Checks that the budget account exists both in PHROM0017 and as a "CE" object in
                // PHROM0001 on _start_date. The two validity checks use the same date.
                str.AppendFormat(@" SELECT  a.ObjectID, o.ObjectDescription
    FROM  PHROM0017 a
          INNER JOIN PHROM0001 o ON ( o.StartDate <= '{0}'
                                           AND o.EndDate >= '{0}'
                                         )
                                       AND ( a.StartDate <= '{0}'
                                           AND a.EndDate >= '{0}'
                                         )
                                       AND a.ObjectID = o.ObjectID
                                       AND a.ObjectID = '{1}'
                                       AND o.ObjectClass = 'CE' ", SqlValue(_start_date), SqlValue(budgetAcc));

                var CurrentItem = db.GetDataDictionaryByQuery(str.ToString(), ref _queryError).FirstOrDefault();
                if (CurrentItem != null)
                {
                    var costElementDesc = CurrentItem["ObjectDescription"].ToString();
                    var costElementID = CurrentItem["ObjectID"].ToString();
                    string _elementGroupID = string.Empty;
                    string _elementGroupDesc = string.Empty;
                    // A relation row must exist for the cost element, since its RelationshipObject
                    // is read directly. The group description is read only when a group id is
                    // present.
                    _elementGroupID = GetObjectRel(costElementID, "CE", _start_date, _start_date, "001", "B")["RelationshipObject"].ToString();
                    _elementGroupDesc = (!string.IsNullOrWhiteSpace(_elementGroupID)) ? GetObject(_elementGroupID, "EG", _start_date, _start_date)["ObjectDescription"].ToString() : "";
                    retVal.Add("obj_id", costElementID);
                    retVal.Add("obj_desc", costElementDesc);
                    retVal.Add("obj_group", _elementGroupID);
                    retVal.Add("obj_group_desc", _elementGroupDesc);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Loads personal data, assignments and payroll settings for one employee range, all
        /// restricted to status '01' as of _refDate. Both ids give an inclusive range, a single id
        /// gives an exact match, and neither gives every employee.
        /// </summary>
        public void SetEmployeeByRange(string start_date, string end_date, string start_employeeid,
                                                string end_employeeid)
        {
            var datenow = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);

            var _refEmp = string.Empty;
            StringBuilder personalDataQuery = new StringBuilder();
            #region Employee Personal Data 
            // Personal data rows must be valid today, while the status check uses _refDate. An
            // employee needs both to appear.
            personalDataQuery.AppendFormat(@" SELECT  MD1.*
  FROM    PHRPA0001 MD1
          INNER JOIN PHRPA0002 MD2 ON MD1.EmployeeID = MD2.EmployeeID
                                         AND MD2.StartDate <= '{0}'
                                         AND MD2.EndDate >= '{0}'
                                         AND MD2.EmployeeStatus = '01'
  WHERE   MD1.StartDate <= '{1}'
          AND     MD1.EndDate >= '{1}' ", _refDate, datenow);

            if (!string.IsNullOrWhiteSpace(start_employeeid) && !string.IsNullOrWhiteSpace(end_employeeid))
                personalDataQuery.AppendFormat(@" AND MD2.EmployeeID >= '{0}' AND MD2.EmployeeID <= '{1}' ", SqlValue(start_employeeid), SqlValue(end_employeeid));
            else if (!string.IsNullOrWhiteSpace(start_employeeid) && string.IsNullOrWhiteSpace(end_employeeid))
                personalDataQuery.AppendFormat(@" AND MD2.EmployeeID = '{0}' ", SqlValue(start_employeeid));
            else if (string.IsNullOrWhiteSpace(start_employeeid) && !string.IsNullOrWhiteSpace(end_employeeid))
                personalDataQuery.AppendFormat(@" AND MD2.EmployeeID = '{0}' ", SqlValue(end_employeeid));

            _employeePersonalData = db.GetDataDictionaryByQuery(personalDataQuery.ToString(), ref _refEmp).ToList();
            #endregion

            StringBuilder assignmentQuery = new StringBuilder();
            #region Employee Organizational Data
            // Assignments are taken on _refDate alone. They supply CompanyID, cost center,
            // organization and the employee type fields used by the grouping filters.
            assignmentQuery.AppendFormat(@" SELECT * FROM PHRPA0002 WHERE StartDate <= '{0}' AND EndDate >= '{0}' AND EmployeeStatus = '01' ", _refDate);

            if (!string.IsNullOrWhiteSpace(start_employeeid) && !string.IsNullOrWhiteSpace(end_employeeid))
                assignmentQuery.AppendFormat(@" AND EmployeeID >= '{0}' AND EmployeeID <= '{1}' ", SqlValue(start_employeeid), SqlValue(end_employeeid));
            else if (!string.IsNullOrWhiteSpace(start_employeeid) && string.IsNullOrWhiteSpace(end_employeeid))
                assignmentQuery.AppendFormat(@" AND EmployeeID = '{0}' ", SqlValue(start_employeeid));
            else if (string.IsNullOrWhiteSpace(start_employeeid) && !string.IsNullOrWhiteSpace(end_employeeid))
                assignmentQuery.AppendFormat(@" AND EmployeeID = '{0}' ", SqlValue(end_employeeid));

            _employeeAssignment = db.GetDataDictionaryByQuery(assignmentQuery.ToString(), ref _refEmp).ToList();
            #endregion

            #region Employee Payroll Setting

            StringBuilder payrollSettingQuery = new StringBuilder();
            // Payroll settings are read with the same today/_refDate split as personal data. They
            // supply PayrollType, PayrollArea and PayrollGrade.
            payrollSettingQuery.AppendFormat(@" SELECT  MD3.*
  FROM    PHRPA0003 MD3
          INNER JOIN dbo.PHRPA0002 MD2 ON MD3.EmployeeID = MD2.EmployeeID
                                         AND MD2.StartDate <= '{0}'
                                         AND MD2.EndDate >= '{0}'
                                         AND MD2.EmployeeStatus = '01'
  WHERE   MD3.StartDate <= '{1}'
          AND     MD3.EndDate >= '{1}' ", _refDate, datenow);
            if (!string.IsNullOrWhiteSpace(start_employeeid) && !string.IsNullOrWhiteSpace(end_employeeid))
                payrollSettingQuery.AppendFormat(@" AND MD2.EmployeeID >= '{0}' AND MD2.EmployeeID <= '{1}' ", SqlValue(start_employeeid), SqlValue(end_employeeid));
            else if (!string.IsNullOrWhiteSpace(start_employeeid) && string.IsNullOrWhiteSpace(end_employeeid))
                payrollSettingQuery.AppendFormat(@" AND MD2.EmployeeID = '{0}' ", SqlValue(start_employeeid));
            else if (string.IsNullOrWhiteSpace(start_employeeid) && !string.IsNullOrWhiteSpace(end_employeeid))
                payrollSettingQuery.AppendFormat(@" AND MD2.EmployeeID = '{0}' ", SqlValue(end_employeeid));

            _employeePayrollSetting = db.GetDataDictionaryByQuery(payrollSettingQuery.ToString(), ref _refEmp).ToList();
            #endregion
        }

        /// <summary>
        /// Returns the first PHROM0001 row for the object id and class whose dates pass the window
        /// filters, or null. Callers that index the result directly need the object to exist.
        /// </summary>
        private Dictionary<string, object> GetObject(string objectid, string objectClass, string start_date, string end_date)
        {
            List<WhereClause> whereClauses = new List<WhereClause>();

            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = start_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = end_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "ObjectID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = objectid
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "ObjectClass",
                Operator = WhereClauseOperator.Equal,
                TargetValue = objectClass
            });

            return db.GetData("PHROM0001", whereClauses).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first PHROM0002 relationship row for the object, class, relationship type
        /// and direction in the window, or null. Callers read RelationshipObject from it directly.
        /// </summary>
        private Dictionary<string, object> GetObjectRel(string objectid, string objectClass, string start_date, string end_date, string relType, string rel_dir)
        {

            List<WhereClause> whereClauses = new List<WhereClause>();
            whereClauses.Add(new WhereClause()
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.Greater_Than_Or_Equal,
                TargetValue = start_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.Less_Than_Or_Equal,
                TargetValue = end_date
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "ObjectID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = objectid
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "ObjectClass",
                Operator = WhereClauseOperator.Equal,
                TargetValue = objectClass
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "RelationshipType",
                Operator = WhereClauseOperator.Equal,
                TargetValue = relType
            });
            whereClauses.Add(new WhereClause()
            {
                FieldName = "RelationshipDirectory",
                Operator = WhereClauseOperator.Equal,
                TargetValue = rel_dir
            });

            return db.GetData("PHROM0002", whereClauses).FirstOrDefault();
        }
    }
}

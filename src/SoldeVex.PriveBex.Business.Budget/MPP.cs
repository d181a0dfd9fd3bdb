/*
 * Runs manpower planning reads over an organisation and all of its child organisations, and saves
 * planned vacant positions. The three MPP queries share one pattern. Each reads the connection
 * settings, doubles the quotes in the inputs with EscapeSql, and inlines them into one SQL batch.
 * That batch fills a table variable with the root organisation plus the rows from
 * dbo.GetObjectChildAll at the given date, then filters on it. GetObjectName and SaveFollowUp use
 * a database from DatabaseFactory instead. SaveFollowUp looks up each job by ID and inserts
 * numbered position records under the organisation through InsertData.SaveMaintainORM.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// Manpower planning queries over the organisation tree, plus creation of planned vacant
    /// positions. Every query runs against the data access settings in the "SolreraDataAccess"
    /// configuration section.
    /// </summary>
    public class MPP
    {
        /// <summary>
        /// Returns the positions of the organisation subtree that are valid on now and have an
        /// employee assigned on now, with job, employee ID and employee name. The trailing
        /// om2pe.RelationshipObject &lt;&gt; '' test drops rows where the employee left join found
        /// nothing, because NULL &lt;&gt; '' is not true in SQL.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> MPPHeadCount(string now, string ObjectClass, string ObjectID)
        {
            IEnumerable<Dictionary<string, object>> _ret = new List<Dictionary<string, object>>();
            // If the section is missing, the as-cast yields null and the DbAccess constructor call
            // below throws a NullReferenceException.
            DataConfigSection DataConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            string errmsg = string.Empty;
            // Both values are inlined as quoted SQL literals, so each single quote is doubled
            // first. The date is compared as a literal against StartDate and EndDate, so it must
            // be in a form the database accepts for those columns.
            ObjectID = EscapeSql(ObjectID);
            now = EscapeSql(now);
            string querySQL = "DECLARE @t TABLE( organization VARCHAR(20)) INSERT  INTO @t SELECT '" + ObjectID + "' INSERT INTO @t SELECT rel_obj FROM dbo.GetObjectChildAll('" + ObjectID + "','O','O','" + now + "') SELECT DISTINCT om2.ObjectID AS Organization, om2pj.RelationshipObject AS Job, om2.RelationshipObject AS Position, om2.StartDate AS PositionStartDate, om2.EndDate AS PositionEndDate, om2pe.RelationshipObject AS EmployeeID, pa1.FullName AS EmployeeName, om2pe.StartDate AS EmployeeStartDate, om2pe.EndDate AS EmployeeEndDate  FROM    PHROM0002 AS om2 LEFT JOIN PHROM0002 AS om2pe ON om2pe.ObjectID = om2.RelationshipObject AND om2pe.ObjectClass = 'P' AND om2pe.RelationshipClass = 'E' AND om2pe.StartDate <= '" + now + "' AND om2pe.EndDate >= '" + now + "' LEFT JOIN dbo.PHROM0001 AS om1 ON om1.ObjectID = om2.ObjectID AND om1.ObjectClass = 'O' AND om1.StartDate <= '" + now + "' AND om1.EndDate >= '" + now + "' LEFT JOIN PHROM0002 AS om2pj ON om2pj.ObjectID = om2.RelationshipObject AND om2pj.ObjectID = om2.RelationshipObject AND om2pj.ObjectClass = 'P' AND om2pj.RelationshipClass = 'J' AND om2pj.StartDate <= '" + now + "' AND om2pj.EndDate >= '" + now + "' LEFT JOIN dbo.PHRPA0001 AS pa1 ON pa1.EmployeeID = om2pe.RelationshipObject AND pa1.StartDate <= '" + now + "' AND pa1.EndDate >= '" + now + "' WHERE om2.ObjectID IN ( SELECT DISTINCT * FROM @t ) AND om2.ObjectClass = 'O' AND om2.RelationshipType = '001' AND om2.RelationshipClass = 'P' AND om2.StartDate <= '" + now + "' AND om2.EndDate >= '" + now + "' AND om2pe.RelationshipObject <> ''";

            // Both arrays stay empty because every value is already written into the SQL text.
            DbParameter[] parameters = new DbParameter[] { };
            DbParameter[] queryParameters = new DbParameter[] { };
            var dbAccess = new DbAccess(DataConfig.DatabaseType, DataConfig.Server, DataConfig.Database, DataConfig.User, DataConfig.Password);
            // Any database error is only written to errmsg, which is never read here, so a failure
            // surfaces as an exception or an empty list rather than a message.
            _ret = dbAccess.ExecuteToDictionary(parameters, ref queryParameters, querySQL, ref errmsg);


            return _ret;
            
        
        }
        /// <summary>
        /// Same subtree and validity filters as MPPHeadCount, but keeps only positions whose
        /// employee left join matched no row (IS NULL). The result is the positions with nobody
        /// assigned on now, without employee columns.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> MPPVacant(string now, string ObjectClass, string ObjectID)
        {
            IEnumerable<Dictionary<string, object>> _ret = new List<Dictionary<string, object>>();
            DataConfigSection DataConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            string errmsg = string.Empty;
            ObjectID = EscapeSql(ObjectID);
            now = EscapeSql(now);
            string querySQL = "DECLARE @t TABLE( organization VARCHAR(20)) INSERT  INTO @t SELECT '" + ObjectID + "' INSERT INTO @t SELECT rel_obj FROM dbo.GetObjectChildAll('" + ObjectID + "','O','O','" + now + "') SELECT DISTINCT om2.ObjectID AS Organization, om2pj.RelationshipObject AS Job, om2.RelationshipObject AS Position, om2.StartDate AS PositionStartDate, om2.EndDate AS PositionEndDate FROM    PHROM0002 AS om2 LEFT JOIN PHROM0002 AS om2pe ON om2pe.ObjectID = om2.RelationshipObject AND om2pe.ObjectClass = 'P' AND om2pe.RelationshipClass = 'E' AND om2pe.StartDate <= '" + now + "' AND om2pe.EndDate >= '" + now + "' LEFT JOIN dbo.PHROM0001 AS om1 ON om1.ObjectID = om2.ObjectID AND om1.ObjectClass = 'O' AND om1.StartDate <= '" + now + "' AND om1.EndDate >= '" + now + "' LEFT JOIN PHROM0002 AS om2pj ON om2pj.ObjectID = om2.RelationshipObject AND om2pj.ObjectID = om2.RelationshipObject AND om2pj.ObjectClass = 'P' AND om2pj.RelationshipClass = 'J' AND om2pj.StartDate <= '" + now + "' AND om2pj.EndDate >= '" + now + "' WHERE om2.ObjectID IN ( SELECT DISTINCT * FROM @t ) AND om2.ObjectClass = 'O' AND om2.RelationshipType = '001' AND om2.RelationshipClass = 'P' AND om2.StartDate <= '" + now + "' AND om2.EndDate >= '" + now + "' AND om2pe.RelationshipObject IS NULL ";

            DbParameter[] parameters = new DbParameter[] { };
            DbParameter[] queryParameters = new DbParameter[] { };
            var dbAccess = new DbAccess(DataConfig.DatabaseType, DataConfig.Server, DataConfig.Database, DataConfig.User, DataConfig.Password);
            _ret = dbAccess.ExecuteToDictionary(parameters, ref queryParameters, querySQL, ref errmsg);


            return _ret;


        }
        /// <summary>
        /// Reads the PHRBUMPPADDVACANCY records valid on now for every organisation in the subtree
        /// and returns only their Organization column. There is no DISTINCT, so an organisation
        /// appears once per matching record.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> MPPDraftVacant(string now, string ObjectClass, string ObjectID)
        {
            IEnumerable<Dictionary<string, object>> _ret = new List<Dictionary<string, object>>();
            DataConfigSection DataConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            string errmsg = string.Empty;
            ObjectID = EscapeSql(ObjectID);
            now = EscapeSql(now);
            string querySQL = "DECLARE @t TABLE( organization VARCHAR(20)) INSERT  INTO @t SELECT '" + ObjectID + "' INSERT INTO @t SELECT rel_obj FROM dbo.GetObjectChildAll('" + ObjectID + "','O','O','" + now + "') SELECT om2.Organization AS Organization FROM    PHRBUMPPADDVACANCY AS om2 WHERE om2.Organization IN ( SELECT DISTINCT * FROM @t ) AND om2.StartDate <= '" + now + "' AND om2.EndDate >= '" + now + "' ";

            DbParameter[] parameters = new DbParameter[] { };
            DbParameter[] queryParameters = new DbParameter[] { };
            var dbAccess = new DbAccess(DataConfig.DatabaseType, DataConfig.Server, DataConfig.Database, DataConfig.User, DataConfig.Password);
            _ret = dbAccess.ExecuteToDictionary(parameters, ref queryParameters, querySQL, ref errmsg);
            return _ret;

        }

        /// <summary>
        /// Expects _params as "ObjectID,Date"; for example "A,B" looks up the description of
        /// organisation A valid on B. Anything after the second comma is ignored. With fewer than
        /// two parts, indexing param[1] throws an IndexOutOfRangeException.
        /// </summary>
        public List<Dictionary<string, object>> GetObjectName(string _params)
        {

            List<Dictionary<string, object>> _result = new List<Dictionary<string, object>>();
            IDatabase db = DatabaseFactory.Create();

            string _ObjectID = string.Empty;
            string _EffectiveTo = string.Empty;

            string[] param = _params.Split(new char[] { ',' });
            _ObjectID = EscapeSql(param[0]);
            _EffectiveTo = EscapeSql(param[1]);

            var v_SQLText = "SELECT ObjectDescription FROM PHROM0001 WHERE ObjectID = '" + _ObjectID + "' AND ObjectClass = 'O' AND StartDate <= '" + _EffectiveTo + "' AND EndDate >= '" + _EffectiveTo + "'";
            string _query = string.Empty;
            IEnumerable<Dictionary<string, object>> _objectdefault = db.GetDataDictionaryByQuery(v_SQLText, ref _query);
            // When nothing matches, the empty list created above is returned, not null.
            if (_objectdefault.Count() > 0)
            {
                _result = _objectdefault.ToList();
            }

            return _result;
        }
        /// <summary>
        /// For each row, looks up the job and creates Quantity vacant positions below the row's
        /// Organization. Rows whose job is not found are skipped. Any exception stops the loop and
        /// sets success to false; positions already created by then stay created.
        /// </summary>
        public SolreraResult SaveFollowUp(List<Dictionary<string, object>> Data, string Token)
        {
            SolreraResult _ret = new SolreraResult();
            SolreraMessage _ds = new SolreraMessage();
            List<WhereClause> _whereClause = new List<WhereClause>();
            IDatabase _db = DatabaseFactory.Create();

            _ret.success = true;
            // The message starts as an error type and is handed by reference to every
            // SaveMaintainORM call, which can change it; it is not returned to the caller.
            _ds.type = MessageType.Error;
            try
            {
                UserData _userData = UserData.GetByToken(Token);
                // A null or empty Data list skips all work, and the result keeps success = true.
                if (Data != null)
                {
                    if (Data.Count() > 0)
                    {
                        foreach (Dictionary<string, object> d in Data)
                        {
                            decimal Qty = new decimal(0);
                            // A Quantity that does not parse leaves Qty at 0, so the row creates
                            // no positions. A missing Quantity, Job, StartDate, EndDate or
                            // Organization key throws, which ends in the catch.
                            decimal.TryParse(d["Quantity"].ToString(), out Qty);
                            string Job = string.IsNullOrWhiteSpace(d["Job"].ToString()) ? "" : d["Job"].ToString();
                            var StartDate = d["StartDate"].ToString();
                            var EndDate = d["EndDate"].ToString();

                            // One where-clause list is reused for every row, so it is cleared
                            // before the two conditions for this row's job are added.
                            _whereClause.Clear();
                            _whereClause.Add(new WhereClause
                            {
                                FieldName = "ObjectID",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = Job
                            });
                            _whereClause.Add(new WhereClause
                            {
                                FieldName = "ObjectClass",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = "J"
                            });

                            IEnumerable<Dictionary<string, object>> jobRecords = _db.GetData("PHROM0001", _whereClause);
                            if (jobRecords.Count() == 0)
                            {
                                continue;
                            }
                            else
                            {
                                // Picks the description from the job record whose validity
                                // overlaps the row's period. A record matches if it contains
                                // StartDate, contains EndDate, or lies inside both, since && binds
                                // tighter than ||. The dates are compared as strings, so they must
                                // sort in date order. When several records match, the last one
                                // returned wins. When none match, Last() throws and the whole save
                                // stops in the catch.
                                var ObjectDescription = jobRecords.Where(q => (q["StartDate"] as string).CompareTo(StartDate) <= 0 && (q["EndDate"] as string).CompareTo(StartDate) >= 0 || (q["StartDate"] as string).CompareTo(EndDate) <= 0 && (q["EndDate"] as string).CompareTo(EndDate) >= 0 || (q["StartDate"] as string).CompareTo(StartDate) >= 0 && (q["EndDate"] as string).CompareTo(EndDate) <= 0).Last()["ObjectDescription"].ToString();

                                // Runs while i <= Qty, so a Qty of 3 makes three positions and a
                                // Qty of 2.5 makes two.
                                for (int i = 1; i <= Qty; i++)
                                {
                                    List<Dictionary<string, object>> positions = new List<Dictionary<string, object>>();
                                    Dictionary<string, object> position = new Dictionary<string, object>();
                                    // Numbers each new position after the job, e.g. a job
                                    // described "Clerk" with Qty 2 gives "Clerk1" and "Clerk2".
                                    var _objectDescVac = ObjectDescription + i;
                                    string _message = "";

                                    //Positions
                                    position.Add("ChangeBy", "");
                                    position.Add("CompanyID", "");
                                    position.Add("CreateBy", "");
                                    position.Add("PositionHead", "0");
                                    position.Add("StartDate", StartDate);
                                    position.Add("EndDate", EndDate);
                                    position.Add("ObjectDescription", _objectDescVac);
                                    position.Add("Abbreviation", "");
                                    position.Add("ObjectClass", "P");
                                    position.Add("ObjectID", "");
                                    position.Add("RelationshipObjectClass", "");
                                    position.Add("RelationshipObjectID", "");
                                    position.Add("CreateDate", "");
                                    position.Add("ChangeDate", "");
                                    position.Add("InitStartDate", StartDate);
                                    position.Add("InitEndDate", EndDate);
                                    // The new position is attached to the row's Organization as
                                    // its initial parent of class O, with the same period as the
                                    // position.
                                    position.Add("InitParentObject", d["Organization"].ToString());
                                    position.Add("InitParentClass", "O");

                                    positions.Add(position);
                                    // Saves one single-position list per iteration. Problems that
                                    // SaveMaintainORM reports through _message or _ds do not
                                    // change success; only an exception does.
                                    InsertData.Instance.SaveMaintainORM(_db, d["Organization"].ToString(), "O", false, false, "PHROM0001", positions, false, ActionSave.Insert, _userData, Token, false, false, ref _message, ref _ds);

                                }

                        }

                    }
                        
                    }

                }
            }
            catch (Exception)
            {
                // Positions saved before the exception are not rolled back here.
                _ret.success = false;
            }

            return _ret;
        }

        /// <summary>
        /// Doubles every single quote, so "O'B" becomes "O''B" and stays inside one quoted literal;
        /// null is returned as null. Concatenating a null string in C# adds nothing, so a null
        /// input becomes '' in the SQL.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }

}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.PMS
{
    /// <summary>
    /// Performance appraisals (PMS). An appraisal is a header row in PHRPA0048 keyed by EmployeeID,
    /// AppraisalType and HeaderSequence; its KPI rows (PHRPA0049), their sub-KPI rows (PHRPA0049A)
    /// and its qualification rows (PHRPA0051) repeat that key. Scores are percentages: 100 means
    /// the target or the required level is met.
    /// </summary>
    public class Performance
    {
        private static readonly Performance instance = new Performance();

        public static Performance Instance { get { return instance; } }

        internal static readonly string[] AppraisalKey = { "EmployeeID", "AppraisalType", "HeaderSequence" };

        /// <summary>The KPI rows of the appraisal in their order; a failure (no live session of Token) goes to message.</summary>
        public object getKPI(string empID, string HeaderSeq, string appType, string Token, out SolreraMessage message)
        {
            message = new SolreraMessage { type = MessageType.Success };
            try
            {
                UserData.GetByToken(Token);
                return DatabaseFactory.Create().GetData("PHRPA0049", Where(Key(empID, appType, HeaderSeq)))
                    .OrderBy(r => Num(r["KPISequence"])).ToList();
            }
            catch (Exception ex)
            {
                message = Error(ex.Message);
                return new List<Dictionary<string, object>>();
            }
        }

        /// <summary>
        /// The sub-KPI rows of the appraisal's KPI row KPISeq (KPIID names that row's KPI); a failure
        /// goes to message.
        /// </summary>
        public object getSubKPI(string empID, string HeaderSeq, string appType, string KPIID, string KPISeq, string Token, out SolreraMessage message)
        {
            message = new SolreraMessage { type = MessageType.Success };
            try
            {
                UserData.GetByToken(Token);
                var key = Key(empID, appType, HeaderSeq);
                key["KPISequence"] = KPISeq;
                return DatabaseFactory.Create().GetData("PHRPA0049A", Where(key))
                    .OrderBy(r => Num(r["SubKPISequence"])).ToList();
            }
            catch (Exception ex)
            {
                message = Error(ex.Message);
                return new List<Dictionary<string, object>>();
            }
        }

        /// <summary>
        /// Deletes one sub-KPI row of a KPI row of TableName; the sub-KPI rows are in the table of
        /// that name with "A" appended. message.type is Success when the row was deleted.
        /// </summary>
        public void DeleteSubKPI(string TableName, string empID, string appType, string HeaderSeq, string KPISeq, string sKPISeq, out SolreraMessage message)
        {
            message = new SolreraMessage();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                var key = Key(empID, appType, HeaderSeq);
                key["KPISequence"] = KPISeq;
                key["SubKPISequence"] = sKPISeq;
                var rows = db.GetData(TableName + "A", Where(key)).ToList();
                if (rows.Count == 0)
                {
                    message = Error("Sub-KPI " + sKPISeq + " of KPI " + KPISeq + " of appraisal " + HeaderSeq + " of employee " + empID + " does not exist.");
                    return;
                }
                new SolreraDataTable(db, TableName + "A") { DeleteDataRows = rows }.Save();
                message.type = MessageType.Success;
            }
            catch (Exception ex)
            {
                message = Error(ex.Message);
            }
        }

        /// <summary>
        /// Scores the appraisal: each KPI row its Score from Achievement against Target and its
        /// WeightedScore, each qualification row the same from Proficiency against RequiredLevel;
        /// into the header KPIScore and QualScore (weighted by the rows' Weight), FinalScore
        /// (KPIScore and QualScore weighted by KPIWeight and QualWeight) and Grade. Header fields
        /// left blank are taken from the first PA0048 row. data = {header, PA0049, PA0051}.
        /// </summary>
        public SolreraResult CalculatePMS(ref Dictionary<string, object> header, IEnumerable<Dictionary<string, object>> PA0048, ref IEnumerable<Dictionary<string, object>> PA0049, ref IEnumerable<Dictionary<string, object>> PA0051, string Token)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                var head = Row(header);
                foreach (var field in (PA0048 ?? Enumerable.Empty<Dictionary<string, object>>()).FirstOrDefault() ?? Row(null))
                    if (Blank(head, field.Key)) head[field.Key] = field.Value;
                var kpis = Rows(PA0049);
                var quals = Rows(PA0051);
                head["KPIScore"] = ScoreRows(kpis, "Target", "Achievement");
                head["QualScore"] = ScoreRows(quals, "RequiredLevel", "Proficiency");
                Finish(head);
                header = head;
                PA0049 = kpis;
                PA0051 = quals;
                result.data = JSONHelper.objectToJson(new Dictionary<string, object> { { "header", head }, { "PA0049", kpis }, { "PA0051", quals } });
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Scores assessment rows (qualification rows: Proficiency against RequiredLevel, weighted),
        /// puts their total as QualScore into the header with FinalScore and Grade as CalculatePMS
        /// does. data = {header, detail}.
        /// </summary>
        public SolreraResult CalculateAssessment(Dictionary<string, object> header, List<Dictionary<string, object>> detail)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                var head = Row(header);
                var rows = Rows(detail);
                head["QualScore"] = ScoreRows(rows, "RequiredLevel", "Proficiency");
                Finish(head);
                result.data = JSONHelper.objectToJson(new Dictionary<string, object> { { "header", head }, { "detail", rows } });
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Saves the assessment rows of the appraisal in the header into PHRPA0051 as Action (a
        /// save action number or name) says; rows get the header's appraisal key and period, new
        /// rows without QualSequence the next ones. data = the saved rows.
        /// </summary>
        public SolreraResult SaveAssessment(Dictionary<string, object> header, List<Dictionary<string, object>> detail, string Action, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            try
            {
                var action = (ActionSave)Enum.Parse(typeof(ActionSave), Action, true);
                var head = Row(header);
                var rows = Rows(detail);
                foreach (var row in rows)
                    foreach (string field in AppraisalKey.Concat(new[] { "StartDate", "EndDate" }).Where(f => !Blank(head, f)))
                        row[field] = head[field];
                if (action != ActionSave.Delete)
                    Number(rows, "QualSequence", r => MaxOf(DatabaseFactory.Create(), "PHRPA0051", "QualSequence", AppraisalKeyOf(r)));
                var saved = InsertData.Instance.SaveTableData("PHRPA0051", rows, action, Token, ref message);
                result.success = message.type != MessageType.Error;
                result.data = JSONHelper.objectToJson(saved);
            }
            catch (Exception ex)
            {
                message = Error(ex.Message);
            }
            if (!result.success) result.message = message;
            return result;
        }

        /// <summary>
        /// The key of the row of TableName for the qualification: the key fields of the row that
        /// matches data's key fields and the qualification, or, when there is none, data's key
        /// fields with each missing one the next number. data = the key with Qualification.
        /// </summary>
        public SolreraResult GetQualificationKey(string TableName, string Qualification, Dictionary<string, object> data)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                var row = Row(data);
                var keys = db.GetTableKey(TableName).Select(k => k.FieldName).ToList();
                var given = Row(null);
                foreach (string k in keys.Where(k => !Blank(row, k) && !k.Equals("Qualification", StringComparison.OrdinalIgnoreCase)))
                    given[k] = row[k];
                var match = db.GetData(TableName, Where(given).Concat(Where(Row(null, "Qualification", Qualification)))).FirstOrDefault();
                var key = Row(null);
                foreach (string k in keys)
                    key[k] = match != null ? match[k] : given.ContainsKey(k) ? given[k] : MaxOf(db, TableName, k, given) + 1;
                key["Qualification"] = Qualification;
                result.data = JSONHelper.objectToJson(key);
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Stores the employee's appraiser in the organisation (see GetDefaultAppraiser) as
        /// Appraiser of the employee's appraisals of the period. data = the appraiser.
        /// </summary>
        public SolreraResult SetDefaultAppraiser(string EmployeeID, string StartDate, string EndDate)
        {
            SolreraResult result = GetDefaultAppraiser(EmployeeID, StartDate, EndDate, null);
            if (!result.success) return result;
            var appraiser = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>((string)result.data);
            int count = DatabaseFactory.Create().UpdateData("PHRPA0048",
                new[] { new SolreraDataField { FieldName = "Appraiser", FieldDataType = DataType.String, DataValue = appraiser["Appraiser"] } },
                Where(Row(null, "EmployeeID", EmployeeID, "StartDate", StartDate, "EndDate", EndDate)));
            if (count == 0)
                return new SolreraResult { message = Error("Employee " + EmployeeID + " has no appraisal from " + StartDate + " to " + EndDate + ".") };
            result.totalRecords = count;
            return result;
        }

        /// <summary>
        /// The employee's appraiser in the period from the organisation: the holder of the head
        /// position (PositionHead 1) of the unit of the employee's position; when that position is
        /// vacant or the employee's own, the head of the unit above, and so on. data =
        /// {EmployeeID, AppraisalType, StartDate, EndDate, Position, Organization, Appraiser,
        /// AppraiserPosition, AppraiserName}.
        /// </summary>
        public SolreraResult GetDefaultAppraiser(string EmployeeID, string StartDate, string EndDate, string AppraisalType)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                string position = PositionOf(db, EmployeeID, StartDate, EndDate);
                string unit = Related(db, Row(null, "ObjectID", position, "ObjectClass", "P", "RelationshipClass", "O", "RelationshipDirectory", "B"), StartDate, EndDate, "RelationshipObject");
                var heads = Valid(db, "PHROM0001", Row(null, "ObjectClass", "P", "PositionHead", "1"), StartDate, EndDate).Select(r => r["ObjectID"].ToString()).ToList();
                var seen = new HashSet<string>();
                while (position != null && unit != null && seen.Add(unit))
                {
                    var unitHeads = Valid(db, "PHROM0002", Row(null, "ObjectClass", "P", "RelationshipClass", "O", "RelationshipDirectory", "B", "RelationshipObject", unit), StartDate, EndDate)
                        .Select(r => r["ObjectID"].ToString()).Where(heads.Contains).Distinct();
                    foreach (string head in unitHeads)
                    {
                        string holder = Related(db, Row(null, "ObjectID", head, "ObjectClass", "P", "RelationshipClass", "E"), StartDate, EndDate, "RelationshipObject");
                        if (holder == null || holder == EmployeeID) continue;
                        var name = Valid(db, "PHRPA0001", Row(null, "EmployeeID", holder), StartDate, EndDate).FirstOrDefault();
                        result.data = JSONHelper.objectToJson(Row(null, "EmployeeID", EmployeeID, "AppraisalType", AppraisalType, "StartDate", StartDate, "EndDate", EndDate,
                            "Position", position, "Organization", unit, "Appraiser", holder, "AppraiserPosition", head, "AppraiserName", name == null ? "" : name["FullName"]));
                        result.success = true;
                        return result;
                    }
                    unit = Related(db, Row(null, "ObjectID", unit, "ObjectClass", "O", "RelationshipClass", "O", "RelationshipDirectory", "B"), StartDate, EndDate, "RelationshipObject");
                }
                result.message = Error("No appraiser of employee " + EmployeeID + " from " + StartDate + " to " + EndDate + " in the organisation.");
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Adds the KPIs attached to the employee's position or job (GetKPIDefaultORM) to each of
        /// the employee's appraisals of the period that lacks them. data = the added KPI rows.
        /// </summary>
        public SolreraResult SetDefaultKPI(string EmployeeID, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                var headers = db.GetData("PHRPA0048", Where(Row(null, "EmployeeID", EmployeeID, "StartDate", StartDate, "EndDate", EndDate))).ToList();
                if (headers.Count == 0)
                {
                    result.message = Error("Employee " + EmployeeID + " has no appraisal from " + StartDate + " to " + EndDate + ".");
                    return result;
                }
                var added = new List<Dictionary<string, object>>();
                foreach (var header in headers)
                {
                    var key = AppraisalKeyOf(header);
                    var existing = db.GetData("PHRPA0049", Where(key)).Select(r => r["KPIID"].ToString()).ToList();
                    int next = MaxOf(db, "PHRPA0049", "KPISequence", key);
                    foreach (var row in Defaults(db, "PHROMKPI", "KPIID", "KPISequence", EmployeeID, header["HeaderSequence"].ToString(), header["AppraisalType"].ToString(), StartDate, EndDate)
                        .Where(r => !existing.Contains(r["KPIID"].ToString())))
                    {
                        row["KPISequence"] = ++next;
                        added.Add(row);
                    }
                }
                new SolreraDataTable(db, "PHRPA0049") { NewDataRows = added }.Save();
                result.data = JSONHelper.objectToJson(added);
                result.totalRecords = added.Count;
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>The KPIs attached to the employee's position, then job, in the period, as KPI rows (PHRPA0049) of the appraisal.</summary>
        public SolreraResult GetKPIDefaultORM(string EmployeeID, string HeaderSequence, string AppraisalType, string StartDate, string EndDate)
        {
            return DefaultsResult("PHROMKPI", "KPIID", "KPISequence", EmployeeID, HeaderSequence, AppraisalType, StartDate, EndDate);
        }

        /// <summary>The qualifications the employee's position, then job, requires in the period, as qualification rows (PHRPA0051) of the appraisal.</summary>
        public SolreraResult GetQualificationDefaulORM(string EmployeeID, string HeaderSequence, string AppraisalType, string StartDate, string EndDate)
        {
            return DefaultsResult("PHROMQUAL", "Qualification", "QualSequence", EmployeeID, HeaderSequence, AppraisalType, StartDate, EndDate);
        }

        /// <summary>
        /// Writes the final results into the employee master-data table TableName (insert or
        /// update by its key). A row naming an appraisal (EmployeeID, AppraisalType,
        /// HeaderSequence) takes the fields it lacks (scores, grade, period) from the saved
        /// appraisal header. data = the saved rows.
        /// </summary>
        public SolreraResult SaveToMD(string TableName, List<Dictionary<string, object>> detail, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            IDatabase db = DatabaseFactory.Create();
            var rows = Rows(detail);
            foreach (var row in rows.Where(r => AppraisalKey.All(f => !Blank(r, f))))
            {
                var header = db.GetData("PHRPA0048", Where(AppraisalKeyOf(row))).FirstOrDefault();
                foreach (var field in header ?? Row(null))
                    if (Blank(row, field.Key)) row[field.Key] = field.Value;
            }
            var saved = InsertData.Instance.SaveTableData(TableName, rows, ActionSave.Default, Token, ref message);
            result.success = message.type != MessageType.Error;
            result.data = JSONHelper.objectToJson(saved);
            if (!result.success) result.message = message;
            return result;
        }

        private SolreraResult DefaultsResult(string table, string idField, string sequenceField, string EmployeeID, string HeaderSequence, string AppraisalType, string StartDate, string EndDate)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                var rows = Defaults(DatabaseFactory.Create(), table, idField, sequenceField, EmployeeID, HeaderSequence, AppraisalType, StartDate, EndDate);
                result.data = JSONHelper.objectToJson(rows);
                result.totalRecords = rows.Count;
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// The rows of an attachment table (PHROMKPI, PHROMQUAL) of the employee's position and of
        /// its job valid in the period, each id once (the position's first), as rows of the
        /// appraisal numbered 1, 2, ...
        /// </summary>
        private static List<Dictionary<string, object>> Defaults(IDatabase db, string table, string idField, string sequenceField, string employee, string headerSeq, string appType, string start, string end)
        {
            var rows = new List<Dictionary<string, object>>();
            string position = PositionOf(db, employee, start, end);
            if (position == null) return rows;
            string job = Related(db, Row(null, "ObjectID", position, "ObjectClass", "P", "RelationshipClass", "J"), start, end, "RelationshipObject");
            var attached = Valid(db, table, Row(null, "ObjectClass", "P", "ObjectID", position), start, end).ToList();
            if (job != null) attached.AddRange(Valid(db, table, Row(null, "ObjectClass", "J", "ObjectID", job), start, end));
            foreach (var item in attached)
            {
                if (rows.Any(r => r[idField].ToString() == item[idField].ToString())) continue;
                var row = Key(employee, appType, headerSeq);
                row["StartDate"] = start;
                row["EndDate"] = end;
                row[sequenceField] = rows.Count + 1;
                foreach (var field in item.Where(f => !row.ContainsKey(f.Key) && f.Key != "ObjectClass" && f.Key != "ObjectID"))
                    row[field.Key] = field.Value;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Scores the rows (see Achieved) and returns their total weighted by Weight.</summary>
        private static decimal ScoreRows(List<Dictionary<string, object>> rows, string targetField, string achievedField)
        {
            decimal weights = rows.Sum(r => Num(Value(r, "Weight")));
            foreach (var row in rows)
            {
                decimal score = Achieved(Num(Value(row, targetField)), Num(Value(row, achievedField)), Value(row, "Polarity").ToString());
                row["Score"] = score;
                row["WeightedScore"] = Math.Round(weights == 0 ? score / rows.Count : score * Num(Value(row, "Weight")) / weights, 2);
            }
            return rows.Sum(r => (decimal)r["WeightedScore"]);
        }

        /// <summary>
        /// Achievement against target in percent, rounded to 2 places: 100 when met, more when
        /// beaten. Polarity "-" (the lower the better) turns it round: each percent above the target
        /// costs a point, each below gains one. Never below 0; 0 without a target.
        /// </summary>
        internal static decimal Achieved(decimal target, decimal achieved, string polarity)
        {
            if (target == 0) return 0;
            decimal percent = achieved / target * 100;
            return Math.Round(Math.Max(0, polarity == "-" ? 200 - percent : percent), 2);
        }

        /// <summary>
        /// FinalScore = KPIScore and QualScore weighted by KPIWeight and QualWeight (equally when
        /// both are 0), and Grade = the band of the appraisal type valid at the end of the period
        /// with the highest ScoreFrom not above it ("" when none).
        /// </summary>
        private static void Finish(Dictionary<string, object> head)
        {
            decimal kpiWeight = Num(Value(head, "KPIWeight")), qualWeight = Num(Value(head, "QualWeight"));
            if (kpiWeight + qualWeight == 0) kpiWeight = qualWeight = 1;
            decimal final = Math.Round((Num(Value(head, "KPIScore")) * kpiWeight + Num(Value(head, "QualScore")) * qualWeight) / (kpiWeight + qualWeight), 2);
            head["FinalScore"] = final;
            string date = Blank(head, "EndDate") ? DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now) : head["EndDate"].ToString();
            var where = Where(Row(null, "AppraisalType", Value(head, "AppraisalType")));
            where.Add(new WhereClause { FieldName = "ScoreFrom", Operator = WhereClauseOperator.LessThanEqual, TargetValue = final });
            var band = Valid(DatabaseFactory.Create(), "PHRPMSGRADE", where, date, date).OrderByDescending(r => Num(r["ScoreFrom"])).FirstOrDefault();
            head["Grade"] = band == null ? "" : band["Grade"];
        }

        /// <summary>Gives each row whose field is blank the next number after the highest in the rows and the one first(row) gives.</summary>
        internal static void Number(List<Dictionary<string, object>> rows, string field, Func<Dictionary<string, object>, int> first)
        {
            foreach (var row in rows.Where(r => Blank(r, field)).ToList())
                row[field] = Math.Max(first(row), rows.Where(r => !Blank(r, field)).Select(r => (int)Num(r[field])).DefaultIfEmpty(0).Max()) + 1;
        }

        /// <summary>The highest value of field in the rows of table matching filter, 0 when none.</summary>
        internal static int MaxOf(IDatabase db, string table, string field, Dictionary<string, object> filter)
        {
            return (int)Num(db.GetData(table, new[] { "MAX(\"" + field + "\") AS Highest" }, Where(filter)).First()["Highest"]);
        }

        /// <summary>The position the employee holds in the period (PHROM0002 P-E), null when none.</summary>
        private static string PositionOf(IDatabase db, string employee, string start, string end)
        {
            return Related(db, Row(null, "ObjectClass", "P", "RelationshipClass", "E", "RelationshipObject", employee), start, end, "ObjectID");
        }

        /// <summary>The field of the latest relation (PHROM0002) matching filter in the period, null when none.</summary>
        private static string Related(IDatabase db, Dictionary<string, object> filter, string start, string end, string field)
        {
            var row = Valid(db, "PHROM0002", filter, start, end).FirstOrDefault();
            return row == null ? null : row[field].ToString();
        }

        /// <summary>The rows of table matching filter that are valid at some day of the period, the latest first.</summary>
        internal static IEnumerable<Dictionary<string, object>> Valid(IDatabase db, string table, Dictionary<string, object> filter, string start, string end)
        {
            return Valid(db, table, Where(filter), start, end);
        }

        private static IEnumerable<Dictionary<string, object>> Valid(IDatabase db, string table, List<WhereClause> where, string start, string end)
        {
            where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Greater_Than_Or_Equal, TargetValue = end });
            where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Less_Than_Or_Equal, TargetValue = start });
            return db.GetData(table, where).OrderByDescending(r => r["StartDate"].ToString());
        }

        internal static Dictionary<string, object> Key(string employee, string appraisalType, string headerSequence)
        {
            return Row(null, "EmployeeID", employee, "AppraisalType", appraisalType, "HeaderSequence", headerSequence);
        }

        internal static Dictionary<string, object> AppraisalKeyOf(Dictionary<string, object> row)
        {
            return Key(Value(row, "EmployeeID").ToString(), Value(row, "AppraisalType").ToString(), Value(row, "HeaderSequence").ToString());
        }

        /// <summary>An equality clause per entry.</summary>
        internal static List<WhereClause> Where(Dictionary<string, object> filter)
        {
            return filter.Select(f => new WhereClause { FieldName = f.Key, Operator = WhereClauseOperator.Equal, TargetValue = f.Value }).ToList();
        }

        /// <summary>A case-insensitive copy of row (empty for null) with the name/value pairs added.</summary>
        internal static Dictionary<string, object> Row(Dictionary<string, object> row, params object[] pairs)
        {
            var copy = row == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2) copy[(string)pairs[i]] = pairs[i + 1];
            return copy;
        }

        internal static List<Dictionary<string, object>> Rows(IEnumerable<Dictionary<string, object>> rows)
        {
            return (rows ?? Enumerable.Empty<Dictionary<string, object>>()).Select(r => Row(r)).ToList();
        }

        internal static object Value(Dictionary<string, object> row, string field)
        {
            object value;
            return row.TryGetValue(field, out value) && value != null ? value : "";
        }

        internal static bool Blank(Dictionary<string, object> row, string field)
        {
            return string.IsNullOrWhiteSpace(Value(row, field).ToString());
        }

        internal static decimal Num(object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString()) ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        internal static SolreraMessage Error(string text)
        {
            return new SolreraMessage { type = MessageType.Error, text = text };
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Security;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using static SoldeVex.PriveBex.Business.PMS.Performance;
using static SoldeVex.PriveBex.Business.Talent.TalentImplementation;

namespace SoldeVex.PriveBex.Business.Talent
{
    /// <summary>
    /// Employee review: an employee's qualifications, salary history, KPI results, job
    /// responsibilities and compensation results from the tables that hold them, the reviews
    /// (PHRTLREVIEW), and the nine-box matrix of employees placed by two scores.
    /// </summary>
    public class MatrixAnalysis
    {
        private static readonly MatrixAnalysis instance = new MatrixAnalysis();

        public static MatrixAnalysis Instance { get { return instance; } }

        /// <summary>
        /// Scores of the matrix: the latest appraisal result (PHRPA0029 by Period, of ParamMA's
        /// AppraisalType and Period when given) or the latest review (by ReviewDate).
        /// </summary>
        private static readonly Dictionary<string, string[]> Scores = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Performance", new[] { "PHRPA0029", "FinalScore", "Period" } },
            { "KPI", new[] { "PHRPA0029", "KPIScore", "Period" } },
            { "Competency", new[] { "PHRPA0029", "QualScore", "Period" } },
            { "Potential", new[] { "PHRTLREVIEW", "Potential", "ReviewDate" } }
        };

        /// <summary>
        /// The fit to the job the employee holds today (see TalentImplementation.Fit) with Job, and
        /// Other: the employee's latest ratings of qualifications the job does not require.
        /// </summary>
        public SolreraResult GetQualificationReview(string EmployeeID)
        {
            return Run(db =>
            {
                string job = Assignment(db, EmployeeID)["Job"].ToString();
                var held = Held(db, EmployeeID);
                var required = Valid(db, "PHROMQUAL", Row(null, "ObjectClass", "J", "ObjectID", job), Today, Today).ToList();
                var review = Fit(required, held);
                review["Job"] = job;
                review["Other"] = held.Where(h => !required.Any(r => r["Qualification"].ToString().Equals(h.Key, StringComparison.OrdinalIgnoreCase)))
                    .Select(h => h.Value).ToList();
                return review;
            });
        }

        /// <summary>
        /// The recurring payments (PHRPA0004) by wage type and date, Amount in clear (decrypted when
        /// PHRPYCU0307 ENCRYPTPAYROLL is 1), with the wage type's description and Increase /
        /// IncreasePercentage against the wage type's row before.
        /// </summary>
        public SolreraResult GetSalaryReview(string EmployeeID)
        {
            return Run(db =>
            {
                var rows = Salary(db, EmployeeID);
                var texts = Latest(db.GetData("PHRPYCU0300", Where(Row(null))).OrderByDescending(r => r["StartDate"].ToString()), "WageTypeDefinition");
                for (int i = 0; i < rows.Count; i++)
                {
                    Dictionary<string, object> text;
                    rows[i]["WTDefinitionDesc"] = texts.TryGetValue(rows[i]["WageType"].ToString(), out text) ? text["WTDefinitionDesc"] : "";
                    bool first = i == 0 || rows[i - 1]["WageType"].ToString() != rows[i]["WageType"].ToString();
                    decimal before = first ? 0 : (decimal)rows[i - 1]["Amount"], increase = (decimal)rows[i]["Amount"] - before;
                    rows[i]["Increase"] = first ? 0 : increase;
                    rows[i]["IncreasePercentage"] = before == 0 ? 0 : Math.Round(increase / before * 100, 2);
                }
                return rows;
            });
        }

        /// <summary>The appraisals (PHRPA0048), the latest first, each with its KPI rows (PHRPA0049) as KPI.</summary>
        public SolreraResult GetKPIReview(string EmployeeID)
        {
            return Run(db => Appraisals(db, EmployeeID).Select(h =>
                Row(h, "KPI", db.GetData("PHRPA0049", Where(Key(EmployeeID, h["AppraisalType"].ToString(), h["HeaderSequence"].ToString())))
                    .OrderBy(k => Num(k["KPISequence"])).ToList())).ToList());
        }

        /// <summary>
        /// The job and position the employee holds today with their descriptions, and the KPIs
        /// (PHROMKPI) and qualifications (PHROMQUAL) valid today attached to either.
        /// </summary>
        public SolreraResult GetJobResponsibilities(string EmployeeID)
        {
            return Run(db =>
            {
                var a = Assignment(db, EmployeeID);
                var objects = new[] { "J", a["Job"].ToString(), "P", a["Position"].ToString() };
                Func<string, List<Dictionary<string, object>>> attached = table => Enumerable.Range(0, 2)
                    .SelectMany(i => Valid(db, table, Row(null, "ObjectClass", objects[2 * i], "ObjectID", objects[2 * i + 1]), Today, Today)).ToList();
                return Row(null, "Job", objects[1], "JobDescription", Description(db, "J", objects[1]), "Position", objects[3],
                    "PositionDescription", Description(db, "P", objects[3]), "KPI", attached("PHROMKPI"), "Qualification", attached("PHROMQUAL"));
            });
        }

        /// <summary>
        /// Figures of the employee: the appraisal results by Period (Appraisals), the latest one and
        /// the average FinalScore; KPIMet / KPICount of the latest appraisal (Score at least 100);
        /// Fit, the percentage of the job held today (null when it requires nothing); Salary, the
        /// total of the payments valid today.
        /// </summary>
        public SolreraResult GetDashboardReview(string EmployeeID)
        {
            return Run(db =>
            {
                var results = db.GetData("PHRPA0029", Where(Row(null, "EmployeeID", EmployeeID))).OrderBy(r => r["Period"].ToString()).ToList();
                var latest = Appraisals(db, EmployeeID).FirstOrDefault();
                var kpis = latest == null ? new List<Dictionary<string, object>>()
                    : db.GetData("PHRPA0049", Where(Key(EmployeeID, latest["AppraisalType"].ToString(), latest["HeaderSequence"].ToString()))).ToList();
                var job = Valid(db, "PHRPA0002", Row(null, "EmployeeID", EmployeeID), Today, Today).Select(r => r["Job"]).FirstOrDefault();
                var required = Valid(db, "PHROMQUAL", Row(null, "ObjectClass", "J", "ObjectID", job ?? ""), Today, Today).ToList();
                return Row(null, "Appraisals", results, "LastAppraisal", results.LastOrDefault(),
                    "AverageFinalScore", results.Count == 0 ? 0 : Math.Round(results.Average(r => Num(r["FinalScore"])), 2),
                    "KPICount", kpis.Count, "KPIMet", kpis.Count(k => Num(k["Score"]) >= 100),
                    "Fit", required.Count == 0 ? null : Fit(required, Held(db, EmployeeID))["Percentage"],
                    "Salary", Salary(db, EmployeeID).Where(r => string.CompareOrdinal(r["StartDate"].ToString(), Today) <= 0 && string.CompareOrdinal(r["EndDate"].ToString(), Today) >= 0)
                        .Sum(r => (decimal)r["Amount"]));
            });
        }

        /// <summary>
        /// Who the employee is today: the assignment (PHRPA0002) with FullName, the descriptions of
        /// organisation, position and job, PayrollGrade, and the latest review as LastReview.
        /// </summary>
        public SolreraResult GetEmployeeReviewSummary(string EmployeeID)
        {
            return Run(db =>
            {
                Assignment(db, EmployeeID);
                var a = Employees(db, Row(null, "EmployeeID", EmployeeID), Today).First();
                return Row(a, "OrganizationDescription", Description(db, "O", a["Organization"].ToString()), "PositionDescription", Description(db, "P", a["Position"].ToString()),
                    "JobDescription", Description(db, "J", a["Job"].ToString()),
                    "LastReview", db.GetData("PHRTLREVIEW", Where(Row(null, "EmployeeID", EmployeeID))).OrderBy(r => r["ReviewDate"].ToString()).LastOrDefault());
            });
        }

        /// <summary>The employee's compensation results: Fixed (PHRCMTRFIXEDCAL) and Variable (PHRCMTRVARIABLECAL), the latest first.</summary>
        public SolreraResult GetCompensation(string EmployeeID)
        {
            Func<IDatabase, string, List<Dictionary<string, object>>> of = (db, table) =>
                db.GetData(table, Where(Row(null, "EmployeeID", EmployeeID))).OrderByDescending(r => r["StartDate"].ToString()).ToList();
            return Run(db => Row(null, "Fixed", of(db, "PHRCMTRFIXEDCAL"), "Variable", of(db, "PHRCMTRVARIABLECAL")));
        }

        /// <summary>
        /// Saves the review rows into PHRTLREVIEW (a row whose EmployeeID and ReviewDate exist is
        /// changed, any other added); ReviewDate defaults to today, Reviewer to the user's employee.
        /// data = the saved rows.
        /// </summary>
        public SolreraResult SaveEmployeeReview(List<Dictionary<string, object>> data, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            try
            {
                Token = (Token ?? "").Replace(" ", "+");
                UserData user = UserData.GetByToken(Token);
                var rows = Rows(data);
                foreach (var row in rows)
                {
                    if (Blank(row, "ReviewDate")) row["ReviewDate"] = Today;
                    if (Blank(row, "Reviewer")) row["Reviewer"] = user.EmployeeID != "" ? user.EmployeeID : user.UserName;
                }
                var saved = InsertData.Instance.SaveTableData("PHRTLREVIEW", rows, ActionSave.Default, Token, ref message);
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
        /// The nine-box matrix: the employees matching ParamE (see TalentImplementation.Employees)
        /// placed by the scores ParamMA names as ScoreX and ScoreY (see Scores). data = Matrix, the nine
        /// quadrants with LevelX, LevelY and Count; Total placed; Unplaced, the employees lacking a score.
        /// </summary>
        public SolreraResult MatrixNB(Dictionary<string, object> ParamMA, Dictionary<string, object> ParamE)
        {
            return Run(db =>
            {
                int unplaced;
                var placed = Place(db, ParamMA, ParamE, out unplaced);
                var matrix = Enumerable.Range(1, 9).Select(q => Row(null, "Quadrant", q, "LevelX", (q - 1) % 3 + 1, "LevelY", (q - 1) / 3 + 1,
                    "Count", placed.Count(e => (int)e["Quadrant"] == q))).ToList();
                return Row(null, "Matrix", matrix, "Total", placed.Count, "Unplaced", unplaced);
            });
        }

        /// <summary>The employees of quadrant Quadrant (1-9) of the matrix MatrixNB makes, with their scores and levels.</summary>
        public SolreraResult GetDetailEmployeeQuadrant(Dictionary<string, object> ParamMA, Dictionary<string, object> ParamE, string Quadrant)
        {
            return Run(db =>
            {
                int unplaced;
                return Place(db, ParamMA, ParamE, out unplaced).Where(e => e["Quadrant"].ToString() == (Quadrant ?? "").Trim()).ToList();
            });
        }

        /// <summary>
        /// Places each employee that has both scores: on each axis level 1 below Low, 2 from Low
        /// below High, 3 from High (LowX, HighX, LowY, HighY of ParamMA); Quadrant = (LevelY - 1) * 3
        /// + LevelX, so 1 is low on both, 9 high on both.
        /// </summary>
        private static List<Dictionary<string, object>> Place(IDatabase db, Dictionary<string, object> ParamMA, Dictionary<string, object> ParamE, out int unplaced)
        {
            var ma = Row(ParamMA);
            var missing = new[] { "ScoreX", "ScoreY", "LowX", "HighX", "LowY", "HighY" }.Where(k => Blank(ma, k)).ToList();
            if (missing.Count > 0) throw new ArgumentException("ParamMA lacks " + string.Join(", ", missing) + ".");
            var x = Score(db, ma, ma["ScoreX"].ToString());
            var y = Score(db, ma, ma["ScoreY"].ToString());
            var employees = Employees(db, ParamE ?? Row(null), Today);
            var placed = employees.Where(e => x.ContainsKey(e["EmployeeID"].ToString()) && y.ContainsKey(e["EmployeeID"].ToString())).Select(e =>
            {
                decimal sx = x[e["EmployeeID"].ToString()], sy = y[e["EmployeeID"].ToString()];
                int lx = Level(sx, ma["LowX"], ma["HighX"]), ly = Level(sy, ma["LowY"], ma["HighY"]);
                return Row(e, "ScoreX", sx, "ScoreY", sy, "LevelX", lx, "LevelY", ly, "Quadrant", (ly - 1) * 3 + lx);
            }).ToList();
            unplaced = employees.Count - placed.Count;
            return placed;
        }

        private static int Level(decimal score, object low, object high)
        {
            return score < Num(low) ? 1 : score < Num(high) ? 2 : 3;
        }

        /// <summary>The latest value of the named score (see Scores) of each employee that has one.</summary>
        private static Dictionary<string, decimal> Score(IDatabase db, Dictionary<string, object> ma, string name)
        {
            string[] source;
            if (!Scores.TryGetValue(name, out source)) throw new ArgumentException("Unknown score " + name + "; known: " + string.Join(", ", Scores.Keys) + ".");
            var filter = source[0] == "PHRPA0029" ? Given(ma, "AppraisalType", "Period") : Row(null);
            return db.GetData(source[0], Where(filter)).Where(r => !(r[source[1]] is DBNull)).OrderBy(r => r[source[2]].ToString())
                .GroupBy(r => r["EmployeeID"].ToString()).ToDictionary(g => g.Key, g => Num(g.Last()[source[1]]));
        }

        /// <summary>The employee's PHRPA0004 rows by WageType and StartDate, Amount as a decimal in clear.</summary>
        private static List<Dictionary<string, object>> Salary(IDatabase db, string employee)
        {
            var setting = db.GetData("PHRPYCU0307", Where(Row(null, "PayrollParameter", "ENCRYPTPAYROLL"))).FirstOrDefault();
            bool encrypted = setting != null && setting["Value"].ToString() == "1";
            return db.GetData("PHRPA0004", Where(Row(null, "EmployeeID", employee))).OrderBy(r => r["WageType"].ToString()).ThenBy(r => r["StartDate"].ToString())
                .Select(r => Row(r, "Amount", Num(encrypted ? SQLUtil.SDE(r["Amount"].ToString(), "<payroll-encryption-key>") : r["Amount"]))).ToList();
        }

        private static List<Dictionary<string, object>> Appraisals(IDatabase db, string employee)
        {
            return db.GetData("PHRPA0048", Where(Row(null, "EmployeeID", employee)))
                .OrderByDescending(r => r["StartDate"].ToString()).ThenByDescending(r => Num(r["HeaderSequence"])).ToList();
        }

        /// <summary>The employee's assignment (PHRPA0002) valid today; an error when there is none.</summary>
        private static Dictionary<string, object> Assignment(IDatabase db, string employee)
        {
            var row = Valid(db, "PHRPA0002", Row(null, "EmployeeID", employee ?? ""), Today, Today).FirstOrDefault();
            if (row == null) throw new InvalidOperationException("Employee " + employee + " has no organisational assignment today.");
            return row;
        }

        private static object Description(IDatabase db, string objectClass, string objectID)
        {
            var row = Valid(db, "PHROM0001", Row(null, "ObjectClass", objectClass, "ObjectID", objectID), Today, Today).FirstOrDefault();
            return row == null ? "" : row["ObjectDescription"];
        }

        /// <summary>Runs job; data = its answer as JSON, errors into message.</summary>
        private static SolreraResult Run(Func<IDatabase, object> job)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                result.data = JSONHelper.objectToJson(job(DatabaseFactory.Create()));
                result.success = true;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
            }
            return result;
        }
    }
}

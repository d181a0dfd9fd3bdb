using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.AuthorizationObject;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using static SoldeVex.PriveBex.Business.PMS.Performance;

namespace SoldeVex.PriveBex.Business.Talent
{
    /// <summary>
    /// Talent management: how well an employee fits a job. A job requires qualifications at a level
    /// with a weight (PHROMQUAL, ObjectClass J); the employee holds each at the proficiency of the
    /// latest appraisal row rating it (PHRPA0051). Jobs' level, family, function and pay grade are
    /// in PHROMJOB. A MenuId whose SMENU row names an authorisation object limits the employees to
    /// those the user is granted (AuthObject).
    /// </summary>
    public class TalentImplementation
    {
        private static readonly TalentImplementation instance = new TalentImplementation();

        public static TalentImplementation Instance { get { return instance; } }

        /// <summary>The fit of the employee to the job: Items, Required, Met and Percentage (see Fit).</summary>
        public object TalentCalculation(string EmpID, string Job, string Token, string MenuId, ref SolreraResult result)
        {
            try
            {
                IDatabase db = DatabaseFactory.Create();
                UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                Check(Granted(db, MenuId), EmpID);
                var fit = Fit(RequiredOf(db, Job, Today), Held(db, EmpID));
                fit["EmployeeID"] = EmpID;
                fit["Job"] = Job;
                result.success = true;
                return fit;
            }
            catch (Exception ex)
            {
                result.message = Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The employees matching the filters (see Employees) that the user may see, ranked by their
        /// fit to Job, the best first: each its assignment with Percentage, Met and Required.
        /// </summary>
        public SolreraResult SuccesionPlanning(string Job, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeStatus, string EmployeeType, string EmployeeSubType, string PayrollGroup, string PayGradeFrom, string PayGradeTo, string Organization, string PayType, string PayArea, string PayClass,
                                               string JobEmployee, string JobLevel, string JobFamily, string JobFunction, string Token, string MenuId)
        {
            return Run(Token, MenuId, (db, granted) =>
            {
                var required = RequiredOf(db, Job, Today);
                var filter = Row(null, "CompanyID", CompanyID, "EmployeeArea", EmployeeArea, "EmployeeOffice", EmployeeOffice, "EmployeeStatus", EmployeeStatus,
                    "EmployeeType", EmployeeType, "EmployeeSubType", EmployeeSubType, "PayrollGroup", PayrollGroup, "PayGradeFrom", PayGradeFrom, "PayGradeTo", PayGradeTo,
                    "Organization", Organization, "PayType", PayType, "PayArea", PayArea, "PayClass", PayClass, "JobEmployee", JobEmployee,
                    "JobLevel", JobLevel, "JobFamily", JobFamily, "JobFunction", JobFunction);
                return Rank(Employees(db, filter, Today).Where(e => granted == null || granted.Contains(e["EmployeeID"].ToString()))
                    .Select(e => Ranked(e, Fit(required, Held(db, e["EmployeeID"].ToString())))), "EmployeeID");
            });
        }

        /// <summary>
        /// The jobs (PHROM0001 class J, Job if given) that require qualifications and whose PHROMJOB
        /// row matches the filters (grade from GradeFrom to GradeTo; no filter given: every job),
        /// ranked by the employee's fit, the best first: each Job, JobDescription, its PHROMJOB
        /// fields, Percentage, Met and Required.
        /// </summary>
        public SolreraResult CareerPlanning(string EmpID, string GradeFrom, string GradeTo, string PayrollType, string PayrollArea, string PayrollClass, string Job, string JobFamily, string JobLevel, string JobFunction, string Token, string MenuId)
        {
            return Run(Token, MenuId, (db, granted) =>
            {
                Check(granted, EmpID);
                var filter = Row(null, "PayrollType", PayrollType, "PayrollArea", PayrollArea, "PayrollClass", PayrollClass, "JobFamily", JobFamily, "JobLevel", JobLevel, "JobFunction", JobFunction);
                var match = Given(filter);
                bool filtered = match.Count > 0 || !string.IsNullOrEmpty(GradeFrom) || !string.IsNullOrEmpty(GradeTo);
                var attributes = Latest(Valid(db, "PHROMJOB", match, Today, Today)
                    .Where(r => InRange(r["PayrollGrade"], GradeFrom, GradeTo)), "ObjectID");
                var jobs = Latest(Valid(db, "PHROM0001", Given(Row(null, "ObjectClass", "J", "ObjectID", Job)), Today, Today), "ObjectID");
                var held = Held(db, EmpID);
                return Rank(jobs.Values.Where(j => !filtered || attributes.ContainsKey(j["ObjectID"].ToString()))
                    .Select(j => new { job = j, required = Valid(db, "PHROMQUAL", Row(null, "ObjectClass", "J", "ObjectID", j["ObjectID"]), Today, Today).ToList() })
                    .Where(j => j.required.Count > 0)
                    .Select(j =>
                    {
                        Dictionary<string, object> attribute;
                        attributes.TryGetValue(j.job["ObjectID"].ToString(), out attribute);
                        var row = Row(attribute, "Job", j.job["ObjectID"], "JobDescription", j.job["ObjectDescription"]);
                        row.Remove("ObjectID");
                        return Ranked(row, Fit(j.required, held));
                    }), "Job");
            });
        }

        internal static string Today { get { return DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now); } }

        /// <summary>
        /// Required qualifications against held ones. Each item: Qualification, its description,
        /// RequiredLevel, Weight, Proficiency (null when not held), Gap (proficiency less level),
        /// Score (proficiency / level in percent, at most 100; 100 when no level is asked) and Met
        /// (proficiency at least the level). Percentage = the scores weighted by Weight (equally when
        /// no weight is set), rounded to 2 places; Required and Met count the items.
        /// </summary>
        internal static Dictionary<string, object> Fit(List<Dictionary<string, object>> required, Dictionary<string, Dictionary<string, object>> held)
        {
            decimal weights = required.Sum(r => Num(r["Weight"]));
            var items = required.Select(r =>
            {
                Dictionary<string, object> rating;
                object proficiency = held.TryGetValue(r["Qualification"].ToString(), out rating) ? rating["Proficiency"] : null;
                decimal level = Num(r["RequiredLevel"]), reached = Num(proficiency);
                decimal score = level <= 0 ? 100 : Math.Min(100, Math.Round(reached / level * 100, 2));
                return Row(null, "Qualification", r["Qualification"], "QualificationDescription", r["QualificationDescription"], "RequiredLevel", level,
                    "Weight", Num(r["Weight"]), "Proficiency", proficiency is DBNull ? null : proficiency, "Gap", reached - level, "Score", score, "Met", reached >= level);
            }).ToList();
            decimal total = items.Sum(i => weights == 0 ? (decimal)i["Score"] / items.Count : (decimal)i["Score"] * (decimal)i["Weight"] / weights);
            return Row(null, "Items", items, "Required", items.Count, "Met", items.Count(i => (bool)i["Met"]), "Percentage", Math.Round(total, 2));
        }

        /// <summary>The qualifications the job requires on date; an error when it requires none.</summary>
        internal static List<Dictionary<string, object>> RequiredOf(IDatabase db, string job, string date)
        {
            var required = Valid(db, "PHROMQUAL", Row(null, "ObjectClass", "J", "ObjectID", job ?? ""), date, date).ToList();
            if (required.Count == 0) throw new InvalidOperationException("Job " + job + " requires no qualifications.");
            return required;
        }

        /// <summary>The employee's latest PHRPA0051 row (by EndDate, then HeaderSequence) of each qualification.</summary>
        internal static Dictionary<string, Dictionary<string, object>> Held(IDatabase db, string employee)
        {
            return db.GetData("PHRPA0051", Where(Row(null, "EmployeeID", employee ?? "")))
                .OrderBy(r => r["EndDate"].ToString()).ThenBy(r => Num(r["HeaderSequence"]))
                .GroupBy(r => r["Qualification"].ToString(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The employees whose assignment (PHRPA0002) valid on date matches the filter's non-blank
        /// entries: EmployeeID, CompanyID, EmployeeArea, EmployeeOffice, EmployeeStatus, EmployeeType,
        /// EmployeeSubType, PayrollGroup, Organization, JobEmployee (the job held); PayType, PayArea,
        /// PayClass and the grade from PayGradeFrom to PayGradeTo against the payroll settings
        /// (PHRPA0003); JobLevel, JobFamily, JobFunction against the held job's PHROMJOB row. Each
        /// its assignment with FullName and PayrollGrade, by EmployeeID.
        /// </summary>
        internal static List<Dictionary<string, object>> Employees(IDatabase db, Dictionary<string, object> filter, string date)
        {
            var f = Row(filter);
            Func<string, string> text = k => Value(f, k).ToString();
            var assigned = Latest(Valid(db, "PHRPA0002", Given(Row(f, "Job", text("JobEmployee")), "EmployeeID", "CompanyID", "EmployeeArea", "EmployeeOffice", "EmployeeStatus",
                "EmployeeType", "EmployeeSubType", "PayrollGroup", "Organization", "Job"), date, date), "EmployeeID");
            var payFilter = Given(Row(null, "PayrollType", text("PayType"), "PayrollArea", text("PayArea"), "PayrollClass", text("PayClass")));
            var pay = Latest(Valid(db, "PHRPA0003", payFilter, date, date).Where(r => InRange(r["PayrollGrade"], text("PayGradeFrom"), text("PayGradeTo"))), "EmployeeID");
            bool payFiltered = payFilter.Count > 0 || text("PayGradeFrom") != "" || text("PayGradeTo") != "";
            var jobFilter = Given(f, "JobLevel", "JobFamily", "JobFunction");
            var jobs = jobFilter.Count == 0 ? null : new HashSet<string>(Valid(db, "PHROMJOB", jobFilter, date, date).Select(r => r["ObjectID"].ToString()), StringComparer.OrdinalIgnoreCase);
            var names = Latest(Valid(db, "PHRPA0001", Row(null), date, date), "EmployeeID");
            return assigned.Values
                .Where(a => (!payFiltered || pay.ContainsKey(a["EmployeeID"].ToString())) && (jobs == null || jobs.Contains(a["Job"].ToString())))
                .Select(a =>
                {
                    Dictionary<string, object> name, payroll;
                    names.TryGetValue(a["EmployeeID"].ToString(), out name);
                    pay.TryGetValue(a["EmployeeID"].ToString(), out payroll);
                    return Row(a, "FullName", name == null ? "" : name["FullName"], "PayrollGrade", payroll == null ? "" : payroll["PayrollGrade"]);
                }).OrderBy(a => a["EmployeeID"].ToString()).ToList();
        }

        /// <summary>
        /// The employees the user of the job (UserData.Current) is granted through the menu, or null
        /// (all) when the menu names no authorisation object.
        /// </summary>
        internal static List<string> Granted(IDatabase db, string menuId)
        {
            var menu = db.GetData("SMENU", Where(Row(null, "MenuId", menuId ?? ""))).FirstOrDefault();
            if (menu == null || menu["AuthorizationObject"].ToString() == "") return null;
            return new AuthObject().ListEmpIDAuth(menuId, UserData.Current.LangId).First()["EmployeeID"].ToString()
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
        }

        private static void Check(List<string> granted, string employee)
        {
            if (granted != null && !granted.Contains(employee))
                throw new UnauthorizedAccessException("You are not authorised for employee " + employee + ".");
        }

        /// <summary>Finds the user by Token and the employees granted by MenuId, runs job; data = its rows as JSON.</summary>
        private static SolreraResult Run(string Token, string MenuId, Func<IDatabase, List<string>, List<Dictionary<string, object>>> job)
        {
            SolreraResult result = new SolreraResult();
            try
            {
                IDatabase db = DatabaseFactory.Create();
                UserData.GetByToken((Token ?? "").Replace(" ", "+"));
                var rows = job(db, Granted(db, MenuId));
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

        private static Dictionary<string, object> Ranked(Dictionary<string, object> row, Dictionary<string, object> fit)
        {
            return Row(row, "Percentage", fit["Percentage"], "Met", fit["Met"], "Required", fit["Required"]);
        }

        private static List<Dictionary<string, object>> Rank(IEnumerable<Dictionary<string, object>> rows, string key)
        {
            return rows.OrderByDescending(r => (decimal)r["Percentage"]).ThenBy(r => r[key].ToString()).ToList();
        }

        /// <summary>The first row (Valid gives the latest first) of each value of key.</summary>
        internal static Dictionary<string, Dictionary<string, object>> Latest(IEnumerable<Dictionary<string, object>> rows, string key)
        {
            return rows.GroupBy(r => r[key].ToString(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The non-blank entries of row (of the fields named, or all).</summary>
        internal static Dictionary<string, object> Given(Dictionary<string, object> row, params string[] fields)
        {
            return Row(null, row.Where(p => (fields.Length == 0 || fields.Contains(p.Key, StringComparer.OrdinalIgnoreCase)) && !Blank(row, p.Key))
                .SelectMany(p => new[] { p.Key, p.Value }).ToArray());
        }

        private static bool InRange(object value, string from, string to)
        {
            string v = value.ToString();
            return (string.IsNullOrEmpty(from) || string.CompareOrdinal(v, from) >= 0) && (string.IsNullOrEmpty(to) || string.CompareOrdinal(v, to) <= 0);
        }
    }
}

/*
 * Seeds budget master data, calls the budget web methods of Budget, BudgetDemo and MPP against the
 * database, and reads the stored PHRBU0001, PHRBU0002 or PHRBU0003 rows back to check them. Master
 * must run first: it creates the shared company, employee group, wage type and cost center, and
 * returns the prefix u that every later helper and query builds its keys from. Employee and
 * Scenario then add employees and calculation lines under that prefix. Param builds the JSON that
 * calculatebudget and SaveAdjusted both take. Rows, Values and Single turn the results into values
 * that one Assert.Equal can compare.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Web.Api.V._1;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    public class BudgetTests
    {
        /// <summary>
        /// Start and end pair for master rows that must stay valid over every period the tests
        /// query.
        /// </summary>
        private const string D = "'20000101','99991231'";
        private const string Rel = "INSERT INTO PHROM0002 (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate, EndDate) VALUES ";

        /// <summary>
        /// Builds one value tuple for the Rel insert. The third column and the start date are
        /// fixed, so only the end date varies, which lets a test expire a relationship before the
        /// query date.
        /// </summary>
        private static string R(string id, string cls, string dir, string relClass, string rel, string end = "99991231")
        {
            return $"('{id}','{cls}','001','{dir}','{relClass}','{rel}','20000101','{end}')";
        }

        /// <summary>Company, employee group (grades 05-06), wage type u+W kept in PHRPA0004, cost center u+CC in a group.</summary>
        private static string Master(string valuation = "D")
        {
            // Every key below is u plus a suffix (C, G, W, CC, CG), so tests can address these
            // rows again from u alone.
            string u = TestDb.Unique("B");
            // The valuation argument becomes the wage type's Valuation; the tariff test passes I1
            // and pairs it with a PHRPYCU0303 amount.
            TestDb.Sql($@"INSERT INTO PCMEPCOMPID VALUES ('{u}C',{D},'Co');
INSERT INTO PHRBUEMPGROUP (EmployeeGroup, StartDate, EndDate, PayrollGradeStart, PayrollGradeEnd) VALUES ('{u}G',{D},'05','06');
INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, Valuation) VALUES ('{u}W',{D},'{valuation}');
INSERT INTO PCMEPMDCONSUB VALUES ('PHRPA0004','{u}W');
INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, ObjectDescription) VALUES ('{u}CC','CC',{D},'CC'),('{u}CG','CG',{D},'CG');
{Rel}{R(u + "CC", "CC", "B", "CG", u + "CG")}");
            return u;
        }

        /// <summary>
        /// assigned ends the PHRPA0002 row that ties the employee to company and cost center, paid
        /// ends the PHRPA0004 amount row, and grade sets the PHRPA0003 payroll grade. The defaults
        /// keep all three open, and grade 05 lies inside group G's 05-06 band.
        /// </summary>
        private static void Employee(string u, string id, string amount, string assigned = "99991231", string paid = "99991231", string grade = "05")
        {
            TestDb.Sql($@"INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('{u}{id}',{D},'{id}');
INSERT INTO PHRPA0002 (EmployeeID, StartDate, EndDate, EmployeeStatus, CompanyID, CostCenter) VALUES ('{u}{id}','20000101','{assigned}','01','{u}C','{u}CC');
INSERT INTO PHRPA0003 (EmployeeID, StartDate, EndDate, PayrollGrade) VALUES ('{u}{id}',{D},'{grade}');
INSERT INTO PHRPA0004 (EmployeeID, WageType, StartDate, EndDate, Amount) VALUES ('{u}{id}','{u}W','20000101','{paid}','{amount}')");
        }

        /// <summary>
        /// Adds one calculation line to scenario u+S over a one-year period. group picks the
        /// employee group suffix (G from Master, H in one test), and pct, amount and tariff fill
        /// PercentageIncrease, AmountIncrease and NewTariff. Repeated calls add several lines to
        /// the same scenario.
        /// </summary>
        private static void Scenario(string u, string type, string wageType, int pct = 0, int amount = 0, int tariff = 0, string group = "G")
        {
            TestDb.Sql($"INSERT INTO PHRBUCALPARAM (Scenario, StartDate, EndDate, CostObjectType, CompanyID, EmployeeGroup, WageType, PercentageIncrease, AmountIncrease, NewTariff) VALUES ('{u}S','20250101','20251231','{type}','{u}C','{u}{group}','{wageType}',{pct},{amount},{tariff})");
        }

        /// <summary>
        /// CostObjectID1 and CostObjectID2 name one object or a from/to range; start lets a test
        /// move the period start so the period no longer spans one year.
        /// </summary>
        private static string Param(string u, string type, string id1, string id2 = "", string start = "20250101")
        {
            return JsonConvert.SerializeObject(new { Scenario = u + "S", StartDate = start, EndDate = "20251231", ObjectType = type, CostObjectID1 = id1, CostObjectID2 = id2 });
        }

        private static List<Dictionary<string, object>> Rows(string table, string u)
        {
            // Ordering by CostObjectID, then WageType, keeps row indexes stable for assertions
            // that pick rows[0] or compare whole sequences.
            return TestDb.Sql($"SELECT * FROM {table} WHERE Scenario = '{u}S' ORDER BY CostObjectID, WageType");
        }

        private static object[] Values(Dictionary<string, object> row, params string[] columns)
        {
            // Projects the named columns in order so a whole row can be checked with one
            // Assert.Equal; an absent column throws KeyNotFoundException.
            return columns.Select(c => row[c]).ToArray();
        }

        private static Dictionary<string, string> Single(SolreraResult result)
        {
            // Fails the test before parsing when the call did not succeed; Single then also fails
            // unless exactly one row came back.
            Assert.True(result.success);
            return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>((string)result.data).Single();
        }

        [Fact]
        public void MPPHeadCountAndVacant_CoverTheUnitsBelowValidOnTheDate()
        {
            string u = TestDb.Unique("M");
            // O2 and O9 sit below O1, and O3 below O2, but O9's link ends before the query date.
            // P1 on O1 holds E1 and links to job J1, P3 on O3 lost E3 before the query date, and
            // P9 hangs on the expired O9.
            TestDb.Sql(Rel + string.Join(",", R(u + "O2", "O", "B", "O", u + "O1"), R(u + "O3", "O", "B", "O", u + "O2"), R(u + "O9", "O", "B", "O", u + "O1", "20201231"),
                R(u + "O1", "O", "A", "P", u + "P1"), R(u + "O3", "O", "A", "P", u + "P3"), R(u + "O9", "O", "A", "P", u + "P9"),
                R(u + "P1", "P", "A", "E", u + "E1"), R(u + "P3", "P", "A", "E", u + "E3", "20231231"), R(u + "P1", "P", "B", "J", u + "J1"))
                + $"; INSERT INTO PHRPA0001 (EmployeeID, StartDate, EndDate, FullName) VALUES ('{u}E1',{D},'Ann')");

            // The headcount of O1 returns only the filled P1 row, with its job, its holder and the
            // name from PHRPA0001; the MPP class must return the same position.
            var filled = Single(new Budget().MPPHeadCount("20240101", "O", u + "O1"));
            Assert.Equal(new[] { u + "O1", u + "J1", u + "P1", u + "E1", "Ann" }, new[] { filled["Organization"], filled["Job"], filled["Position"], filled["EmployeeID"], filled["EmployeeName"] });
            Assert.Equal(u + "P1", Single(new MPP().MPPHeadCount("20240101", "O", u + "O1"))["Position"]);
            // Vacancies come only from units reached through valid links: P3 under O3, two levels
            // down, is empty, and P9 is left out because O9's link has expired.
            Assert.Equal(u + "O3", Single(new Budget().MPPVacant("20240101", "O", u + "O1"))["Organization"]);
            Assert.Equal(u + "P3", Single(new MPP().MPPVacant("20240101", "O", u + "O1"))["Position"]);
        }

        [Fact]
        public void MPPSaveFollowUp_CreatesTheNumberedVacanciesBelowTheUnit()
        {
            // SaveFollowUp has no web method: it is called on the business class.
            string u = TestDb.Unique("M");
            // INSERT IGNORE keeps any existing numbering row for PHROM0001 so new position IDs can
            // be drawn; job J carries the description Clerk that the positions are named from.
            TestDb.Sql($"INSERT IGNORE INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PHROM0001','ObjectID','00000000'); INSERT INTO PHROM0001 (ObjectID, ObjectClass, StartDate, EndDate, ObjectDescription) VALUES ('{u}J','J',{D},'Clerk')");
            // Quantity 2 asks for two positions of job J under unit O.
            var row = new Dictionary<string, object> { { "Organization", u + "O" }, { "Job", u + "J" }, { "Quantity", "2" }, { "StartDate", "20250101" }, { "EndDate", "99991231" } };
            Assert.True(new Business.Budget.MPP().SaveFollowUp(new List<Dictionary<string, object>> { row }, AuthenticationTests.Login()).success);

            // The vacancy list is read through the web class to find the new positions, which also
            // shows they were created empty and below O.
            var vacant = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>((string)new Budget().MPPVacant("20250601", "O", u + "O").data);
            var made = vacant.Select(v => TestDb.Sql($"SELECT ObjectDescription, InitParentObject FROM PHROM0001 WHERE ObjectClass = 'P' AND ObjectID = '{v["Position"]}'").Single());
            // Both positions are named after the job plus a running number, Clerk1 and Clerk2,
            // each with O as InitParentObject; sorting by description fixes the order.
            Assert.Equal(new object[] { "Clerk1", u + "O", "Clerk2", u + "O" }, made.OrderBy(r => r["ObjectDescription"]).SelectMany(r => Values(r, "ObjectDescription", "InitParentObject")));
        }

        [Fact]
        public void CalculateBudget_CostCenter_SumsItsEmployeesAssignedOnTheDayBefore_BudgetDemoToo()
        {
            string u = Master();
            // E1's amount has decimals and E2's has none, so both forms must parse.
            Employee(u, "E1", "1000.00");
            Employee(u, "E2", "2000");
            // E3's cost center assignment ends two days before the scenario starts, which is
            // earlier than the day before, so E3 is not counted.
            Employee(u, "E3", "4000", assigned: "20241230");
            Scenario(u, "CC", u + "W", pct: 10);
            // Trace: the base is 1000 + 2000 = 3000; +10 % gives 3300 for each month; 12 × 3300 =
            // 39600 as TotalAmount. TotalAdjustment starts equal to TotalAmount, and CreateBy
            // takes the user argument.
            Assert.True(new Budget().calculatebudget(Param(u, "CC", u + "CC"), "tester").success);
            Assert.Equal(new object[] { u + "CC", u + "CC", u + "C", u + "G", "tester", 3000m, 3300m, 3300m, 39600m, 39600m },
                Values(Rows("PHRBU0002", u).Single(), "CostObjectID", "CostCenter", "CompanyID", "EmployeeGroup", "CreateBy", "AmountBase", "Month01", "Month12", "TotalAmount", "TotalAdjustment"));
            // BudgetDemo takes no user: its run replaces the single row, so Single still holds,
            // and leaves CreateBy empty.
            Assert.True(new BudgetDemo().calculatebudget(Param(u, "CC", u + "CC")).success);
            Assert.Equal(new object[] { 3300m, "" }, Values(Rows("PHRBU0002", u).Single(), "Month01", "CreateBy"));
        }

        [Fact]
        public void CalculateBudget_Position_BudgetsTheMiddleOfItsSalaryBand()
        {
            string u = Master();
            // Wage type 1000 gets a valuation row; the position's PHROM0014 row gives
            // MinimumSalary 4000 and MiddleSalary 5000.
            TestDb.Sql($@"INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, Valuation) VALUES ('1000',{D},'D');
INSERT INTO PHROM0014 (ObjectID, ObjectClass, StartDate, EndDate, MinimumSalary, MiddleSalary) VALUES ('{u}P','P',{D},4000,5000)");
            Scenario(u, "P", "1000", amount: 500);
            Assert.True(new Budget().calculatebudget(Param(u, "P", u + "P"), "tester").success);
            // Trace: the middle salary 5000 is the base; +500 gives 5500 for Month06, as for every
            // month; 12 × 5500 = 66000.
            Assert.Equal(new object[] { "P", 5000m, 500m, 5500m, 66000m }, Values(Rows("PHRBU0003", u).Single(), "CostObjectType", "AmountBase", "AmountIncrease", "Month06", "TotalAmount"));
        }

        [Fact]
        public void CalculateBudget_OtherTypesBudgetEmployeesValidOnTheDates_OrganizationNothing_ErrorsFail()
        {
            string u = Master();
            // E2's wage amount ended years before the scenario, and E3's assignment ends before
            // the scenario starts; only E1 stays fully valid.
            Employee(u, "E1", "1000");
            Employee(u, "E2", "1000", paid: "20200101");
            Employee(u, "E3", "1000", assigned: "20240101");
            Scenario(u, "E", u + "W", pct: 10, amount: 50);
            Scenario(u, "O", u + "W", pct: 10);

            // The range E1 to E3 selects by ID. E1 gives 1000 × 1.10 + 50 = 1150, E2 still gets a
            // row with base and increases of 0, and E3 gets no row.
            Assert.True(new Budget().calculatebudget(Param(u, "E", u + "E1", u + "E3"), "tester").success);
            var rows = Rows("PHRBU0001", u);
            Assert.Equal(2, rows.Count);
            Assert.Equal(new object[] { u + "E1", 1000m, 10m, 50m, 1150m }, Values(rows[0], "CostObjectID", "AmountBase", "PercentageIncrease", "AmountIncrease", "Month01"));
            Assert.Equal(new object[] { u + "E2", 0m, 0m, 0m }, Values(rows[1], "CostObjectID", "AmountBase", "PercentageIncrease", "Month01"));

            // An organization run writes no rows to any of the three tables, so the count stays at
            // E's two rows.
            Assert.True(new Budget().calculatebudget(Param(u, "O", u + "O"), "tester").success);
            Assert.Equal(2, Rows("PHRBU0001", u).Count + Rows("PHRBU0002", u).Count + Rows("PHRBU0003", u).Count);

            // Moving the start by one day makes the period shorter than a year, and the call fails
            // with that message.
            var period = new Budget().calculatebudget(Param(u, "E", u + "E1", start: "20250102"), "tester");
            Assert.False(period.success);
            Assert.StartsWith("Budgeting Period specified is not 1 year", period.message.text);
        }

        [Fact]
        public void CalculateBudget_EachScenarioLineChoosesFromAllEmployees()
        {
            string u = Master();
            // Group H covers grades 07-08, so E2's grade 07 matches only the second scenario line.
            TestDb.Sql($"INSERT INTO PHRBUEMPGROUP (EmployeeGroup, StartDate, EndDate, PayrollGradeStart, PayrollGradeEnd) VALUES ('{u}H',{D},'07','08')");
            Employee(u, "E1", "1000");
            Employee(u, "E2", "2000", grade: "07");
            Scenario(u, "E", u + "W", pct: 10);
            Scenario(u, "E", u + "W", pct: 20, group: "H");
            // Each line picks its employees from the whole range by group: E1 (grade 05, group G)
            // gets 1000 × 1.10 = 1100, and E2 (grade 07, group H) gets 2000 × 1.20 = 2400.
            Assert.True(new Budget().calculatebudget(Param(u, "E", u + "E1", u + "E2"), "tester").success);
            Assert.Equal(new[] { 1100m, 2400m }, Rows("PHRBU0001", u).Select(r => (decimal)r["Month01"]));
        }

        [Fact]
        public void CalculateBudget_TariffMode_ReadsTheConstantOrThePayScaleOfTheGroupGrades()
        {
            string u = Master("I1");
            // Wage type W, valued I1, reads its constant 700 from PHRPYCU0303. V, valued I2, reads
            // PHRPYCU0304 pay scale rows: one for grades 01-03 worth 100 and one for grades 05-06
            // worth 900.
            TestDb.Sql($@"INSERT INTO PHRPYCU0300 (WageTypeDefinition, StartDate, EndDate, Valuation) VALUES ('{u}V',{D},'I2');
INSERT INTO PHRPYCU0303 (WageType, StartDate, EndDate, IsActive, Amount) VALUES ('{u}W',{D},'1',700);
INSERT INTO PHRPYCU0304 (WageType, PayrollType, PayrollArea, PayrollClass, PayrollGrade, StartDate, EndDate, PayrollGradeFrom, PayrollGradeTo, IsActive, Amount)
VALUES ('{u}V','*','*','*','01',{D},'01','03','1',100), ('{u}V','*','*','*','05',{D},'05','06','1',900)");
            Employee(u, "E1", "1000");
            Scenario(u, "E", u + "W", pct: 10, tariff: 1);
            Scenario(u, "E", u + "V", tariff: 1);
            Scenario(u, "P", u + "W", amount: 500, tariff: 1);
            // Rows sort V before W. V takes 900 from the pay scale row whose grades match group
            // G's 05-06 band, not 100. W takes the constant 700. In both the month equals the
            // base, so the 10 % on W's line is not added.
            Assert.True(new Budget().calculatebudget(Param(u, "E", u + "E1"), "tester").success);
            Assert.Equal(new[] { 900m, 900m, 700m, 700m }, Rows("PHRBU0001", u).SelectMany(r => new[] { (decimal)r["AmountBase"], (decimal)r["Month01"] }));
            // For a position, the tariff line gives base 700 and AmountIncrease 0, although the
            // line sets 500.
            Assert.True(new Budget().calculatebudget(Param(u, "P", u + "P"), "tester").success);
            Assert.Equal(new object[] { 700m, 0m, 700m }, Values(Rows("PHRBU0003", u).Single(), "AmountBase", "AmountIncrease", "Month01"));
        }

        [Fact]
        public void SaveAdjusted_ReplacesTheRowsAndTotalsTheAdjustments_BudgetDemoToo()
        {
            string u = TestDb.Unique("B");
            // A row with wage type OLD already exists for the same scenario and cost center, which
            // shows that the save replaces it.
            TestDb.Sql($"INSERT INTO PHRBU0002 (Scenario, StartDate, EndDate, CostObjectType, CostObjectID, WageType) VALUES ('{u}S','20250101','20251231','CC','{u}CC','OLD')");
            var row = new Dictionary<string, object> { { "Scenario", u + "S" }, { "StartDate", "20250101" }, { "EndDate", "20251231" }, { "CostObjectType", "CC" }, { "CostObjectID", u + "CC" }, { "WageType", u + "W" }, { "TotalAmount", "5000" } };
            // Months 01-11 carry 100 and month 12 is empty, which counts as zero: 11 × 100 = 1100.
            for (int m = 1; m <= 12; m++) row["Adjustment" + m.ToString("00")] = m == 12 ? "" : "100";
            string data = JsonConvert.SerializeObject(new[] { row });

            // An empty CostObjectID1 in Param is enough here; ChangeBy takes the user, and
            // TotalAmount takes the posted 5000.
            Assert.True(new Budget().SaveAdjusted(Param(u, "CC", ""), data, "adjuster").success);
            Assert.Equal(new object[] { u + "W", "adjuster", 5000m, 1100m }, Values(Rows("PHRBU0002", u).Single(), "WageType", "ChangeBy", "TotalAmount", "TotalAdjustment"));
            // The demo save replaces the row again but leaves ChangeBy empty.
            Assert.True(new BudgetDemo().SaveAdjusted(Param(u, "CC", ""), data).success);
            Assert.Equal(new object[] { "", 1100m }, Values(Rows("PHRBU0002", u).Single(), "ChangeBy", "TotalAdjustment"));

            // A row that cannot be stored fails the save and leaves the saved rows as they were.
            row["Adjustment01"] = "10%";
            Assert.False(new Budget().SaveAdjusted(Param(u, "CC", ""), JsonConvert.SerializeObject(new[] { row }), "adjuster").success);
            Assert.Equal(new object[] { "", 1100m }, Values(Rows("PHRBU0002", u).Single(), "ChangeBy", "TotalAdjustment"));
            // A row with only a wage type cannot be stored, so the demo save fails too.
            Assert.False(new BudgetDemo().SaveAdjusted(Param(u, "CC", ""), "[{\"WageType\":\"W\"}]").success);
        }
    }
}

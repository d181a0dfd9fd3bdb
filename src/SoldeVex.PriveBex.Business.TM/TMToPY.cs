/*
 * Moves time data into payroll transactions, and can undo or confirm such moves.
 * Get_View_MD_to_Payroll collects the rows of the three time tables in Sources that no transfer
 * has taken yet. It maps each row to a wage type and sums them per employee and wage type. Given
 * an execution date, it writes them through the private Write overload, which takes the next
 * number from the numbering table and stamps it on both the payroll rows and the time rows.
 * Execute drives that write with the current time for Get_Execute_MD_To_Payroll and SaveToPayroll,
 * while DeleteRecordMdToPayroll clears the stamp and UpdateMDToPayroll marks stamped rows as
 * transferred. The lang field, read from the token's user, sets the language of messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using static SoldeVex.PriveBex.Business.TM.TimeManagement;

namespace SoldeVex.PriveBex.Business.TM
{
    /// <summary>
    /// Time data to payroll: the overtime (PHRPA2005), absences (PHRPA2001) and allowances
    /// (PHRPA2010) starting from FromDate to ToDate of the employees matching the filters on ToDate
    /// go to the payroll transactions (PHRPA0015) as the wage type PTMTOPYWAGETYPE gives their time
    /// type: one row per employee and wage type, dated PayrollDate (blank: ToDate), Number the
    /// summed units and Amount the units times the wage type's Rate. A transfer gets a
    /// TransactionID, which its PHRPA0015 rows and the time rows it took carry. Variant is not used.
    /// </summary>
    public class TMToPY
    {
        /// <summary>
        /// Each row pairs a time table with the column holding its time type; index s into this
        /// array is shared by TimeRows, Set and both Write methods, so the type column of table s
        /// is always Sources[s, 1].
        /// </summary>
        private static readonly string[,] Sources = { { "PHRPA2005", "OvertimeType" }, { "PHRPA2001", "AbsenceType" }, { "PHRPA2010", "AllowanceType" } };

        /// <summary>
        /// Stays "EN" until a method reads the token's user; Get_View_MD_to_Payroll never sets it,
        /// so called alone it uses whatever an earlier call on this instance left.
        /// </summary>
        private string lang = "EN";

        /// <summary>
        /// Undoes the transfers that took time rows of the period and filters: deletes their
        /// PHRPA0015 rows of those employees and frees the time rows they took.
        /// </summary>
        public void DeleteRecordMdToPayroll(string FromDate, string ToDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollDate, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType, string Variant, string Token, ref string message)
        {
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                // Spaces are turned back into plus signs before the lookup; a failed lookup lands
                // in the catch below and becomes the message.
                lang = UserData.GetByToken(Token.Replace(" ", "+")).LangId;
                var employees = Employees(ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType);
                // Only stamped rows count; Distinct uses the anonymous type's value equality, so
                // many time rows of one employee and transfer give one pair.
                var transfers = TimeRows(db, FromDate, ToDate, employees).Where(r => !(r["TransactionID"] is DBNull))
                    .Select(r => new { Employee = r["EmployeeID"].ToString(), Id = r["TransactionID"] }).Distinct().ToList();
                // Index 0 holds the payroll rows to delete and index s + 1 the rows of source s,
                // matching the loop below.
                var tables = new List<SolreraDataTable> { Table(db, "PHRPA0015") };
                for (int s = 0; s < Sources.GetLength(0); s++) tables.Add(Table(db, Sources[s, 0]));
                foreach (var transfer in transfers)
                {
                    // The filter is employee and transfer only, not the period, so every row of
                    // that transfer for that employee is deleted or freed, including rows outside
                    // FromDate to ToDate.
                    var where = Where("EmployeeID", transfer.Employee, "TransactionID", transfer.Id);
                    tables[0].DeleteDataRows.AddRange(db.GetData("PHRPA0015", where));
                    for (int s = 0; s < Sources.GetLength(0); s++)
                        tables[s + 1].UpdateDataRows.AddRange(db.GetData(Sources[s, 0], where).Select(r => Set(r, s, DBNull.Value, DBNull.Value, DBNull.Value)));
                }
                // The deletes and the updates of all four tables go through one transaction.
                Write(db, tables);
            }
            catch (Exception ex)
            {
                // Errors reach the caller only through message, preferring the inner exception's
                // text.
                message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }
        }

        public void Get_Execute_MD_To_Payroll(string FromDate, string ToDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollDate, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType, string Variant, string Token, ref string message)
        {
            // The transfer number that Execute sets stays local and is not returned.
            long TransacID = 0;
            Execute(FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, Token, ref message, ref TransacID);
        }

        /// <summary>Marks the time rows of the period and filters that a transfer took as transferred today.</summary>
        public void UpdateMDToPayroll(string FromDate, string ToDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollDate, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType, string Token, ref string message)
        {
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                lang = UserData.GetByToken(Token.Replace(" ", "+")).LangId;
                var employees = Employees(ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType);
                string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
                // Rows already marked "1" are skipped, so their earlier TransferDate stays; rows
                // without a TransactionID are never marked.
                var taken = TimeRows(db, FromDate, ToDate, employees).Where(r => !(r["TransactionID"] is DBNull) && r["Transferred"].ToString() != "1").ToList();
                var tables = new List<SolreraDataTable>();
                for (int s = 0; s < Sources.GetLength(0); s++)
                {
                    var table = Table(db, Sources[s, 0]);
                    // Set always writes TransactionID, so the row's own value is passed back
                    // unchanged; AddRange evaluates now, with the current s.
                    table.UpdateDataRows.AddRange(taken.Where(r => (string)r["SourceTable"] == Sources[s, 0]).Select(r => Set(r, s, r["TransactionID"], "1", today)));
                    tables.Add(table);
                }
                Write(db, tables);
            }
            catch (Exception ex)
            {
                message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }
        }

        /// <summary>
        /// The payroll transaction rows the time rows of the period and filters not yet taken by a
        /// transfer make. With ExecDate (and ExecTime) they are written as a new transfer, whose
        /// number TransacID gets. A time type without a wage type stops it with a message.
        /// </summary>
        public ArrayList Get_View_MD_to_Payroll(string ExecDate, string ExecTime, string FromDate, string ToDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollDate, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType, string Variant, ref string message, ref long TransacID)
        {
            var result = new ArrayList();
            var db = (DatabaseBase)DatabaseFactory.Create();
            try
            {
                // A blank payroll date falls back to ToDate, and this one date becomes both
                // StartDate and EndDate of every payroll row.
                string payDate = string.IsNullOrWhiteSpace(PayrollDate) ? ToDate : PayrollDate;
                var employees = Employees(ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType);
                // Only untaken rows are used, so running again after a transfer does not count the
                // same time twice.
                var open = TimeRows(db, FromDate, ToDate, employees).Where(r => r["TransactionID"] is DBNull).ToList();
                // The key is the source table, a slash and the time type, compared without case;
                // duplicate keys make ToDictionary throw, which ends in the catch with a message
                // and an empty result.
                var wageTypes = db.GetData("PTMTOPYWAGETYPE", new List<WhereClause>())
                    .ToDictionary(w => w["SourceTable"] + "/" + w["TimeType"], StringComparer.OrdinalIgnoreCase);
                // All unmapped keys are gathered first, so one message lists each of them once,
                // and nothing is written.
                var missing = open.Select(r => (string)r["SourceTable"] + "/" + r["TimeType"]).Where(k => !wageTypes.ContainsKey(k)).Distinct().ToList();
                if (missing.Count > 0)
                {
                    message = GetMessage.GetMessageWithParam("TM0004", lang, string.Join(", ", missing)).text;
                    return result;
                }
                // Time types mapped to the same wage type fold into one row. Example: 2.5 overtime
                // units at rate 20 and 1.5 units at rate 30 give Number 4.0 and Amount 50 + 45 =
                // 95. Rounding is applied once, to the sum, and decimal Math.Round sends midpoints
                // to even, so 0.125 becomes 0.12. Rate and Number are unboxed as decimal, so any
                // other stored type throws. Ordinal ordering keeps the output order independent of
                // culture.
                var pay = open.GroupBy(r => new { Employee = r["EmployeeID"].ToString(), Wage = wageTypes[r["SourceTable"] + "/" + r["TimeType"]]["WageType"].ToString() })
                    .OrderBy(g => g.Key.Employee, StringComparer.Ordinal).ThenBy(g => g.Key.Wage, StringComparer.Ordinal)
                    .Select(g => new Dictionary<string, object>
                    {
                        { "EmployeeID", g.Key.Employee }, { "WageType", g.Key.Wage }, { "StartDate", payDate }, { "EndDate", payDate },
                        { "Number", g.Sum(r => Units(r)) },
                        { "Amount", Math.Round(g.Sum(r => Units(r) * (decimal)wageTypes[r["SourceTable"] + "/" + r["TimeType"]]["Rate"]), 2) }
                    }).ToList();
                // Without ExecDate this is only a preview; an empty pay list writes nothing and
                // takes no number.
                if (!string.IsNullOrWhiteSpace(ExecDate) && pay.Count > 0)
                {
                    db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    // ExecDate + ExecTime form the stamp written as CreateDate and ChangeDate.
                    TransacID = Write(db, ExecDate + ExecTime, pay, open);
                    db.Database.CommitTransaction();
                }
                result.AddRange(pay);
            }
            catch (Exception ex)
            {
                message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                // On any failure the caller gets an empty list and the message, even when rows
                // were already built.
                result.Clear();
            }
            finally
            {
                // Runs on every path, including the early return for missing wage types and runs
                // where no transaction was begun.
                db.Database.CloseTransaction();
            }
            return result;
        }

        /// <summary>Writes the transfer as Get_Execute_MD_To_Payroll; data is the transaction id.</summary>
        public void SaveToPayroll(string FromDate, string ToDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollDate, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType, string Variant, string Token, ref long TransacID, ref SolreraResult result)
        {
            string message = "";
            Execute(FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, Token, ref message, ref TransacID);
            // Execute also turns "nothing to transfer" into a message, so that case counts as a
            // failure here.
            result.success = message == "";
            if (result.success) result.data = TransacID.ToString(CultureInfo.InvariantCulture);
            else result.message = new SolreraMessage { type = MessageType.Error, text = message };
        }

        /// <summary>Writes the transfer of the period for the token's user now; nothing to transfer is a message.</summary>
        private void Execute(string FromDate, string ToDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollDate, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType, string Variant, string Token, ref string message, ref long TransacID)
        {
            try
            {
                // When the token cannot be resolved, message is set and nothing is read or
                // written.
                lang = UserData.GetByToken(Token.Replace(" ", "+")).LangId;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return;
            }
            // The 14-character stamp is split into its first eight characters as ExecDate and the
            // rest as ExecTime; a non-blank ExecDate makes Get_View_MD_to_Payroll write.
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            var rows = Get_View_MD_to_Payroll(now.Substring(0, 8), now.Substring(8), FromDate, ToDate, CompanyID, EmployeeArea, EmployeeOffice, EmployeeType, EmployeeSubType, EmployeeStatus, EmployeeIDFrom, EmployeeIDTo, PayrollDate, PayrollGroup, PayrollType, PayrollArea, PayrollClass, PayrollGrade, WorkScheduleType, Variant, ref message, ref TransacID);
            // An empty result with no message means no open rows matched; TM0005 then names the
            // period.
            if (message == "" && rows.Count == 0) message = GetMessage.GetMessageWithParam("TM0005", lang, FromDate + " - " + ToDate).text;
        }

        /// <summary>
        /// Inside the open transaction: takes the next transfer number, adds the payroll rows under
        /// it (each after the last Sequence of its employee, wage type and date) and stamps it on the
        /// time rows.
        /// </summary>
        private static long Write(DatabaseBase db, string stamp, List<Dictionary<string, object>> pay, List<Dictionary<string, object>> time)
        {
            // Without a current user, CreateBy and ChangeBy are left blank.
            string user = UserData.Current == null ? "" : UserData.Current.UserName;
            var number = Where("TableName", "PTMTOPY", "FieldName", "TransactionID");
            // First throws when the numbering row is missing; the exception reaches the caller's
            // catch before any commit.
            string current = db.GetData("PCMBSENTERPRISENUMBERDOC", number).First()["CurrentID"].ToString();
            // The counter is stored as a string and written back padded to its stored width, so
            // "000041" becomes "000042"; "999" becomes "1000", since PadLeft never shortens.
            long id = long.Parse(current) + 1;
            // This update runs inside the transaction the caller opened, so it is committed
            // together with the rows by the caller's CommitTransaction.
            db.UpdateData("PCMBSENTERPRISENUMBERDOC", new List<SolreraDataField>
            {
                new SolreraDataField { FieldName = "CurrentID", FieldDataType = DataType.String, DataValue = id.ToString().PadLeft(current.Length, '0') },
                new SolreraDataField { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = user },
                new SolreraDataField { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = stamp }
            }, number);

            var tables = new List<SolreraDataTable> { Table(db, "PHRPA0015") };
            foreach (var row in pay)
            {
                // MAX is DBNull when no row matches, which gives Sequence 1; with 1 and 2 stored
                // the new row gets 3. Rows of one call differ in employee or wage type and all
                // share StartDate, so two of them never compete for the same Sequence.
                var last = db.GetData("PHRPA0015", new[] { "MAX(Sequence) AS Sequence" }, Where("EmployeeID", row["EmployeeID"], "WageType", row["WageType"], "StartDate", row["StartDate"])).First()["Sequence"];
                // Amount is stored as an invariant-culture string, so its decimal separator is a
                // period whatever the culture.
                var written = new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase)
                {
                    ["Sequence"] = last is DBNull ? 1 : Convert.ToInt32(last) + 1,
                    ["Amount"] = ((decimal)row["Amount"]).ToString(CultureInfo.InvariantCulture),
                    ["TransactionID"] = id, ["CreateBy"] = user, ["CreateDate"] = stamp, ["ChangeBy"] = user, ["ChangeDate"] = stamp
                };
                tables[0].NewDataRows.Add(written);
            }
            // Time rows get only the transfer number; Transferred and TransferDate stay null until
            // UpdateMDToPayroll marks them.
            for (int s = 0; s < Sources.GetLength(0); s++)
            {
                var table = Table(db, Sources[s, 0]);
                table.UpdateDataRows.AddRange(time.Where(r => (string)r["SourceTable"] == Sources[s, 0]).Select(r => Set(r, s, id, DBNull.Value, DBNull.Value)));
                tables.Add(table);
            }
            // The commit follows in Get_View_MD_to_Payroll once this returns.
            foreach (var table in tables) table.SaveNonCommit(null);
            return id;
        }

        /// <summary>
        /// The time rows starting from FromDate to ToDate of the employees, each with its
        /// SourceTable and its type as TimeType.
        /// </summary>
        private static List<Dictionary<string, object>> TimeRows(IDatabase db, string FromDate, string ToDate, List<string> employees)
        {
            var rows = new List<Dictionary<string, object>>();
            var wanted = new HashSet<string>(employees);
            for (int s = 0; s < Sources.GetLength(0); s++)
            {
                // The query filters only by date, so the employee filter runs in memory through
                // the HashSet.
                foreach (var row in db.GetData(Sources[s, 0], Range("StartDate", FromDate, ToDate)).Where(r => wanted.Contains(r["EmployeeID"].ToString())))
                {
                    // SourceTable and TimeType are added to each fetched row so rows of all three
                    // tables can be grouped and keyed alike.
                    row["SourceTable"] = Sources[s, 0];
                    row["TimeType"] = row[Sources[s, 1]];
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// A null Number counts as zero units; any other value must be a boxed decimal.
        /// </summary>
        private static decimal Units(Dictionary<string, object> r)
        {
            return r["Number"] is DBNull ? 0m : (decimal)r["Number"];
        }

        /// <summary>The key of time row r of source s with the transfer fields to set.</summary>
        private static Dictionary<string, object> Set(Dictionary<string, object> r, int s, object transactionId, object transferred, object transferDate)
        {
            // A fresh dictionary holds just the key (employee, type column, StartDate) and the
            // transfer fields, so the added SourceTable and TimeType and all other columns are not
            // sent back.
            return new Dictionary<string, object>
            {
                { "EmployeeID", r["EmployeeID"] }, { Sources[s, 1], r[Sources[s, 1]] }, { "StartDate", r["StartDate"] },
                { "TransactionID", transactionId }, { "Transferred", transferred }, { "TransferDate", transferDate }
            };
        }

        /// <summary>The employees matching the filters on keyDate: assignment, pay settings and planned working time.</summary>
        private static List<string> Employees(string keyDate, string CompanyID, string EmployeeArea, string EmployeeOffice, string EmployeeType, string EmployeeSubType, string EmployeeStatus, string EmployeeIDFrom, string EmployeeIDTo, string PayrollGroup, string PayrollType, string PayrollArea, string PayrollClass, string PayrollGrade, string WorkScheduleType)
        {
            const WhereClauseOperator eq = WhereClauseOperator.Equal;
            // Each tuple names a table, a column, an operator and a filter value, and is passed
            // with keyDate and the employee range to TimeManagement.Employees.
            return TimeManagement.Employees(keyDate, EmployeeIDFrom, EmployeeIDTo,
                ("PHRPA0002", "CompanyID", eq, CompanyID), ("PHRPA0002", "EmployeeArea", eq, EmployeeArea), ("PHRPA0002", "EmployeeOffice", eq, EmployeeOffice),
                ("PHRPA0002", "EmployeeType", eq, EmployeeType), ("PHRPA0002", "EmployeeSubType", eq, EmployeeSubType), ("PHRPA0002", "EmployeeStatus", eq, EmployeeStatus),
                ("PHRPA0002", "PayrollGroup", eq, PayrollGroup), ("PHRPA0003", "PayrollType", eq, PayrollType), ("PHRPA0003", "PayrollArea", eq, PayrollArea),
                ("PHRPA0003", "PayrollClass", eq, PayrollClass), ("PHRPA0003", "PayrollGrade", eq, PayrollGrade), ("PHRPA0007", "WorkScheduleType", eq, WorkScheduleType));
        }

        private static SolreraDataTable Table(DatabaseBase db, string name)
        {
            // All three row lists start empty so callers can AddRange into any of them without
            // null checks.
            return new SolreraDataTable(db, name)
            {
                NewDataRows = new List<Dictionary<string, object>>(), UpdateDataRows = new List<Dictionary<string, object>>(), DeleteDataRows = new List<Dictionary<string, object>>()
            };
        }

        /// <summary>Writes the tables in one transaction.</summary>
        private static void Write(DatabaseBase db, List<SolreraDataTable> tables)
        {
            // If a save throws, the commit is skipped and the exception goes on to the caller's
            // catch, while finally still closes the transaction.
            db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var table in tables) table.SaveNonCommit(null);
                db.Database.CommitTransaction();
            }
            finally
            {
                db.Database.CloseTransaction();
            }
        }
    }
}

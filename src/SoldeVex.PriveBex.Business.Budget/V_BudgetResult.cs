/*
 * Carries one budget result row as plain auto-properties with no logic or checks; other code sets
 * and reads every value, and the System import serves only the DateTime audit fields.
 */
using System;

namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// One budget result row of a cost object and wage type for the period: the base amount, the
    /// increase, the amount of every month and its adjustment, as saved to PHRBU0001-0003.
    /// </summary>
    public class V_BudgetResult
    {
        /// <summary>
        /// The period bounds are strings, not DateTime like the audit fields, so any ordering of
        /// them depends on their text format.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string CostObjectID { get; set; }
        /// <summary>
        /// A string rather than the ObjectType enum, so nothing here limits it to known object
        /// types.
        /// </summary>
        public string CostObjectType { get; set; }
        public string Scenario { get; set; }
        public string EmployeeGroup { get; set; }
        public string CompanyID { get; set; }
        public string CostCenter { get; set; }
        public string CostElement { get; set; }
        public string WageType { get; set; }
        /// <summary>
        /// Amounts are decimal, which keeps money values exact in base ten where double would
        /// round.
        /// </summary>
        public decimal AmountBase { get; set; }
        public decimal PercentageIncrease { get; set; }
        public decimal AmountIncrease { get; set; }
        public decimal NewAmount { get; set; }
        public decimal NewTariff { get; set; }
        /// <summary>
        /// The twelve months are separate properties, not an array, so code choosing a month by
        /// number must map it to a property.
        /// </summary>
        public decimal Month01 { get; set; }
        public decimal Month02 { get; set; }
        public decimal Month03 { get; set; }
        public decimal Month04 { get; set; }
        public decimal Month05 { get; set; }
        public decimal Month06 { get; set; }
        public decimal Month07 { get; set; }
        public decimal Month08 { get; set; }
        public decimal Month09 { get; set; }
        public decimal Month10 { get; set; }
        public decimal Month11 { get; set; }
        public decimal Month12 { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal Adjustment01 { get; set; }
        public decimal Adjustment02 { get; set; }
        public decimal Adjustment03 { get; set; }
        public decimal Adjustment04 { get; set; }
        public decimal Adjustment05 { get; set; }
        public decimal Adjustment06 { get; set; }
        public decimal Adjustment07 { get; set; }
        public decimal Adjustment08 { get; set; }
        public decimal Adjustment09 { get; set; }
        public decimal Adjustment10 { get; set; }
        public decimal Adjustment11 { get; set; }
        public decimal Adjustment12 { get; set; }
        public decimal TotalAdjustment { get; set; }
        public string Notes { get; set; }
        public string CreateBy { get; set; }
        /// <summary>
        /// DateTime is a value type, so a row never given a date reads as DateTime.MinValue rather
        /// than null.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public string ChangeBy { get; set; }
        public DateTime ChangeDate { get; set; }
    }
}

namespace SoldeVex.PriveBex.Data.Access
{
    public enum WhereClauseOperator
    {
        Equal,
        EqualTo = Equal,
        NotEqual,
        Like,
        MoreThan,
        MoreThanEqual,
        LessThan,
        LessThanEqual,
        /// <summary>The value is greater than or equal to the column: column &lt;= value (a start date on or before the date).</summary>
        Greater_Than_Or_Equal,
        /// <summary>The value is less than or equal to the column: column &gt;= value (an end date on or after the date).</summary>
        Less_Than_Or_Equal
    }
}

namespace SoldeVex.PriveBex.Business.Budget
{
    /// <summary>
    /// The cost object a budget is calculated and saved for. The first four names are those of the
    /// payroll collection; the web services name the same values NONE, COST, OUTPUT and POSITION.
    /// NONE (every object type the client sends other than CC, O and P, such as E) is the employee
    /// budget.
    /// </summary>
    public enum ObjectType
    {
        Employee,
        Position,
        CostCenter,
        Organization,
        NONE = Employee,
        COST = CostCenter,
        OUTPUT = Organization,
        POSITION = Position
    }
}

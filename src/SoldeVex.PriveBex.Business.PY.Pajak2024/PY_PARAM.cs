namespace SoldeVex.PriveBex.Business.PY.Pajak2024
{
    /// <summary>
    /// The payroll administration of the 2024 tax rules: the same jobs as Business.PY.PY_PARAM,
    /// whose results, master data and calendar do not depend on the tax rule.
    /// </summary>
    public class PY_PARAM : Business.PY.PY_PARAM
    {
    }
}

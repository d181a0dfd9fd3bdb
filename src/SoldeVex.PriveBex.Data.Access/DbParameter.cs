namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>Parameter of a DbAccess call; the callers pass empty arrays.</summary>
    public class DbParameter
    {
    }
}

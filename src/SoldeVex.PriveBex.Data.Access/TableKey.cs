namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>A primary-key column of a table.</summary>
    public class TableKey
    {
        public string FieldName { get; set; }
    }
}

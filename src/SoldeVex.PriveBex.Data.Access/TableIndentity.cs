namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>A column whose value the database generates.</summary>
    public class TableIndentity
    {
        public string FieldName { get; set; }
    }
}

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>A table of the database.</summary>
    public class TableCatalog
    {
        public string TableName { get; set; }
    }
}

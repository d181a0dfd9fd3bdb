namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>A column of a table, as the database's information schema describes it.</summary>
    public class TableStructure
    {
        public string FieldName { get; set; }

        public string DataType { get; set; }
    }
}

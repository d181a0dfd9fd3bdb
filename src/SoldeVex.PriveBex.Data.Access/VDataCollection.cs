namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>One detail table of a document: Key is the table name, Value its rows.</summary>
    public class VDataCollection
    {
        public string Key { get; set; }

        public object Value { get; set; }
    }
}

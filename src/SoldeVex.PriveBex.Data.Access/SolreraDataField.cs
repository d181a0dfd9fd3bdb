namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>One column of an UpdateData call and its new value.</summary>
    public class SolreraDataField
    {
        public string FieldName { get; set; }

        public DataType FieldDataType { get; set; }

        public object DataValue { get; set; }
    }
}

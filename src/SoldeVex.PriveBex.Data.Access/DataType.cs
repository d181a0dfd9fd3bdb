namespace SoldeVex.PriveBex.Data.Access
{
    public enum DataType
    {
        String
    }
}

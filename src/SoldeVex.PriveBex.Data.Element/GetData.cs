namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>Reads and exports master data for the web services.</summary>
    public partial class GetData
    {
        private static readonly GetData instance = new GetData();

        public static GetData Instance { get { return instance; } }
    }
}

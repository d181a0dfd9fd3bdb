using System.Collections.Generic;

namespace SoldeVex.PriveBex
{
    /// <summary>A draft document built from a reference document: header values and item rows.</summary>
    public class RefDoc
    {
        public Dictionary<string, object> Header { get; set; }

        public List<Dictionary<string, object>> Items { get; set; }
    }
}

using System.Collections.Generic;

namespace SoldeVex.PriveBex.Common
{
    /// <summary>
    /// What an upload did: the rows read, inserted, updated and refused, and one text per error
    /// ("TABLE row N: ..."). Saved is false when nothing was written (simulate, errors without
    /// forceAction, or a failed save).
    /// </summary>
    public class UploadResult
    {
        public string TableName { get; set; }

        public int TotalRows { get; set; }

        public int InsertedRows { get; set; }

        public int UpdatedRows { get; set; }

        public int ErrorRows { get; set; }

        public bool Simulate { get; set; }

        public bool Saved { get; set; }

        public List<string> Errors { get; set; } = new List<string>();
    }
}

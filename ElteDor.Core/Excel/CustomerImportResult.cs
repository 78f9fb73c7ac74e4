using System.Collections.Generic;

namespace ElteDor.Core.Excel
{
    /// <summary>
    /// Outcome of a customer spreadsheet import: counts of created and updated rows plus skip
    /// reasons.
    /// </summary>
    public class CustomerImportResult
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }

        /// <summary>Human-readable reasons for each row that could not be imported.</summary>
        public List<string> SkippedRows { get; } = new List<string>();
    }
}

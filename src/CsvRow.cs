using System.Collections.Generic;

namespace PLW2CSV
{
    /// <summary>
    /// Represents one line of a CSV file.
    /// </summary>
    public class CsvRow
        : List<string>
    {
        /// <summary>
        /// Set by CsvFileWriter.WriteRow to the exact text written for this row.
        /// </summary>
        public string LineText { get; set; }
    }
}

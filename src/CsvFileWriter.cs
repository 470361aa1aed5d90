using System;
using System.Text;
using System.IO;

namespace PLW2CSV
{
    /// <summary>
    /// Write a CSV file.
    /// </summary>
    public class CsvFileWriter : StreamWriter {
        public CsvFileWriter(Stream stream)
            : base(stream) {
        }

        public CsvFileWriter(string filename)
            : base(filename) {
        }

        /// <summary>
        /// Writes a single CsvRow to a CSV file.
        /// </summary>
        /// <param name="row"> The row to write to the CSV file.</param>
        public void WriteRow(CsvRow row) {
            // Values containing a quote, a comma or a line break are wrapped in quotes, with
            // inner quotes doubled. For example, a"b becomes "a""b".
            StringBuilder builder = new StringBuilder();
            bool firstColumn = true;
            foreach (string value in row) {
                // Add separator if this isn't the first value
                if (!firstColumn) {
                    builder.Append(',');
                }

                // Quote the values that require it
                if (value.IndexOfAny(new char[] { '"', ',', '\n', '\r' }) != -1) {
                    builder.AppendFormat("\"{0}\"", value.Replace("\"", "\"\""));
                }
                else {
                    builder.Append(value);
                }

                firstColumn = false;
            }
            row.LineText = builder.ToString();
            WriteLine(row.LineText);
        }
    }
}

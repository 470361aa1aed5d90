/*
 * Drives the converter end to end. Each test builds a small binary recording with WritePlw in a
 * fresh temporary folder. It then feeds the program's prompt through Run, which redirects the
 * console and invokes the assembly's entry point, and compares the CSV files that appear next to
 * the recording. The tests cover culture, folders, the settings switch, file splitting,
 * reprompting and truncated input. The last test calls CsvFileWriter directly on a memory stream.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PLW2CSV;
using Xunit;

namespace Plw2Csv.Tests
{
    /// <summary>
    /// Runs the program as its user does, answering its prompt on Console.In. Console is
    /// process-wide, so every test that runs it stays in this one class.
    /// </summary>
    public class ProgramTests
    {
        const string Prompt = "Choose folder/file to convert: ";

        /// <summary>
        /// Two channels per sample, so the first value in each row lands in Temp (C) and the second
        /// in Volt (V).
        /// </summary>
        static readonly float[][] ThreeSamples = { new[] { 20.5f, -7f }, new[] { 21f, 0f }, new[] { 22f, 3f } };

        /// <summary>
        /// Writes a .plw recording that starts on day 738000 at the given seconds since midnight,
        /// with a sample interval of 1 s and channels named Temp (C) and Volt (V).
        /// </summary>
        static string WritePlw(string folder, string name, uint seconds, float[][] samples)
        {
            string path = Path.Combine(folder, name);
            using (var writer = new BinaryWriter(File.Create(path))) {
                void At(int offset) => writer.Seek(offset, SeekOrigin.Begin);
                // The channel count comes from the first sample, so every row in samples must have
                // that same length, and at most two because names holds only two entries.
                int channels = samples[0].Length;
                writer.Write((ushort)1700);
                // The settings test expects 4 here as "PLW File Header Version" and the channel
                // count as "Number of Channels".
                At(42); writer.Write(4u); writer.Write((uint)channels);
                // The sample count written here appears as "Last Sample Number" in the settings
                // output, for example 3 for ThreeSamples.
                At(0x226); writer.Write((uint)samples.Length);
                At(0x232); writer.Write(1u); writer.Write((ushort)5);
                // The size of one record written below: a uint sample number plus one float per
                // channel, so 12 bytes for two channels.
                At(0x242); writer.Write((uint)(4 * (channels + 1)));
                At(0x24A); writer.Write(738000u); writer.Write(seconds);
                // Records start right after the header, at the same 1700 written as the first
                // ushort.
                At(1700);
                for (uint i = 0; i < samples.Length; i++) {
                    writer.Write(i);
                    foreach (float value in samples[i]) {
                        writer.Write(value);
                    }
                }
                // Channel sections follow the sample records; the program joins Name and
                // InputUnits as "Temp (C)".
                string[] names = { "Name=Temp\r\nInputUnits=C", "Name=Volt\r\nInputUnits=V" };
                for (int i = 0; i < channels; i++) {
                    writer.Write(Encoding.ASCII.GetBytes("[Parameter " + (i + 1) + "]\r\n" + names[i] + "\r\n"));
                }
            }
            return path;
        }

        static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

        static string Run(string input, params string[] args)
        {
            var output = new StringWriter();
            // Console is not restored afterwards, so each test sets both streams again before
            // running.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            // The entry point receives args as its single string array parameter, as a command
            // line would.
            typeof(CsvRow).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        [Fact]
        public void SingleFileIsConvertedWithStartTimeToTheSecond()
        {
            string plw = WritePlw(NewFolder(), "rec.plw", 45297, ThreeSamples);
            CultureInfo saved = CultureInfo.CurrentCulture;
            // The German culture uses a comma as its decimal separator, yet the expected rows
            // still contain 20.5. The test therefore shows that output does not follow the current
            // culture. The finally block restores the culture for the other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try {
                Run(plw + "\n");
            }
            finally {
                CultureInfo.CurrentCulture = saved;
            }

            // 45297 seconds is 12:34:57, and each later sample adds the 1 s interval.
            Assert.Equal("Sample number, Date/Time,Temp (C),Volt (V)\n" +
                         "0,29/7/2021 12:34:57,20.5,-7\n" +
                         "1,29/7/2021 12:34:58,21,0\n" +
                         "2,29/7/2021 12:34:59,22,3\n", File.ReadAllText(plw + "_1.csv"));
        }

        [Fact]
        public void FolderConvertsEveryPlwFileAndLeavesOthersAlone()
        {
            string folder = NewFolder();
            WritePlw(folder, "a.plw", 0, ThreeSamples);
            WritePlw(folder, "b.plw", 0, ThreeSamples);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");

            Assert.Contains("2 PLW files found!", Run(folder + "\n"));

            // Sorting makes the comparison independent of the order GetFiles returns.
            Assert.Equal(new[] { "a.plw", "a.plw_1.csv", "b.plw", "b.plw_1.csv", "notes.txt" },
                         Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void SettingsSwitchAddsRecordingDetailsAboveColumnRow()
        {
            string plw = WritePlw(NewFolder(), "rec.plw", 45297, ThreeSamples);

            Run(plw + "\n", "-s");

            Assert.StartsWith("PLW Converter Version\n" +
                              "PLW File Header Version,4\n" +
                              "Date of Test,29/7/2021 12:34:57\n" +
                              "Number of Channels,2\n" +
                              "Last Sample Number,3\n" +
                              "Sample Interval,1 s\n" +
                              "Sample number, Date/Time,", File.ReadAllText(plw + "_1.csv"));
        }

        [Fact]
        public void RowsBeyondMaxLinesGoOnInTheNextFile()
        {
            string plw = WritePlw(NewFolder(), "rec.plw", 13, ThreeSamples);
            // MAX_LINES is a static field on the class holding the entry point, so reflection can
            // lower it to 2 and restore it afterwards.
            var maxLines = typeof(CsvRow).Assembly.EntryPoint.DeclaringType.GetField("MAX_LINES");
            object saved = maxLines.GetValue(null);
            maxLines.SetValue(null, 2);
            try {
                Run(plw + "\n");
            }
            finally {
                maxLines.SetValue(null, saved);
            }

            // The first file holds the column row plus two samples, and the third sample moves on.
            Assert.Equal(3, File.ReadAllLines(plw + "_1.csv").Length);
            // The continuation file has no column row, and its time is 13 + 2 = 15 seconds after
            // midnight.
            Assert.Equal("2,29/7/2021 0:0:15,22,3\n", File.ReadAllText(plw + "_2.csv"));
        }

        [Fact]
        public void PromptAsksAgainUntilAPlwPathIsGiven()
        {
            string folder = NewFolder();
            string plw = WritePlw(folder, "rec.plw", 0, ThreeSamples);
            string text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "x");
            string empty = Directory.CreateDirectory(Path.Combine(folder, "empty")).FullName;

            // Five answers in turn: an empty line, a missing file, a non-plw file, a folder
            // without recordings, and finally the real path wrapped in quotes.
            string output = Run("\n" + folder + "/missing.plw\n" + text + "\n" + empty + "\n\"" + plw + "\"\n");

            Assert.StartsWith(Prompt + "Invalid folder/file.\n" +
                              Prompt + "Invalid folder/file.\n" +
                              Prompt + "Invalid file, please try again.\n" +
                              Prompt + "No plw files detected. Please try again.\n" +
                              Prompt + "---", output);
            Assert.True(File.Exists(plw + "_1.csv"));
        }

        [Fact]
        public void RecordingCutShortInItsHeaderIsSkipped()
        {
            string folder = NewFolder();
            string cut = WritePlw(folder, "cut.plw", 0, ThreeSamples);
            using (var stream = File.OpenWrite(cut)) {
                // Cutting the file to 300 bytes ends it before the header fields at 0x226 and
                // beyond, so reading them fails.
                stream.SetLength(300);
            }
            string good = WritePlw(folder, "good.plw", 0, ThreeSamples);

            // The read error's message is printed, and the folder run continues with the next
            // file.
            Assert.Contains("Unable to read beyond the end of the stream.", Run(folder + "\n"));

            Assert.False(File.Exists(cut + "_1.csv"));
            Assert.True(File.Exists(good + "_1.csv"));
        }

        [Fact]
        public void WriteRowQuotesValuesHoldingACommaOrAQuote()
        {
            var stream = new MemoryStream();
            var row = new CsvRow { "plain", "a,b", "say \"hi\"" };

            using (var writer = new CsvFileWriter(stream)) {
                writer.WriteRow(row);
            }

            // A value containing a comma or quote is wrapped in quotes, and each inner quote is
            // doubled.
            Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\"", row.LineText);
            // Disposing the writer flushes it, so the stream holds the UTF-8 line followed by the
            // platform newline.
            Assert.Equal(row.LineText + Environment.NewLine, Encoding.UTF8.GetString(stream.ToArray()));
        }
    }
}

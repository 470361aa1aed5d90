using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;

namespace Plw2Csv
{
    class Program
    {
        /// <summary>
        /// 24 * 60 * 60 * 1000 milliseconds in one day.
        /// </summary>
        private static long msPerDay = 86400000;
        private static string[] intervalTypes = { "fs", "ps", "ns", "us", "ms", "s", "min", "hour" };
        /// <summary>
        /// Matches intervalTypes by index, converting a timing unit code to seconds: code 4 gives
        /// 0.001, so a marker of 250 becomes 0.25 s.
        /// </summary>
        private static double[] intervalMultipliers = { Math.Pow(10, -15), Math.Pow(10, -12), Math.Pow(10, -9), Math.Pow(10, -6), Math.Pow(10, -3), 1, 60, 3600 };

        /// <summary>
        /// The directory to scan for data
        /// </summary>
        private static string folder;

        /// <summary>
        /// The .plw files to read and convert.
        /// </summary>
        private static string[] files;

        /// <summary>
        /// MAX LINES A FILE CAN HAVE. INTERNAL VARIABLE
        /// </summary>
       public static int MAX_LINES = 1048570; 

        /// <summary>
        /// Passing "-s" on the command line adds the recording details block above the column names
        /// in each CSV.
        /// </summary>
        static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            bool printSettings = false;
        
            // Check if user chose to print diagnostic information
            foreach (string s in args) {
                if (s.Equals("-s")) {
                    printSettings = true;
                }
            }

            // Read the argument in and setup information from that.
            GetPlwFiles();


            ConvertToCsv(printSettings);

            Dispose();

            // Waits for Enter so the console window stays open after the run.
            Console.ReadLine();
        }

        /// <summary>
        /// Each recording is read in full and its whole text output is built in memory before
        /// anything is written. An exception stops only the current file.
        /// </summary>
        private static void ConvertToCsv(bool printSettings) {
            // Loop for each file
            foreach (string fileName in files) {
                uint bytesPerSample = 0;
                uint samples = 0;


                // Reading variables are above try block so they can be cleaned up.
                Console.WriteLine("------------------------------------------------------------------------");
                Console.WriteLine("Attempting to convert: " + fileName);
                BinaryReader reader = null;
                try {

                    // Open input file for reading.
                    reader = new BinaryReader(File.Open(fileName, System.IO.FileMode.Open));



                    // Read and interpret the PLW file header.
                    ushort headerSize = reader.ReadUInt16();
                    Console.WriteLine("Header bytes: " + headerSize);

                    // Read hardware name
                    byte[] hardwareName = reader.ReadBytes(40);
                    string hardwareNameString = Encoding.UTF8.GetString(hardwareName);



                    // Header Version
                    uint version = reader.ReadUInt32();
                    Console.WriteLine("Version: " + version);

                    // Number of channels
                    uint numChannels = reader.ReadUInt32();

                    Console.WriteLine("Number of Channels: " + numChannels);

                    // Skips 250 16-bit values, 500 bytes, to reach the sample count.
                    for (int i =0;i<250;i++) {
                        reader.ReadUInt16();
                    }
                    // Sample amount
                    samples = reader.ReadUInt32();

                    Console.WriteLine("Sample amount: " + samples);

                    // -- Start of version 4 header --

                    // Ignored:
                    /*Unused*/
                    reader.ReadUInt32();

                    //Save start position for version 4 header
                    long readerStartPos = reader.BaseStream.Position;

                    //Start of version 4 headers
                    reader.BaseStream.Position = 0x226; 

                    /*Sample number of last sample in file*/
                    uint maxSamples1 = reader.ReadUInt32();
                    /*Sample number of last sample on leader computer*/
                    uint maxSamples2 = reader.ReadUInt32();
                    // The larger of the two last-sample numbers caps how many rows are read.
                    uint maxSamples = Math.Max(maxSamples1, maxSamples2);

                    // Timing Information Flag
                    reader.BaseStream.Position = readerStartPos + 8;
                    // Used as an index into intervalMultipliers and intervalTypes, so it must be 0
                    // to 7.
                    ushort timingInfoFlag = reader.ReadUInt16();

                    // Ignored:
                    /*Reserved*/
                    reader.ReadUInt32();
                    /*Sample Number Reset Point*/
                    reader.ReadUInt16();

                    // First Sample for time calculations
                    uint FirstTimingSampleNumber = reader.ReadUInt32();
                    Console.WriteLine("First sample: " + FirstTimingSampleNumber);

                    // Bytes in each sample row, then more ignored data
                    bytesPerSample = reader.ReadUInt32();
                    reader.ReadUInt32();

                    // Use delta time and calculate
                    reader.BaseStream.Position = 0x24A;
                    uint baseNumberOfDaysSinceFirstDayOf1900 = reader.ReadUInt32();
                    reader.BaseStream.Position = 0x24E;
                    // Seconds since midnight: 45296 gives hours 12.58…, so Hour 12, Minute 34,
                    // Second 56.
                    double secondsSinceMidnight = reader.ReadUInt32();
                    // Hour calculation
                    double hours = ((secondsSinceMidnight / (60 * 60)));
                    int Hour = (int)hours;
                    // Minute calculation
                    double minutes = ((hours - Hour) * 60);
                    int Minute = (int)minutes;
                    // Second calculation
                    int Second = (int)Math.Round((minutes - Minute) * 60);

                    // instance for future calendar conversion
                    DateTime calendar = new DateTime();
                    // A new DateTime is 1 Jan 0001. Adding (days - 1) whole days gives the start
                    // date, so a day count of 1 stays on that first day.
                    calendar = calendar.AddMilliseconds(baseNumberOfDaysSinceFirstDayOf1900 * msPerDay - msPerDay);
                    calendar = calendar.AddHours(Hour);
                    calendar = calendar.AddMinutes(Minute);
                    calendar = calendar.AddSeconds(Second);

                    // More Ignored
                    reader.ReadInt64();
                    reader.ReadInt64();
                    reader.ReadBytes(1000);
                    reader.ReadInt64();
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt64();
                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt64();

                    //set position back for next part
                    reader.BaseStream.Position = 0x232;
                    // Goes back to a fixed offset to read the interval value. It is only printed
                    // in the header and is not used for timing.
                    uint intervalUnits = reader.ReadUInt32();

                    FileInfo inInfo = new FileInfo(fileName);
                    // -- End of version 4 header --


                    // Move the reading position to the end of the header so we can ignore it.
                    reader.BaseStream.Position = headerSize;

                    // Prepare reading
                    byte[] sampleData = new byte[4 * (numChannels + 1)];
                    float[] channelData = new float[numChannels];
                    uint numberOfSamplesTaken = 0;

                    LinkedList<string> textOutput = new LinkedList<string>();

                    int currentLine = 0;
                    // Read the sample data until we've read the correct amount, or there is no more data left.
                    while (reader.Read(sampleData, 0, sampleData.Length) == sampleData.Length && numberOfSamplesTaken < maxSamples) {
                        // Sample number, which is also the time marker
                        int sampleNumber = arr2int(sampleData, 0);

                        // Fill channel data
                        for (uint i = 0; i < numChannels; i++) {
                            // amount of channels
                            channelData[i] = arr2float(sampleData, (int)(4 * (i + 1)));
                        }
                        // Write to file
                        textOutput.AddLast(sampleNumber.ToString() + "," + dateConvert(calcSampleDate(calendar, timingInfoFlag, sampleNumber)));
                        for (uint i = 0; i < numChannels; i++) {
                            textOutput.AddLast("," + channelData[i].ToString(CultureInfo.InvariantCulture));
                            Console.WriteLine(channelData[i]);
                        }
                        textOutput.AddLast("\n");

                        currentLine++;
                        numberOfSamplesTaken++;

                        // The "NEWFILE" entry tells the writer to start the next numbered CSV, so
                        // each file holds at most MAX_LINES data rows.
                        if (currentLine == MAX_LINES) {
                            textOutput.AddLast("NEWFILE");
                            currentLine = 0;
                        }

                    }

                    // Set the reading position to the start of the free space.
                    reader.BaseStream.Position = headerSize + (bytesPerSample * currentLine);


                    LinkedList<byte> freeSpace = new LinkedList<byte>();

                    // Read the rest of the file.
                    int nextByte;
                    while ((nextByte = reader.BaseStream.ReadByte()) != -1) {

                        freeSpace.AddLast((byte)nextByte);
                    }

                    byte[] freeSpaceData = freeSpace.ToArray();

                    // Decoded with the system code page. Channel sections appear as "[Parameter
                    // N]" blocks with Name= and InputUnits= lines.
                    string infoString = Encoding.Default.GetString(freeSpaceData);

                    // Read Channel Names and Units

                    string[] channelInfo = new string[numChannels];
                    int channelNameStart = 0;
                    int channelNameEnd = 0;


                    int parameterStart = 0;
                    int parameterEnd = 0;
                    // Loops until no further "[Parameter" tag is found after the previous closing
                    // bracket.
                    while (parameterStart != -1) {
                        parameterStart = infoString.IndexOf("[Parameter", parameterEnd);
                        if (parameterStart != -1 && parameterEnd != -1) {

                            parameterEnd = infoString.IndexOf("]", parameterStart);
                            // Takes the number after the space in "[Parameter N", for example
                            // "[Parameter 2" gives 2. Text that is not a number throws, which
                            // abandons this recording.
                            int channelNumber = Int32.Parse(infoString.Substring(parameterStart, parameterEnd - parameterStart).Split(' ')[1]);
                            if (parameterStart != -1 && parameterEnd != -1 && channelNumber != -1) {


                                channelNameStart = infoString.IndexOf("Name=", parameterEnd);
                                if (channelNameStart != -1) {
                                    channelNameEnd = infoString.IndexOf("\n", channelNameStart);
                                    string channelName = infoString.Substring(channelNameStart, channelNameEnd - channelNameStart);
                                    // Find Units
                                    int unitStart = infoString.IndexOf("InputUnits=", parameterStart);
                                    int unitEnd = infoString.IndexOf("\n", unitStart);
                                    string unit = infoString.Substring(unitStart, unitEnd - unitStart).Replace("\r", "").Replace("InputUnits=", "");

                                    // Channel numbers are 1-based. A number larger than
                                    // numChannels throws, and any channel without a Name= line
                                    // stays null.
                                    channelInfo[channelNumber - 1] = channelName.Replace("Name=", "").Replace("\r", "") + " (" + unit + ")";
                                }
                            }
                        }
                    }




                    // Final .csv file output.
                    EnumPrintStream outFile = new EnumPrintStream(inInfo.DirectoryName + Path.DirectorySeparatorChar + inInfo.Name + "_", 1, "csv");

                    outputFileHeader(outFile, Convert.ToInt32(version), calendar, Convert.ToInt32(numChannels), Convert.ToInt32(maxSamples), Convert.ToInt32(intervalUnits), timingInfoFlag, channelInfo, printSettings);

                    foreach (string str in textOutput) {
                        if (str.Equals("NEWFILE")) {
                            outFile.incFile();
                        }
                        else {
                            outFile.print(str);
                        }
                    }



                    textOutput.Clear();
                    sampleData = new byte[4 * (numChannels + 1)];
                    channelData = new float[numChannels];
                    numberOfSamplesTaken = 0;
                    currentLine = 0;
                }
                catch (Exception e) {
                    Console.WriteLine(e.Message);

                }
                finally {
                    if (reader != null) {
                        reader.Close();
                    }
                }

                Console.WriteLine("Converted: " + fileName);
                Console.WriteLine("------------------------------------------------------------------------");
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine();
            }
        }

        
        /// <summary>
        /// Output CSV Header
        /// </summary>
        private static void outputFileHeader(EnumPrintStream outFile, int headerVersion, DateTime startDate, int numChannels, int lastSample, int interval, uint timingUnits, string[] channelInfo,bool printSettings) {
			if (printSettings) {
                outFile.print("PLW Converter Version\n");
                outFile.print("PLW File Header Version," + headerVersion + "\n");
                outFile.print("Date of Test," + dateConvert(startDate)+"\n");
                outFile.print("Number of Channels," + numChannels+"\n");
                outFile.print("Last Sample Number," + lastSample+ "\n");
                // timingUnits indexes intervalTypes, so a value above 7 throws here.
                outFile.print("Sample Interval," + interval + " " + intervalTypes[timingUnits] + "\n");
            }

            // Print lines containing units next to headers
            string infoLine = "Sample number, Date/Time";
            foreach (string info in channelInfo) {
                infoLine += ",";
                // A null entry, for a channel with no name found, leaves its column title empty.
                infoLine += info?.Replace("\n","");
            }
            infoLine += "\n";
            outFile.print(infoLine);
        }

        /// <summary>
        /// timeMarker is a raw sample marker and is multiplied by the unit's length in seconds.
        /// </summary>
        private static DateTime calcSampleDate(DateTime startDate, int timingUnits, int timeMarker) {
            return startDate.AddSeconds(timeMarker * intervalMultipliers[timingUnits]);
        }
        private static String dateConvert(DateTime calIn) {
            // Converting DateTime to necessary info
            int Day = calIn.Day;
            int Month = calIn.Month;
            int Year = calIn.Year;

            int Hour = calIn.Hour;
            int Minute = calIn.Minute;
            int Second = calIn.Second;


            // Fields are written without zero padding, for example 5/3/2021 9:7:4.
            return Day + "/" + Month + "/" + Year + " " + Hour + ":" + Minute + ":" + Second;
        }

        /// <summary>
        /// Reads four bytes at i as a little-endian integer: bytes 01 02 00 00 give 1 + 2*256 =
        /// 513.
        /// </summary>
        private static int arr2int(byte[] inB, int i) {
            int[] arr = new int[inB.Length];

            for (int j = 0; j < inB.Length; j++){
                arr[j] = inB[j] < 0 ? inB[j] + 256 : inB[j];
            }

            return ((arr[i + 0])) +
                ((arr[i + 1]) * 256) +
                ((arr[i + 2]) * 65536) +
                ((arr[i + 3]) * 16777216);
        }


        /// <summary>
        /// Converting byte array into float array
        /// </summary>
        /// <param name="arr">Byte Array that needs to be converted</param>
        /// <param name="start">The position of the array to convert to float</param>
        /// <returns></returns>
        private static float arr2float(byte[] arr, int start) {

            int i = 0;
            int len = 4;
            int bytesIndex = 0;
            int[] bytes;
            bytes = new int[len];

            i = start;
            for (; i < start + len; i++) {
                bytes[bytesIndex] = arr[i];
                bytesIndex++;
            }

            int value = 0;
            i = 0;

            for (int shifter = 0; shifter < 4 * 8; shifter += 8) {
                value |= (bytes[i] & 0xFF) << shifter;
                i++;
            }
            // Puts the four little-endian bytes back together and reinterprets them as an IEEE
            // single-precision float.
            return BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// Convert a Time Interval Unit Into a String
        /// </summary>
        /// <param name="intervalUnits">Input unit to convert.</param>
        /// <returns>String output of unit.</returns>
        private static string UnitToString(uint intervalUnits) {
            switch (intervalUnits) {
                case 0:
                    return "Femtroseconds";
                case 4:
                    return "Milliseconds";
                case 5:
                    return "Seconds";
                case 6:
                    return "Minutes";
                case 7:
                    return "Hours";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Gets a batch of Plw files when a directory is given;
        /// </summary>
        private static void GetPlwFiles() {
            // Keeps prompting until the path is either a folder holding .plw files or a single
            // .plw file.
            while (true) {
                Console.Write("Choose folder/file to convert: ");
                folder = Console.ReadLine();

                //remove any invalid characters from the path string
                folder = folder.Replace("\"","");


                // Read input agruements for folder directory
                if (string.IsNullOrEmpty(folder) || (!Directory.Exists(folder) && !File.Exists(folder))) {
                    Console.WriteLine("Invalid folder/file.");
                    continue;
                }
                // folder
                if ((File.GetAttributes(folder) & FileAttributes.Directory) == FileAttributes.Directory) {
                    if (Directory.Exists(folder)) {
                        // Only the top level of the folder is searched.
                        files = Directory.GetFiles(folder, "*.plw");
                        if (files.Length == 0) {
                            Console.WriteLine("No plw files detected. Please try again.");
                            continue;
                        }
                        else {
                            Console.WriteLine(files.Length + " PLW files found!");
                            // No problems.
                            break;
                        }
                    }
                    else {
                        Console.WriteLine("Invalid folder, please try again.");
                    }
                }
                // single file
                else {
                    // store file location into array
                    files = new string[1];

                    // make sure the selected item is a plw file
                    if (File.Exists(folder) && folder.ToLower().EndsWith(".plw")) {
                        files[0] = folder;
                        break;
                    }
                    else {
                        Console.WriteLine("Invalid file, please try again.");
                    }
                }
            }
        }

        /// <summary>
        /// Convert a Byte-Array into a File.
        /// </summary>
        /// <param name="_FileName">The file name and location for the file to be created.</param>
        /// <param name="_ByteArray">Byte[] The byte array that will be converted into a file.</param>
        /// <returns>If successful.</returns>
        public static bool ByteArrayToFile(string _FileName, byte[] _ByteArray) {
            try {
                // Open file for writing
                System.IO.FileStream _FileStream = new System.IO.FileStream(_FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                // Writes a block of bytes to this stream using data from a byte array.
                _FileStream.Write(_ByteArray, 0, _ByteArray.Length);

                // Close file stream
                _FileStream.Close();
                return true;
            }
            catch (Exception _Exception) {
                // Error
                Console.WriteLine("Exception caught in process: {0}", _Exception.ToString());
            }
            // Error occured
            return false;
        }

        /// <summary>
        /// Remove user resoucres loaded into memory.
        /// </summary>
        private static void Dispose() {
            folder = null;
            files = null;
        }
    }
}

/*
 * Writes text to a numbered series of files, one open at a time, named base name plus counter plus
 * extension: base "data.plw_", start 1 and "csv" give data.plw_1.csv, then data.plw_2.csv. The
 * constructor opens the first file, incFile closes it and opens the next number, and close ends
 * the series.
 */
using System;
using System.IO;
using System.Text;

namespace Plw2Csv
{
    public class EnumPrintStream
    {
        int currentNumber;
        string baseFileName = "";
        string extension = "";
        StreamWriter currentFile;


        public EnumPrintStream(string baseFileNameIn, int startIn, string ext)
        {
            currentNumber = startIn;
            baseFileName = baseFileNameIn;
            extension = ext;
            createFile();
        }


        void createFile()
        {
            // open a file for printing
            try {
                // Overwrites any existing file; the Windows-1252 code page needs the provider that
                // Main registers beforehand.
                currentFile = new StreamWriter(baseFileName + currentNumber + "." + extension, false, Encoding.GetEncoding("Windows-1252"));
            }
            catch (System.IO.FileNotFoundException) {
                Console.WriteLine("Error - cannot create file.");
            }
        }

        public void incFile()
        {
            // close current File
            currentFile.Close();
            currentNumber++;
            createFile();
        }

        public void print(int intIn)
        {
            currentFile.Write(intIn);
            // Flushing after every write puts each piece on disk at once.
            currentFile.Flush();
        }

        public void print(string sIn)
        {
            currentFile.Write(sIn);
            currentFile.Flush();
        }

        public void close()
        {
            currentFile.Close();
        }
    }
}

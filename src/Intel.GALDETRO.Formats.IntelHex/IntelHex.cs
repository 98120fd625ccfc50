/*
 * Reads an Intel HEX file as text, skipping blank lines and wrapping each other line, unparsed and
 * in file order, in an IntelHexLine. With checking on, a line whose hex bytes after the first
 * character do not sum to zero modulo 256 stops reading with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.GALDETRO.Formats.IntelHex
{
    public class IntelHex
    {
        private string pathToFile;

        public IntelHex(string pathToFile)
        {
            this.pathToFile = pathToFile;
        }

        /// <summary>
        /// Reads the file's records in file order, checking each record's checksum when asked
        /// </summary>
        public List<IntelHexLine> ReadFile(bool checkSum)
        {
            List<IntelHexLine> lines = new List<IntelHexLine>();
            string[] fileLines = File.ReadAllLines(pathToFile);

            for (int i = 0; i < fileLines.Length; i++)
            {
                string line = fileLines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                if (checkSum && !IsChecksumValid(line))
                {
                    // i + 1 is the one-based file line, counting skipped blank lines.
                    throw new Exception(string.Format("Intel HEX checksum error in line {0}: {1}", i + 1, line));
                }
                lines.Add(new IntelHexLine(line));
            }

            return lines;
        }

        private bool IsChecksumValid(string line)
        {
            try
            {
                byte sum = 0;
                // A FormatException from odd length or non-hex text counts as a failed check.
                foreach (byte b in Convert.FromHexString(line.Substring(1)))
                {
                    // Byte addition wraps, so 0x10 plus 0xF0 leaves zero.
                    sum += b;
                }
                return line[0] == ':' && line.Length >= 11 && sum == 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

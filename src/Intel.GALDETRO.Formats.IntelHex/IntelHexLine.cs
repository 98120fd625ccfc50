namespace Intel.GALDETRO.Formats.IntelHex
{
    public class IntelHexLine
    {
        /// <summary>
        /// The record's text as it stands in the file
        /// </summary>
        public string Line
        {
            get;
            private set;
        }

        public IntelHexLine(string line)
        {
            Line = line;
        }
    }
}

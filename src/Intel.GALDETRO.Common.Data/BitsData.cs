using System;

namespace Intel.GALDETRO.Common.Data
{
    public class BitsData
    {
        public byte[] Data
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds the bytes from a string of digits: two hex digits a byte, or eight binary digits a byte
        /// </summary>
        public BitsData(string data, bool isHex)
        {
            int digits = isHex ? 2 : 8;
            Data = new byte[data.Length / digits];
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = Convert.ToByte(data.Substring(i * digits, digits), isHex ? 16 : 2);
            }
        }
    }
}

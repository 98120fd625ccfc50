// Stand-in, not hardware: a BPI flash on the 16-bit bus with the Intel command set, as BpiV7 drives it,
// in 256 KiB blocks. Its flash starts holding zeros, as old content; an erase sets a block to 0xFF.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class BpiFlashStandIn : RegisterFile
    {
        private const int BlockSize = 256 * 1024;
        private readonly ulong baseAddress;
        private readonly Dictionary<uint, ushort> pending = new Dictionary<uint, ushort>();
        private ushort command = 0xFF;
        private int wordsLeft; // after 0xE9: -1 until the word count comes, then the data words still to come

        public byte[] Flash
        {
            get;
            private set;
        }

        public BpiFlashStandIn(ulong baseAddress, int size)
        {
            this.baseAddress = baseAddress;
            Flash = new byte[size];
        }

        public override void HTwriteUshort(ulong address, ushort value)
        {
            uint offset = (uint)(address - baseAddress);
            if (wordsLeft < 0)
            {
                wordsLeft = value + 1;
                return;
            }
            if (wordsLeft > 0)
            {
                pending[offset] = value;
                wordsLeft--;
                return;
            }
            if (value == 0xD0 && command == 0x20)
            {
                Array.Fill(Flash, (byte)0xFF, (int)(offset / BlockSize * BlockSize), BlockSize);
            }
            if (value == 0xD0 && command == 0xE9)
            {
                foreach (KeyValuePair<uint, ushort> word in pending)
                {
                    Flash[word.Key] &= (byte)word.Value;
                    Flash[word.Key + 1] &= (byte)(word.Value >> 8);
                }
                pending.Clear();
            }
            if (value == 0xE9)
            {
                wordsLeft = -1;
            }
            command = value;
        }

        // the word at the address in read-array mode, else the status: ready
        public override ushort HTreadUshort(ulong address)
        {
            uint offset = (uint)(address - baseAddress);
            return command == 0xFF ? (ushort)(Flash[offset] | Flash[offset + 1] << 8) : (ushort)0x0080;
        }
    }
}

// Stand-in, not hardware: the keyboard/embedded controller on IO ports 0x62 (data) and 0x66 (command
// and status), as KSC drives it, with a flash of its own in two erase blocks. Its flash starts
// holding zeros, as old content; an erase sets a block to 0xFF.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class KscStandIn : RegisterFile
    {
        private const ulong CommandPort = 0x66;
        private readonly List<byte> data = new List<byte>();
        private readonly byte[] pageBuffer = new byte[128];
        private byte command;
        private byte? answer;
        private int block;
        private int writeAddress;
        private bool inputFull;

        public byte[] Flash
        {
            get;
            private set;
        }

        public KscStandIn(int flashSize)
        {
            Flash = new byte[flashSize];
        }

        // status: bit 0 set while an answer waits on the data port, bit 1 (input full) from a write until
        // the next status read, when the controller takes the byte in; a byte written before that is dropped
        public override byte HTIOreadByte(ulong port)
        {
            if (port == CommandPort)
            {
                byte status = (byte)((answer.HasValue ? 1 : 0) | (inputFull ? 2 : 0));
                inputFull = false;
                return status;
            }
            byte value = answer.GetValueOrDefault();
            answer = null;
            return value;
        }

        public override void HTIOwriteByte(ulong port, byte value)
        {
            if (inputFull)
            {
                return;
            }
            inputFull = true;
            if (port == CommandPort)
            {
                command = value;
                data.Clear();
                switch (command)
                {
                    case 0x03:
                        Array.Fill(Flash, (byte)0xFF, block * Flash.Length / 2, Flash.Length / 2);
                        answer = 0;
                        break;
                    case 0x08:
                        for (int i = 0; i < pageBuffer.Length; i++)
                        {
                            Flash[writeAddress + i] &= pageBuffer[i];
                        }
                        answer = 0;
                        break;
                    case 0x01:
                    case 0x05:
                        answer = 0;
                        break;
                }
                return;
            }
            data.Add(value);
            if (command == 0x91 && data.Count >= 2 && data.Count == 2 + (data[0] | data[1] << 8))
            {
                answer = (byte)data.Skip(2).Sum(b => b);
            }
            if (command == 0x02)
            {
                block = value;
            }
            if (command == 0x06 && data.Count == pageBuffer.Length)
            {
                data.CopyTo(pageBuffer);
                answer = (byte)data.Sum(b => b);
            }
            if (command == 0x07 && data.Count == 3)
            {
                writeAddress = data[0] | data[1] << 8 | data[2] << 16;
            }
        }
    }
}

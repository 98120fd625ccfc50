// Stand-in, not hardware: a TDAU card behind an Intec device, as IntecTdauMcuFlash drives it through
// its boot loader. Its registers, 4 bytes each, keep what is written; each command written to 0x236
// is taken apart and kept as text.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Intel.GALDETRO.Hardware.Intec;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class TdauCardStandIn : IIntecDevice
    {
        private readonly Dictionary<uint, byte[]> registers = new Dictionary<uint, byte[]>();
        private readonly uint card;

        public List<string> Commands
        {
            get;
            private set;
        }

        // status 0x220: bit 3 boot loader, bit 7 busy (never set), byte 3 bit 4 acknowledge; 0x201 bit 4: connected
        public TdauCardStandIn(int deviceIndex, bool hasBootLoader)
        {
            card = 1u << (deviceIndex + 16);
            registers[card | 0x220] = new byte[] { (byte)(hasBootLoader ? 0x08 : 0), 0, 0, 0 };
            registers[card | 0x201] = new byte[] { 0x10, 0, 0, 0 };
            Commands = new List<string>();
        }

        public byte[] ReadDeviceByAddress(uint address, int size)
        {
            byte[] value;
            return registers.TryGetValue(address, out value) ? value.Take(size).ToArray() : new byte[size];
        }

        // a command comes as [0, first byte, count - 1, 0, the other bytes]
        public void WriteDeviceByAddress(uint address, byte[] data)
        {
            if (address == (card | 0x236))
            {
                Commands.Add(Encoding.Latin1.GetString(data.Skip(1).Take(1).Concat(data.Skip(4).Take(data[2])).ToArray()));
                registers[card | 0x220][3] |= 0x10;
                return;
            }
            registers[address] = data.ToArray();
        }
    }
}

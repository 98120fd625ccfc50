// Stand-in, not hardware: an AT90USB1287 MCU behind the FPGA's QSPI controller, as Mcu_ATUSB1287
// drives it with 4-byte serial-programming instructions: 128 KiB of flash in 256-byte pages.
// Its flash starts holding zeros, as old content; a chip erase sets it to 0xFF.
using System;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class At90Usb1287StandIn : QspiControllerStandIn
    {
        private readonly byte[] pageBuffer = new byte[256];

        public byte[] Flash
        {
            get;
            private set;
        }

        public At90Usb1287StandIn(ulong baseAddress, ulong unitBaseAddress, uint dpramBaseAddress)
            : base(baseAddress, unitBaseAddress, dpramBaseAddress)
        {
            Flash = new byte[128 * 1024];
        }

        // the instruction's first byte in bits 24-31, the word address in bits 8-23, a data byte in bits 0-7
        protected override byte Run(uint command)
        {
            int word = (int)((command >> 8) & 0xFFFF);
            int high = (int)((command >> 27) & 1);
            switch (command >> 24)
            {
                case 0xAC:
                    if (((command >> 16) & 0xFF) == 0x53)
                    {
                        return 0x53;
                    }
                    if (((command >> 16) & 0xFF) == 0x80)
                    {
                        // Erase takes effect at once here; the real chip needs some milliseconds
                        // before it accepts the next instruction.
                        Array.Fill(Flash, (byte)0xFF);
                    }
                    break;
                case 0x40:
                case 0x48:
                    pageBuffer[(word & 0x7F) * 2 + high] = (byte)command;
                    break;
                case 0x4C:
                    for (int i = 0; i < pageBuffer.Length; i++)
                    {
                        Flash[(word & ~0x7F) * 2 + i] &= pageBuffer[i];
                    }
                    break;
                case 0x20:
                case 0x28:
                    return Flash[word * 2 + high];
            }
            return 0;
        }
    }
}

// Stand-in, not hardware: an N25Q128 QSPI flash behind the FPGA's QSPI controller, as Flash_N25Q128
// drives it. Its flash starts holding zeros, as old content; an erase sets a sector to 0xFF.
using System;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class N25Q128StandIn : QspiControllerStandIn
    {
        private readonly uint sectorSize;

        public byte[] Flash
        {
            get;
            private set;
        }

        public int Reloads
        {
            get;
            private set;
        }

        public N25Q128StandIn(ulong baseAddress, ulong unitBaseAddress, uint dpramBaseAddress, uint sectorSize, uint flashSize)
            : base(baseAddress, unitBaseAddress, dpramBaseAddress)
        {
            this.sectorSize = sectorSize;
            Registers[Unit + QspiConstants.OFFSET_FLASH_P_SECTORS] = sectorSize;
            Registers[Unit + QspiConstants.OFFSET_FLASH_P_FLASH_SIZE] = flashSize;
            Registers[Unit + QspiConstants.OFFSET_FLASH_P_PAGE_SZIE] = QspiConstants.RAM_PAGE_SIZE;
            Flash = new byte[flashSize];
        }

        public override void HTwriteUint(ulong address, uint value)
        {
            base.HTwriteUint(address, value);
            if (address == Unit + QspiConstants.OFFSET_FLASH_P_START && value == QspiConstants.FLASH_P_RELOAD_FPGA)
            {
                Reloads++;
            }
        }

        // opcode in bits 24-31, flash address in bits 0-23, byte count in PARAMS0 >> 16; the flag status is always ready
        protected override byte Run(uint command)
        {
            int address = (int)(command & 0xFFFFFF);
            int count = (int)(HTreadUint(Unit + QspiConstants.OFFSET_FLASH_P_PARAMS0) >> 16);
            // Unlike a real N25Q128, erase and program here take effect without a prior write
            // enable, and a program never wraps at a page end.
            switch (command >> 24)
            {
                case 0xD8:
                    Array.Fill(Flash, (byte)0xFF, (int)(address / sectorSize * sectorSize), (int)sectorSize);
                    break;
                case 0x02:
                    for (int i = 0; i < count; i++)
                    {
                        Flash[address + i] &= (byte)(HTreadUint(Dpram + (ulong)(i & ~3)) >> (8 * (i & 3)));
                    }
                    break;
                case 0x03:
                    for (int i = 0; i < count; i += 4)
                    {
                        Registers[Dpram + (ulong)i] = BitConverter.ToUInt32(Flash, address + i);
                    }
                    break;
            }
            return 0x80;
        }
    }
}

// Stand-in, not hardware: the FPGA's QSPI controller, registers and DPRAM, that the N25Q128 and
// AT90USB1287 stand-ins share. START = FLASH_P_START_GO runs the command in CMD on the device
// behind it; STATUS then reads bit 31 (done) with the device's answer in its low byte.

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public abstract class QspiControllerStandIn : RegisterFile
    {
        protected readonly ulong Unit;
        protected readonly ulong Dpram;

        protected QspiControllerStandIn(ulong baseAddress, ulong unitBaseAddress, uint dpramBaseAddress)
        {
            Unit = baseAddress + unitBaseAddress;
            Dpram = baseAddress + dpramBaseAddress;
            Registers[Unit + QspiConstants.OFFSET_FLASH_P_DPRAM_BASE_ADDR] = dpramBaseAddress;
        }

        public override void HTwriteUint(ulong address, uint value)
        {
            base.HTwriteUint(address, value);
            if (address == Unit + QspiConstants.OFFSET_FLASH_P_START && value == QspiConstants.FLASH_P_START_GO)
            {
                Registers[Unit + QspiConstants.OFFSET_FLASH_P_STATUS] = 0x80000000u | Run(HTreadUint(Unit + QspiConstants.OFFSET_FLASH_P_CMD));
            }
        }

        protected abstract byte Run(uint command);
    }
}

// Stand-in, not hardware: the FPGA's BPI controller with a BPI flash behind it, as BpiV6 and
// VplusBpiV6 drive it. Its flash starts holding zeros, as old content; an erase sets a block to 0xFF.
using System;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class BpiControllerStandIn : RegisterFile
    {
        private readonly ulong bufferBase;
        private readonly ulong control;
        private readonly ulong programAddress;
        private readonly ulong status;
        private readonly uint blockSize;
        private readonly byte[] buffer = new byte[0x10001];

        public byte[] Flash
        {
            get;
            private set;
        }

        public BpiControllerStandIn(ulong baseAddress, uint BPI_PROG_BUF_BASE, uint BPI_PROG_CTRL, uint BPI_PROG_ADDR, uint BPI_PROG_STATUS,
            uint BPI_FLASH_TIMEOUT_ADDRESS, uint BPI_BLOCKSIZE_ADDRESS, uint BPI_NUM_BLOCKS_ADDRESS,
            uint blockSize, uint numberOfBlocks, uint writeTimeOut, uint eraseTimeOut)
        {
            bufferBase = baseAddress + BPI_PROG_BUF_BASE;
            control = baseAddress + BPI_PROG_CTRL;
            programAddress = baseAddress + BPI_PROG_ADDR;
            status = baseAddress + BPI_PROG_STATUS;
            this.blockSize = blockSize;
            Registers[baseAddress + BPI_BLOCKSIZE_ADDRESS] = blockSize;
            Registers[baseAddress + BPI_NUM_BLOCKS_ADDRESS] = numberOfBlocks;
            Registers[baseAddress + BPI_FLASH_TIMEOUT_ADDRESS] = (writeTimeOut << 16) | eraseTimeOut;
            Flash = new byte[blockSize * numberOfBlocks];
        }

        public override void HTwriteUint(ulong address, uint value)
        {
            base.HTwriteUint(address, value);
            if (address == control && (value & 1) == 1)
            {
                Run((value >> 1) & 7, value >> 16, HTreadUint(programAddress));
            }
        }

        public override void HTwriteBuffer(ulong address, byte[] data)
        {
            data.CopyTo(buffer, (int)(address - bufferBase));
        }

        public override byte[] HTreadBuffer(ulong address, int size)
        {
            return buffer.AsSpan((int)(address - bufferBase), size).ToArray();
        }

        // command 0 read, 1 write, 2 erase, 3 set configuration, 4 unlock; 5 and 6 are raw flash commands
        private void Run(uint command, uint argument, uint address)
        {
            uint statusHigh = 0x0080;
            switch (command)
            {
                case 0:
                    Array.Copy(Flash, address, buffer, 0, argument + 2);
                    break;
                case 1:
                    for (uint i = 0; i < argument + 2; i++)
                    {
                        Flash[address + i] &= buffer[i];
                    }
                    break;
                case 2:
                    Array.Fill(Flash, (byte)0xFF, (int)(address / blockSize * blockSize), (int)blockSize);
                    break;
                case 3:
                    statusHigh = argument;
                    break;
                case 4:
                    statusHigh = 0;
                    break;
                default:
                    statusHigh = HTreadUint(status) >> 16;
                    break;
            }
            Registers[status] = (statusHigh << 16) | 1;
        }
    }
}

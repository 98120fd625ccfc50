/*
 * Programs a KSC controller's flash through byte-level handshakes on I/O ports reached via an
 * IHostInterface. ProgramFlash(byte[]) first uploads a separate control file with a checksum
 * readback. It then makes up to ten attempts, each erasing two blocks, entering programming mode
 * and writing the image segment as 128-byte blocks. Each block is loaded, checked by checksum,
 * addressed and committed. Command and data bytes go through SendCommandByte or SendDataByte,
 * which wait for status bit 1 to clear, and GetDataByte reads each reply after status bit 0 is
 * set.
 */
using System;
using System.IO;
using System.Linq;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Formats.IntelHex;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Hardware.Intec;
using System.Threading;

namespace Intel.GALDETRO.Hardware.Flash
{
    public class KSC : FlashBase, IFlashDevice, IDisposable
    {
        #region members & constants
        /// <summary>
        /// LoadFCNTRL follows this command with a two-byte length and then the bytes of the control
        /// file.
        /// </summary>
        const byte CMD_FLASH_REPROGRAM = 0x91;
        const byte CMD_PROGRAM_INIT = 0x05;     // 05h Prepares for programming. Start by writing “03H” to DATA Ports
        const byte CMD_ERASE_BLOCK = 0x03;      // 03h Erases currently selected block (defaults to block 0)    KSC BRD CMD_BLOCK_ERASE
        const byte CMD_DISABLE_NMI = 0x93;
        const byte CMD_GET_SWITCH_STATUS = 0x0A;  // 0Ah Reads states of onboard switches          KSC BRD CMD_GET_SWITCH_STATUS
        const byte CMD_SET_FLASH_WRITE_ADDRESS = 0x07;  // 07h Sets the flash write address              KSC BRD CMD_SET_FLASH_WRITE_ADDRESS
        const byte CMD_PROGRAM_FLASH_BLOCK = 0x08;      // 08h Writes 128 byte page to flash, auto increments FlashWriteAddress by 128 //KSC BRD CMD_PROGRAM_FLASH_BLOCK
        const byte CMD_INIT_ERASE = 0x01;             //  01h Prepares KSC for erasing the flash memory                    KSC BRD CMD_INIT_ERASE
        const byte CMD_SET_ERASE_BLOCK_NUM = 0x02;    //  02h Selects the block that will be erased when command 03h is te //KSC BRD CMD_SET_BLOCK_NUM
        const byte CMD_LOAD_FLASH_BLOCK = 0x06;       // 06h Loads chosen 128 byte page into RAM                 //KSC BRD CMD_LOAD_FLASH_BLOCK

        /// <summary>
        /// A time budget, not a retry count: the wait loops subtract MINIMUM_SLEEP_INTERVAL_MS per
        /// poll, so 1000 allows 50 sleeps of 20 ms before a TimeoutException.
        /// </summary>
        const int KSC_MAX_TIMEOUT_MS = 1000;
        /// <summary>
        /// Pause between status polls and before each command write or reply read; also the delay
        /// after erase and block-load commands.
        /// </summary>
        const int MINIMUM_SLEEP_INTERVAL_MS = 20;

        /// <summary>
        /// Offset in the image of a four-byte segment length stored most significant byte first;
        /// FlashBlocks reads it before sending anything.
        /// </summary>
        private const int KSCSEGSIZE_OFFSET = 0x2240;
        /// <summary>
        /// Bytes per block sent by FlashBlocks; a last, partial block is padded to this size with
        /// 0xFF.
        /// </summary>
        private const int FBLOCK_SIZE = 128;
        /// <summary>
        /// Offset in the image where the segment payload starts; FlashBlocks copies from here, 128
        /// bytes per block.
        /// </summary>
        private const int KSC_SEGMENT = 0x2000;
        /// <summary>
        /// Status and command share one port number: reads from it return status, writes to it send
        /// a command. Status bit 1 set means the controller cannot take input yet; bit 0 set means
        /// a reply byte is waiting on the data port.
        /// </summary>
        const UInt64 dataPort = 98;
        const UInt64 commandPort = 102;
        const UInt64 statusPort = 102;

        const UInt64 NUM_ERASE_BLOCKS = 2;                 // KSC EVT = 2 blocks ( 0, 1)
        IHostInterface hif;

        /// <summary>
        /// Read with File.ReadAllBytes by LoadFCNTRL on every ProgramFlash(byte[]) call.
        /// </summary>
        string FCNTRL_path = "";
        #endregion
        #region methods

        public KSC()
        {

        }

        /// <summary>
        /// Stores the host interface used for all port I/O and the control file path; the
        /// parameterless constructor sets neither.
        /// </summary>
        public KSC(IHostInterface hif, string FCNTRL_path)
            : this()
        {
            this.hif = hif;
            this.FCNTRL_path = FCNTRL_path;
        }
        #region Interface Program Flash Methods

        public void ProgramFlash(string pathToFile)
        {
            throw new NotSupportedException();
        }

        public Boolean VerifyFlash(string pathToFile)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// The control file is uploaded once, outside the retry loop, so a failure there propagates
        /// at once. Erase, programming-mode entry and block writes form one attempt, and any
        /// exception restarts from the erase. The counter runs from 10 down to 1, so the tenth
        /// failure is rethrown and earlier ones are dropped.
        /// </summary>
        public void ProgramFlash(Byte[] buffer)
        {
            try
            {
                LoadFCNTRL();
            }
            catch (Exception e)
            {
                throw e;
            }

            for (int counter = 10; counter > 0; counter--)
            {
                try
                {
                    EraseKSC();
                    InitProgramming();
                    FlashBlocks(buffer);
                    break;
                }
                catch (Exception f)
                {
                    if (counter <= 1)
                        throw f;

                    continue;
                }
            }
        }

        /// <summary>
        /// Programs the Data bytes through ProgramFlash(byte[]), including its control-file upload
        /// and retries.
        /// </summary>
        public void ProgramFlash(BitsData bitsData)
        {
            try
            {
                ProgramFlash(bitsData.Data);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool VerifyFlash(Byte[] buffer)
        {
            return true;
        }

        public bool VerifyFlash(BitsData bitsData)
        {
            try
            {
                return VerifyFlash(bitsData.Data);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ReloadDevice()
        {
        }

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// InitErase must succeed, with a zero reply, before any block is erased.
        /// </summary>
        private void EraseKSC()
        {
            try
            {
                InitErase();
                EraseBlocks();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends CMD_INIT_ERASE and requires a zero reply byte; any other value throws and ends the
        /// current attempt in ProgramFlash.
        /// </summary>
        private void InitErase()
        {
            try
            {
                // reset block erase index
                Thread.Sleep(50);

                byte status = 0xff;
                SendCommandByte(CMD_INIT_ERASE);

                Thread.Sleep(50);
                status = GetDataByte();
                if (status != 0)
                    throw new Exception("Error: KSC could not initialize erase mode");

                Thread.Sleep(50);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// For each block it selects the block, sends the block number as one data byte, issues the
        /// erase, waits 20 ms and requires a zero reply. Blocks go in order from 0, and the first
        /// non-zero reply throws with that block's number.
        /// </summary>
        private void EraseBlocks()
        {
            try
            {
                Thread.Sleep(50);
                SetProgressBarMax((int)NUM_ERASE_BLOCKS);
                UpdateProgressBar(0);
                for (UInt64 block = 0; block < NUM_ERASE_BLOCKS; block++)
                {
                    SendCommandByte(CMD_SET_ERASE_BLOCK_NUM);
                    SendDataByte((byte)block);
                    SendCommandByte(CMD_ERASE_BLOCK);
                    Thread.Sleep(MINIMUM_SLEEP_INTERVAL_MS);
                    if (GetDataByte() != 0)
                        throw new Exception(string.Format("Error: Could not erase block number {0}", block));

                    UpdateProgressBar((int)block);
                }
                Thread.Sleep(50);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// A non-zero reply to CMD_PROGRAM_INIT throws, and ProgramFlash retries from the erase.
        /// </summary>
        private void InitProgramming()
        {
            try
            {
                SendCommandByte(CMD_PROGRAM_INIT);
                Thread.Sleep(50);
                if (GetDataByte() != 0)
                    throw new Exception("Error: Could not initiate programming mode");

                Thread.Sleep(50);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The buffer must hold at least 0x2244 bytes for the length field, plus the payload from
        /// 0x2000 onward; otherwise BitConverter or Array.Copy throws.
        /// </summary>
        private void FlashBlocks(Byte[] buffer)
        {
            try
            {
                var arr = buffer.Skip(KSCSEGSIZE_OFFSET).Take(4).ToArray();
                // BitConverter uses host byte order; on a little-endian host the reversal makes
                // bytes 00 00 01 10 read as 0x110 = 272.
                Array.Reverse(arr);
                var KSCSEGSIZE = BitConverter.ToUInt32(arr, 0);

                uint itr = KSC_SEGMENT;
                uint addr = 0;
                uint block_num = 0;

                SetProgressBarMax((int)KSCSEGSIZE);
                UpdateProgressBar(0);

                // Trace for length 272: block 0 copies 128 bytes from 0x2000 to address 0 (144
                // left), block 1 copies 128 to address 128 (16 left), block 2 copies 16, pads 112
                // with 0xFF, writes address 256, and the length reaches 0.
                while (KSCSEGSIZE > 0)
                {
                    // fill in 128 bytes with 0xff
                    Byte[] partialbuffer = Enumerable.Repeat((Byte)0xff, FBLOCK_SIZE).ToArray();
                    var actualsize = Math.Min((uint)FBLOCK_SIZE, KSCSEGSIZE);

                    //fill the block with 128 bytes from the buffer
                    Array.Copy(buffer.Skip((int)itr).ToArray(), partialbuffer, actualsize);

                    addr = block_num * 128;

                    SendCommandByte(CMD_LOAD_FLASH_BLOCK);
                    // Byte addition wraps, so the checksum is the sum of all 128 sent bytes modulo
                    // 256, padding included; the reply after the load must equal it.
                    byte checksum = 0;

                    for (int j = 0; j < FBLOCK_SIZE; j++)
                    {
                        checksum += partialbuffer[j];
                    }

                    SendDataArray(partialbuffer);

                    Thread.Sleep(MINIMUM_SLEEP_INTERVAL_MS);
                    if (GetDataByte() != checksum)
                        throw new Exception(string.Format("KSC Flashing Error: Checksum readback mismatched in block #{0}", block_num));


                    // The write address is sent as three bytes, lowest first, so only its low 24
                    // bits reach the controller.
                    SendCommandByte(CMD_SET_FLASH_WRITE_ADDRESS);
                    SendDataByte((byte)addr);
                    SendDataByte((byte)(addr >> 8));
                    SendDataByte((byte)(addr >> 16));

                    // Commits the loaded block at the set address; a non-zero reply throws and the
                    // whole erase-and-program attempt restarts.
                    SendCommandByte(CMD_PROGRAM_FLASH_BLOCK);
                    if (GetDataByte() != 0)
                        throw new Exception("KSC Flashing Error: Program flash block command failed");

                    block_num++;
                    itr += 128;
                    KSCSEGSIZE -= actualsize;
                    UpdateProgressBar((int)itr - KSC_SEGMENT);
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ReloadFPGA()
        {
        }

        /// <summary>
        /// Sends command 0x91, the file length as two bytes lowest first, and every file byte, then
        /// requires a reply equal to the byte sum modulo 256. Only the low 16 bits of the length
        /// are sent, so a 300-byte file sends 0x2C and then 0x01.
        /// </summary>
        private void LoadFCNTRL()
        {
            try
            {
                System.Threading.Thread.Sleep(50);

                byte[] data;
                byte checksum = 0;
                data = System.IO.File.ReadAllBytes(FCNTRL_path);

                SendCommandByte(CMD_FLASH_REPROGRAM);
                SendDataByte((byte)data.Length);
                SendDataByte((byte)(data.Length >> 8));
                SetProgressBarMax(data.Length);
                UpdateProgressBar(0);

                for (int i = 0; i < data.Length; i++)
                {
                    checksum += data[i];
                    SendDataByte(data[i]);
                    UpdateProgressBar(i);
                }

                if (GetDataByte() != checksum)
                    throw new Exception("Readback checksum doesn't match for control file");

                System.Threading.Thread.Sleep(50);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Retries goes 1000, 980 and on down to 0, and the check at 0 throws after 50 sleeps. A
        /// further 20 ms pause comes before the command write.
        /// </summary>
        private void SendCommandByte(Byte data)
        {

            try
            {
                int Retries = KSC_MAX_TIMEOUT_MS;
                Byte stat = hif.HTIOreadByte(statusPort);

                while ((stat & 0x2) != 0)
                {
                    if (Retries <= 0)
                        throw new TimeoutException("Timed out while waiting for KSC controller to respond");

                    System.Threading.Thread.Sleep(MINIMUM_SLEEP_INTERVAL_MS);
                    Retries = Retries - MINIMUM_SLEEP_INTERVAL_MS;

                    stat = hif.HTIOreadByte(statusPort);
                }
                Thread.Sleep(MINIMUM_SLEEP_INTERVAL_MS);
                hif.HTIOwriteByte(commandPort, data);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Polls status bit 1 with no sleep and no retry limit, then writes the byte to the data
        /// port.
        /// </summary>
        private void SendDataByte(Byte data)
        {
            try
            {
                Byte register = hif.HTIOreadByte(statusPort);

                while ((register & 0x2) != 0)
                {
                    register = hif.HTIOreadByte(statusPort);
                }
                hif.HTIOwriteByte(dataPort, data);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Checks the ready bit once before the first byte; each byte then goes through
        /// SendDataByte, which waits on the same bit again.
        /// </summary>
        private void SendDataArray(Byte[] data)
        {

            try
            {
                Byte register = hif.HTIOreadByte(statusPort);

                while ((register & 0x2) != 0)
                {
                    register = hif.HTIOreadByte(statusPort);
                }
                for (int i = 0; i < data.Length; i++)
                {
                    SendDataByte(data[i]);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uses the same 1000 ms budget and 20 ms steps as SendCommandByte, then pauses 20 ms and
        /// reads the data port. Callers compare the byte with 0 for success or with a computed
        /// checksum.
        /// </summary>
        private Byte GetDataByte()
        {
            Byte data = 0x00;
            try
            {
                int Retries = KSC_MAX_TIMEOUT_MS;
                Byte stat = hif.HTIOreadByte(statusPort);

                while ((stat & 1) == 0)
                {
                    if (Retries <= 0)
                        throw new TimeoutException("Timed out while waiting for KSC controller to respond");

                    System.Threading.Thread.Sleep(MINIMUM_SLEEP_INTERVAL_MS);
                    Retries = Retries - MINIMUM_SLEEP_INTERVAL_MS;

                    stat = hif.HTIOreadByte(statusPort);
                }
                Thread.Sleep(MINIMUM_SLEEP_INTERVAL_MS);
                data = hif.HTIOreadByte(dataPort);
            }
            catch (Exception e)
            {
                throw e;
            }

            return data;
        }
        #endregion
    }
}

/*
 * Drives a memory-mapped flash controller at baseAddress + unitBaseAddress to program an MCU's
 * flash and read it back, one byte per command. Each operation writes PARAMS0, CMD and PARAMS1,
 * then ExecuteFlashCommand starts it and polls STATUS bit 31; read results come back in the low
 * byte of STATUS. ProgramFlash and VerifyFlash first run Initialize if it has not yet succeeded;
 * Initialize resets the controller, selects deviceIndex and checks a sync reply. Programming
 * erases once and writes 256-byte pages, while verification compares each byte and stops at the
 * first mismatch. QspiConstants supplies the register offsets and command values.
 */
using System;
using System.Linq;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Formats.IntelHex;
using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.Flash
{
    public class Mcu_ATUSB1287: FlashBase, IFlashDevice, IDisposable
    {
        #region members & constants
        IHostInterface hif;
        uint sectorSize;
        uint numberOfSectors;
        uint dramBaseAdress;
        /// <summary>
        /// Page size used to split the image; it is 0 until Initialize sets it to 256.
        /// </summary>
        uint ramPageSize;
        /// <summary>
        /// Summed with each QspiConstants offset to form every register address.
        /// </summary>
        UInt64 baseAddress, unitBaseAddress;
        /// <summary>
        /// Set only when Initialize completes, so the next ProgramFlash or VerifyFlash call runs
        /// Initialize again after a failed one.
        /// </summary>
        bool initialized;
        /// <summary>
        /// ORed into PARAMS1 when Initialize releases reset; values above 3 also set bits beyond
        /// the two that are cleared.
        /// </summary>
        byte deviceIndex;
        #endregion
        #region methods
        #region Constructors
        public Mcu_ATUSB1287()
        {

        }

        public Mcu_ATUSB1287(IHostInterface hif, UInt64 baseAddress, UInt64 unitBaseAddress, byte deviceIndex)            
        {
            this.hif = hif;
            this.baseAddress = baseAddress;
            this.unitBaseAddress = unitBaseAddress;
            this.initialized = false;
            this.deviceIndex = deviceIndex;
        } 
        #endregion
        
        #region Interface Methoeds
        public void Dispose()
        {
            
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Starts the operation already set up in PARAMS0, CMD and PARAMS1 and busy-polls STATUS
        /// until bit 31 is set. The limit counts reads, not time: with TIMEOUT_THRESHOLD at 200,
        /// the 201st read with bit 31 clear throws TimeoutException.
        /// </summary>
        private void ExecuteFlashCommand()
        {
            int TimeOutCounter = 0;
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_START, QspiConstants.FLASH_P_START_GO);
            while ((hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_STATUS) >> 31) == 0)
            {
                TimeOutCounter++;
                if (TimeOutCounter > QspiConstants.TIMEOUT_THRESHOLD)
                {
                    throw new TimeoutException("Transaction timed out when waiting for MCU Flash Status");
                }
            }
        }

        /// <summary>
        /// Issues the fixed sync command and returns the low byte of STATUS; Initialize treats 0x53
        /// as in sync.
        /// </summary>
        private uint McuProgSync()
        {
            try
            {
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, 0x00020002);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, 0xAC53AC53);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 0x703);
                ExecuteFlashCommand();
                return (hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_STATUS) & 0xFF);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// After the erase command completes it waits a fixed 5 s instead of polling, so
        /// ProgramFlash writes no page until that wait ends.
        /// </summary>
        private void EraseSector()
        {
            try
            {
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_ERASE);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, 0xAC800000);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 0x303);
                ExecuteFlashCommand();
                System.Threading.Thread.Sleep(5000);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sets the page size and writes PARAMS2, then pulses reset twice: it sets bits 0 and 1 of
        /// PARAMS1 to 01, waits 1 s, writes deviceIndex into them and waits 1 s. If sync does not
        /// answer 0x53, it writes 1 and then 3 to all of PARAMS1 and tries sync once more before
        /// throwing.
        /// </summary>
        private void Initialize()
        {
            try
            {
                sectorSize = 0x00020000;
                numberOfSectors = 0x200;
                dramBaseAdress = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_DPRAM_BASE_ADDR);
                ramPageSize = 256;

                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS2, 0xFEFEFE60);
                // PARAMS1 is read back before each change so only bits 0 and 1 are altered; the
                // 64-bit mask clears them, and the cast keeps the low 32 bits.
                UInt32 tmp = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1);

                //// Reset the controller
                tmp = (UInt32)(tmp & 0xFFFFFFFFFFFFFFFC); // clearing last and second last bit
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, tmp | 0x01);

                System.Threading.Thread.Sleep(1000);


                //// Deactivate reset
                tmp = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1);
                tmp = (UInt32)(tmp & 0xFFFFFFFFFFFFFFFC);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, tmp | deviceIndex);

                // sleep 1 second
                System.Threading.Thread.Sleep(1000);

                // Reset the controller
                tmp = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1);
                tmp = (UInt32)(tmp & 0xFFFFFFFFFFFFFFFC);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, tmp | 0x01);

                System.Threading.Thread.Sleep(1000);

                // Deactivate reset
                tmp = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1);
                tmp = (UInt32)(tmp & 0xFFFFFFFFFFFFFFFC);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, tmp | deviceIndex);

                System.Threading.Thread.Sleep(1000);

                if (McuProgSync() != 0x53)
                {
                    // sleep 100 ms
                    System.Threading.Thread.Sleep(100);
                    // These writes replace all of PARAMS1, unlike the masked writes above.
                    hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 1u);
                    // sleep 50 ms
                    System.Threading.Thread.Sleep(50);

                    hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 3u);
                    // sleep 50 ms
                    System.Threading.Thread.Sleep(50);

                    if (McuProgSync() != 0x53)
                        throw new Exception("MCU flash is out of sync: Initialize:: McuProgSync");
                }

                initialized = true;
            }
            catch (Exception e)
            {
                // Any failure, including a TimeoutException from ExecuteFlashCommand, is rethrown
                // as a plain Exception carrying only the original message.
                throw new Exception("Exception caught when trying to initialize: " + e.Message);
            }
        }
        #endregion
        #region Programming Methods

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
        /// Sends one command per byte and then a commit command with the page address. Each byte
        /// command is ((FLASH_P_PARAMS0_WRITE * 0x10 + high * 8) * 0x10000 + i / 2) * 0x100 + byte,
        /// where high is 1 for odd i, so two bytes share each word index. With the constant at 4,
        /// byte 0xAB at i = 5 gives 0x480002AB, and byte 0x12 at i = 0 gives 0x40000012.
        /// </summary>
        private void ProgramPage(Byte[] buffer, uint pageAddress)
        {
            try
            {
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_WRITE);

                uint data = 0;
                uint high = 0;

                for (int i = 0; i < buffer.Length; i++)
                {
                    // FLASH_P_PARAMS0_WRITE is both the PARAMS0 value and the top field of each
                    // command word, so changing it changes both.
                    data = QspiConstants.FLASH_P_PARAMS0_WRITE;
                    if (i % 2 == 0)
                    {
                        high = 0;
                    }
                    else
                    {
                        high = 1;
                    }

                    data = ((data * 0x10
                        + high * 0x08) * 0x10000 + ((uint)(i / 2))) * 0x100 + buffer[i];

                    hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, data);
                    hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 0x703);
                    ExecuteFlashCommand();
                }
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_WRITE);
                // The byte address is halved to a word address; pageAddress 512 gives (0x4C0000 +
                // 256) * 0x100 = 0x4C010000.
                data = (0x4C0000 + (pageAddress >> 1)) * 0x100;
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, data);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 0x703);
                ExecuteFlashCommand();
                System.Threading.Thread.Sleep(5);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #endregion

        /// <summary>
        /// Initialize must run before bufferPart is allocated, since it changes ramPageSize from 0
        /// to 256. One erase covers the whole write, and pages then go to byte addresses 0, 256,
        /// 512 and so on.
        /// </summary>
        public void ProgramFlash(Byte[] buffer)
        {
            if (!initialized)
                Initialize();
            UInt32 i, numOfPages;
            byte[] bufferPart = new byte[ramPageSize];
            try
            {
                EraseSector();

                // Integer division already drops the remainder before Math.Floor, so 1000 bytes
                // give 3 full pages covering 768 bytes.
                numOfPages = Convert.ToUInt32(Math.Floor((double)(buffer.Length / ramPageSize)));

                SetProgressBarMax((int)numOfPages);
                UpdateProgressBar(0);

                for (i = 0; i < numOfPages; i++)
                {
                    UpdateProgressBar((int)i);
                    // Each full page overwrites all 256 bytes of the reused bufferPart, so no
                    // bytes carry over between pages.
                    Array.Copy(buffer, i * ramPageSize, bufferPart, 0L, ramPageSize);

                    try
                    {
                        // A failed page write is tried once more with the same data; a second
                        // failure propagates out of ProgramFlash.
                        ProgramPage(bufferPart, ramPageSize * i);
                    }
                    catch (Exception)
                    {
                        ProgramPage(bufferPart, ramPageSize * i);
                    }

                    UpdateProgressBar((int)i);
                }

                // Leftover bytes go into a fresh 0xFF-filled page at the next address: for 1000
                // bytes, 232 bytes are written at 768 and the other 24 stay 0xFF. An empty buffer
                // writes nothing after the erase.
                if (buffer.Length > (i * ramPageSize))
                {
                    bufferPart = Enumerable.Repeat((Byte)0xff, (int)ramPageSize).ToArray();
                    Array.Copy(buffer, i * ramPageSize, bufferPart, 0L, buffer.Length - (i * ramPageSize));

                    try
                    {
                        ProgramPage(bufferPart, ramPageSize * i);
                    }
                    catch (Exception)
                    {
                        ProgramPage(bufferPart, ramPageSize * i);
                    }
                }
            }	
            catch (Exception e)
            {
                throw e;
            }
        }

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

        /// <summary>
        /// Reads back one byte per command from address 0 for the whole buffer length and compares
        /// each with buffer[i]. On the first mismatch it reports the expected byte, the byte read
        /// and the index through SendErrorMessage, then returns false. Progress advances once every
        /// 10 bytes.
        /// </summary>
        public bool VerifyFlash(Byte[] buffer)
        {
            bool fw_ok = true;
            if (!initialized)
                Initialize();
            try
            {
                SetProgressBarMax((int)(buffer.Length/10));
                UpdateProgressBar(0);

                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, 0x00010003);
                
                
                uint data;
                uint high;
                uint data_read;
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (i % 10 == 0)
                    {
                        UpdateProgressBar(i / 10);
                    }
                    data = 2;
                    if (i % 2 == 0)
                    {
                        high = 0;
                    }
                    else
                    {
                        high = 1;
                    }
                    // Same layout as the byte-write command in ProgramPage, with 2 in place of the
                    // write value and no data byte: i = 3 gives high 1, word 1 and 0x28000100. The
                    // byte read comes back in the low 8 bits of STATUS.
                    data = ((data * 0x10 + high * 0x08) * 0x10000 + ((uint)(i / 2))) * 0x100;
                    hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, data);
                    hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 0x703);
                    ExecuteFlashCommand();
                    data_read = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_STATUS) & 0xFF;
                    if (data_read != buffer[i])
                    {
                        fw_ok = false;
                        SendErrorMessage(string.Format("Error! Expected:{0:x2} , Read:{1:x2} , Address:{2:x8}", buffer[i], data_read, i));
                        break;
                    }

                }

                // An empty buffer reads nothing and returns true.
                return fw_ok;
            }
            catch (Exception e)
            {
                throw e;
            }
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



        /// <summary>
        /// Writes 1 and then 0 to all of PARAMS1, which also clears the deviceIndex bits set by
        /// Initialize; initialized stays true, so later calls do not run Initialize again.
        /// </summary>
        public void ReloadFPGA()
        {
            try
            {
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 1u);	// Reload Fpga
                System.Threading.Thread.Sleep(1000);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, 0);	// Reload Fpga
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }
   #endregion



    /// <summary>
    /// Offsets here are added to baseAddress + unitBaseAddress. The fields are static and not
    /// readonly, so assigning one changes it for every user in the process.
    /// </summary>
    public class QspiConstants
    {
        public QspiConstants() { }

        /// <summary>
        /// ExecuteFlashCommand counts STATUS reads against this value, not milliseconds.
        /// </summary>
        public static uint TIMEOUT_THRESHOLD = 200;
        public static uint ERASE_TIMOUR_THRESHOLD = 300;
        public static uint RAM_PAGE_SIZE =256;

        public static uint OFFSET_FLASH_P_PARAMS0 = 4;
        public static uint OFFSET_FLASH_P_PARAMS1 = 8;
        public static uint OFFSET_FLASH_P_PARAMS2 = 12;
        public static uint OFFSET_FLASH_P_START = 16;
        public static uint OFFSET_FLASH_P_STATUS = 20;
        public static uint OFFSET_FLASH_P_BASE_FREQ = 24;
        public static uint OFFSET_FLASH_P_ERASE_PROG_TO = 32;
        public static uint OFFSET_FLASH_P_PAGE_SZIE = 36;
        public static uint OFFSET_FLASH_P_SECTORS = 40;
        public static uint OFFSET_FLASH_P_FLASH_SIZE = 44;
        public static uint OFFSET_FLASH_P_DPRAM_BASE_ADDR = 48;
        public static uint OFFSET_FLASH_P_DPRAM_SIZE = 52;
        public static uint OFFSET_FLASH_P_FPGA_REPROGRAM_START_ADDRESS = 60;
        public static uint OFFSET_FLASH_P_CMD = 64;
        public static uint OFFSET_FLASH_P_DATA = 96;


        public static uint FLASH_P_CMD_WRITE_ENABLE = 0x6000000;
        public static uint FLASH_P_PARAMS0_WRITE_ENABLE = 0x01;
        public static uint FLASH_P_START_GO = 1;
        public static uint FLASH_P_CMD_UNLOCK = 0xE5000000;
        public static uint FLASH_P_PARAMS0_UNLOCK = 65540; // 0x00010004u;
        public static uint FLASH_P_PARAMS1_UNLOCK = 768;
        public static byte UNLOCK_REG = 0;

        public static uint FLASH_P_CMD_VERIFY_UNLOCK =0xE5000000;
        public static uint FLASH_P_PARAMS0_VERIFY_UNLOCK =65540; // 0x00010004u;
        public static uint FLASH_P_PARAMS1_VERIFY_UNLOCK = 768;

        public static uint FLASH_P_CMD_ERASE = 0xD8000000;
        public static uint FLASH_P_PARAMS0_ERASE = 0x04;

        public static uint FLASH_P_CMD_READ_FLAG = 0x70000000;
        public static uint FLASH_P_PARAMS0_READ_FLAG = 65537; //0x00010001;
        public static uint FLASH_P_PARAMS1_READ_FLAG = 1792;


        public static uint FLASH_P_CMD_WRITE = 0x02000000;
        /// <summary>
        /// ProgramPage also uses this as the top field of every byte-write command word.
        /// </summary>
        public static uint FLASH_P_PARAMS0_WRITE = 0x4;//0x00000004u;
        public static uint FLASH_P_PARAMS1_WRITE = 768;

        public static int FLASH_P_PARAMS0_WRITE_ADDR_OFFSET = 16;

        public static uint FLASH_P_CMD_READ = 0x03000000;
        public static uint FLASH_P_PARAMS0_READ = 4;
        public static uint FLASH_P_PARAMS1_READ = 1792;
        public static int FLASH_P_PARAMS0_READ_ADDR_OFFSET = 16;

        public static uint FLASH_P_CMD_CLEAR_FLAG = 0x50000000;
        public static uint FLASH_P_PARAMS0_CLEAR_FLAG = 1;
        public static uint FLASH_P_PARAMS1_CLEAR_FLAG = 1792;
        public static uint FLASH_P_RELOAD_FPGA = 0x10;
        
    }
    

    internal enum ErrorHandlerMap
    {
        UNKNOWN_ERROR = 0,
        PROGRAM_ERROR,
        ERASE_ERROR,
        NO_ERRORS
    }

    internal enum FlashOperations
    {
        ERASE = 0,
        WRITE,
        READ,
        UNBLOCK,
        READ_CONFIG,
        ERR_CLEAR_FLOW
    }
}

/*
 * Drives a serial flash through a register-mapped controller reached over a host interface. Each
 * flash operation loads a command word and up to two parameter words into controller registers,
 * and ExecuteFlashCommand then starts it and polls for completion. Page data moves through a data
 * RAM window: it is written word by word before a page program and read back after a page read.
 * The geometry (sector size, sector count, RAM page size and RAM base) is read once, on the first
 * ProgramFlash or VerifyFlash call, and all later address and size arithmetic depends on it.
 * Programming erases the covered sectors before writing pages, and verification reads back and
 * compares byte by byte.
 */
namespace Intel.GALDETRO.Hardware.Flash
{
    using Intel.GALDETRO.Common.Data;
    using Intel.GALDETRO.Services.HostInterface;
    using System;
    using System.Linq;
    using System.Threading;

    public class Flash_N25Q128 : FlashBase, IFlashDevice, IDisposable
    {
        /// <summary>
        /// Transport for every register read and write; no method checks it for null.
        /// </summary>
        private IHostInterface hif;
        /// <summary>
        /// Sector size in bytes as reported by the controller; erase addresses step by this value.
        /// </summary>
        private UInt32 sectorSize;
        /// <summary>
        /// Flash size divided by sectorSize with integer division, so a partial trailing sector is
        /// dropped; this bounds the input size that VerifyFlash accepts.
        /// </summary>
        private UInt32 numberOfSectors;
        /// <summary>
        /// Offset of the data RAM window. It is added to baseAddress only, not to unitBaseAddress
        /// as the command registers are.
        /// </summary>
        private UInt32 dramBaseAdress;
        /// <summary>
        /// Bytes moved per page program or page read; it also sets the length of each word loop
        /// over the RAM window.
        /// </summary>
        private UInt32 ramPageSize;
        /// <summary>
        /// Command registers are addressed as baseAddress + unitBaseAddress + register offset.
        /// </summary>
        private ulong baseAddress;
        private ulong unitBaseAddress;
        /// <summary>
        /// Set only after Initialize has read every geometry register; until then all geometry
        /// fields are zero.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Written into the low two bits of the PARAMS1 register during Initialize.
        /// </summary>
        private byte deviceIndex;

        /**** PUBLIC FUNCTIONS ****/
        #region PUBLIC FUNCTIONS

        /**** HIF INITIALIZATION ****/
        public Flash_N25Q128() : base() { }
        /// <summary>
        /// Stores addresses only; no hardware access happens until the first program or verify call
        /// triggers Initialize.
        /// </summary>
        public Flash_N25Q128(IHostInterface hif, ulong baseAddress, ulong unitBaseAddress, byte deviceIndex) : this()
        {
            this.hif = hif;
            this.baseAddress = baseAddress;
            this.unitBaseAddress = unitBaseAddress;
            this.initialized = false;
            this.deviceIndex = deviceIndex;
        }


        /**** USER FUNCTIONS ****/
        public void Dispose()
        {
        }
        public void ProgramFlash(string pathToFile)
        {
            throw new System.NotImplementedException();
        }
        public bool VerifyFlash(string pathToFile)
        {
            throw new System.NotImplementedException();
        }
        public void ProgramFlash(Byte[] buffer)
        {
            // Lazy initialization must run before any size arithmetic below, because the geometry
            // fields start at zero.
            if (!initialized)
            {
                Initialize();
            }
            UInt32 i;
            UInt32 numberOfPages;
            UInt32 numberOfSectorsToErase;
            // Sized from ramPageSize, so it must come after Initialize.
            Byte[] ramPageBuffer = new Byte[ramPageSize];
            try
            {
                // Clean bits when accessing the HIF flash primitive
                ClearFlagStatus();
                // Compute the number of pages
                numberOfPages = Convert.ToUInt32(Math.Floor((double)buffer.Length / (double)ramPageSize));
                // Pages round down, and a partial last page is handled after the loop; sectors
                // round up, so a tail smaller than a sector is still erased. Example: 1000 bytes
                // with 256-byte pages and 65536-byte sectors gives 3 full pages and 1 sector to
                // erase.
                numberOfSectorsToErase = Convert.ToUInt32(Math.Ceiling((double)buffer.Length / (double)sectorSize));
                SetProgressBarMax((int)numberOfSectorsToErase);
                UpdateProgressBar(0);
                // Erase Sectors
                for (i = 0; i < numberOfSectorsToErase; i++)
                {
                    // Each erase gets exactly one retry; an exception from the second attempt
                    // propagates out of ProgramFlash.
                    try
                    {
                        EraseSector(i * sectorSize);
                    }
                    catch (Exception)
                    {
                        EraseSector(i * sectorSize);
                    }
                    UpdateProgressBar((int)i);
                }
                // Program pages
                SetProgressBarMax((int)numberOfPages);
                UpdateProgressBar(0);
                for (i = 0; i < numberOfPages; i++)
                {
                    // Copies page i from buffer offset i * ramPageSize. The flash address passed
                    // below equals that offset, so the data lands at the same position it has in
                    // buffer, starting at flash address 0.
                    Array.Copy(buffer, i * ramPageSize, ramPageBuffer, 0, ramPageSize);
                    // As with erase, each page gets one retry.
                    try
                    {
                        ProgramPage(ramPageBuffer, ramPageSize * i);
                    }
                    catch (Exception)
                    {
                        ProgramPage(ramPageBuffer, ramPageSize * i);
                    }
                    UpdateProgressBar((int)i);
                }
                // Program missing section
                if (buffer.Length > i * ramPageSize)
                {
                    // A fresh page is filled with 0xFF, so the bytes past the data are written as
                    // 0xFF and ProgramPage still receives a full page.
                    ramPageBuffer = Enumerable.Repeat((Byte)0xFF, (int)ramPageSize).ToArray();
                    // Copies only the tail; in the example, bytes 768 to 999 go to the start of
                    // the page, which is programmed at flash address 768.
                    Array.Copy(buffer, i * ramPageSize, ramPageBuffer, 0, (buffer.Length - (i * ramPageSize)));
                    try
                    {
                        ProgramPage(ramPageBuffer, ramPageSize * i);
                    }
                    catch (Exception)
                    {
                        ProgramPage(ramPageBuffer, ramPageSize * i);
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        public void ProgramFlash(BitsData bitsData)
        {
            try
            {
                // Goes through the byte-array overload, including its lazy Initialize.
                ProgramFlash(bitsData.Data);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        public bool VerifyFlash(Byte[] buffer)
        {
            if (!initialized)
            {
                Initialize();
            }
            try
            {
                // Sized for the whole flash (sectorSize * numberOfSectors), although only the
                // first buffer.Length bytes are compared.
                Byte[] flashBuffer = new Byte[sectorSize * numberOfSectors];
                Byte[] ramPageBuffer = new Byte[ramPageSize];
                // Inputs longer than the flash are rejected before any read.
                if (buffer.Length > sectorSize * numberOfSectors)
                {
                    throw new Exception("Could not verify Flash as compare input is larger than Flash size");
                }
                UInt32 i;
                // Whole pages only, as in ProgramFlash; the tail is read separately below.
                UInt32 numberOfPages = Convert.ToUInt32(Math.Floor((double)buffer.Length / (double)ramPageSize));

                // Clean bits when accessing the HIF flash primitive
                ClearFlagStatus();

                // Setup progress
                SetProgressBarMax((int)numberOfPages);
                UpdateProgressBar(0);

                for (i = 0; i < numberOfPages; i++)
                {
                    // Reads page i from flash address i * ramPageSize and places it at the same
                    // offset in flashBuffer.
                    ReadPage(ref ramPageBuffer, ramPageSize * i);
                    Array.Copy(ramPageBuffer, 0, flashBuffer, ramPageSize * i, ramPageSize);

                    UpdateProgressBar((int)i);
                }
                if (buffer.Length > i * ramPageSize)
                {
                    // Reads a whole page but copies only the bytes the input covers.
                    ReadPage(ref ramPageBuffer, ramPageSize * i);
                    Array.Copy(ramPageBuffer, 0, flashBuffer, ramPageSize * i, buffer.Length - (i * ramPageSize));
                }

                Boolean verified = true;
                // Compares every byte with no early exit; the result is false if any byte differs.
                for (i = 0; i < buffer.Length; i++)
                {
                    if (flashBuffer[i] != buffer[i])
                    {
                        verified = false;
                    }
                }
                return verified;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        public bool VerifyFlash(BitsData bitsData)
        {
            try
            {
                return this.VerifyFlash(bitsData.Data);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        public void ReloadFPGA()
        {
            // A single write to the start register with the reload value. It does not go through
            // ExecuteFlashCommand, so completion is not polled, and Initialize is not required.
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_START, QspiConstants.FLASH_P_RELOAD_FPGA);
        }
        #endregion
        /**** PRIVATE FUNCTIONS ****/


        private void Initialize()
        {
            UInt32 params0 = 0;
            try
            {
                // Read HIF for Flash properties
                params0 = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1);
                // Clears the low two bits of PARAMS1 and ORs in deviceIndex, keeping the other
                // bits; for example, a read of 0x07 with deviceIndex 1 writes 0x05. This happens
                // before the geometry registers are read.
                params0 = (UInt32)(params0 & ~(UInt64)(0x03));
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, params0 | deviceIndex);
                sectorSize = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_SECTORS);
                // A zero sector size makes this integer division throw DivideByZeroException,
                // which the catch rewraps as an initialization error.
                numberOfSectors = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_FLASH_SIZE) / sectorSize;
                dramBaseAdress = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_DPRAM_BASE_ADDR);
                ramPageSize = hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PAGE_SZIE);

                // Reached only if every read succeeded; on any failure initialized stays false, so
                // the next call runs Initialize again.
                initialized = true;
            }
            catch (Exception exp)
            {
                throw new Exception("Exception caught when trying to initialize: " + exp.Message);
            }
        }
        /// <summary>
        /// Sent before every erase and page program. Failures, including an ExecuteFlashCommand
        /// timeout, are rewrapped with the write-enable context.
        /// </summary>
        private void WriteEnable()
        {
            try
            {

                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_WRITE_ENABLE);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_WRITE_ENABLE);
                ExecuteFlashCommand();

            }
            catch (Exception exp)
            {
                throw new Exception("Exception caught when trying to Enable Write : " + exp.Message);
            }
        }
        /// <summary>
        /// Runs two controller commands: an unlock with QspiConstants.UNLOCK_REG staged at the
        /// start of the data RAM window, then a verify whose result is read from the data register.
        /// Bit 7 of that register must be set, or the method throws.
        /// </summary>
        private void UnlockSector(UInt32 sectorAddress)
        {
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_UNLOCK | sectorAddress);
            hif.HTwriteUint(baseAddress + dramBaseAdress, QspiConstants.UNLOCK_REG);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_UNLOCK);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, QspiConstants.FLASH_P_PARAMS1_UNLOCK);
            ExecuteFlashCommand();
            hif.HTwriteUint(unitBaseAddress + baseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_VERIFY_UNLOCK);
            hif.HTwriteUint(unitBaseAddress + baseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_VERIFY_UNLOCK);
            hif.HTwriteUint(unitBaseAddress + baseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, QspiConstants.FLASH_P_PARAMS1_VERIFY_UNLOCK);
            ExecuteFlashCommand();
            if (((hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_DATA) >> 7) & 0x01) != 0x01)
            {
                throw new Exception("Error handling is not implemented");
            }
        }
        private void EraseSector(UInt32 sectorAddress)
        {
            UInt32 timeout = 0;
            WriteEnable();
            // The sector byte address is ORed into the command word, the same way the program and
            // read commands carry their addresses.
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_ERASE | sectorAddress);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_ERASE);
            ExecuteFlashCommand();
            // Polls the flag status every 10 ms. After ERASE_TIMOUR_THRESHOLD failed polls it
            // tries to clear the flags and then throws; if the clear also fails, the clear
            // failure's message is carried instead.
            while (!ReadFlagStatus())
            {
                timeout++;
                if (timeout > QspiConstants.ERASE_TIMOUR_THRESHOLD)
                {
                    try
                    {
                        ClearFlagStatus();
                    }
                    catch (Exception exp)
                    {
                        throw new Exception("Timed out when waiting for ERASE, Critical Error: " + exp.Message);
                    }
                    throw new Exception("Timed out when waiting for ERASE");
                }
                Thread.Sleep(10);
            }
        }
        private void ProgramPage(Byte[] buffer, UInt32 pageAddress)
        {
            // Enable Write
            WriteEnable();


            if (buffer.Length > ramPageSize)
            {
                throw new Exception("Buffer too big, must be at most 256 bytes when trying to write address: " + pageAddress);
            }
            if (buffer.Length == 0)
            {
                throw new Exception("Buffer is empty when trying to write address: " + pageAddress);
            }
            try
            {
                // Copies the page into the data RAM window one 32-bit word at a time, in
                // BitConverter byte order. The buffer length must be a multiple of 4, because
                // ToUInt32 throws when fewer than 4 bytes remain; both ProgramFlash callers pass
                // ramPageSize-length buffers.
                for (int i = 0; i < buffer.Length; i = i + 4)
                {
                    hif.HTwriteUint(baseAddress + dramBaseAdress + (UInt32)i, BitConverter.ToUInt32(buffer, i));
                }

                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_WRITE | pageAddress);
                // PARAMS0 carries the byte count shifted into its field, so the controller
                // programs buffer.Length bytes.
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_WRITE | (UInt32)(buffer.Length << QspiConstants.FLASH_P_PARAMS0_WRITE_ADDR_OFFSET));
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, QspiConstants.FLASH_P_PARAMS1_WRITE);
                ExecuteFlashCommand();
                // Wait for a while
                Thread.Sleep(10);
                // A single check after a fixed 10 ms wait, not a polling loop as in EraseSector.
                if (!ReadFlagStatus())
                {
                    try
                    {
                        ClearFlagStatus();
                    }
                    catch (Exception exp)
                    {
                        throw new Exception("Timed out when waiting for PROGRAM, Critical Error: " + exp.Message);
                    }
                    throw new Exception("Timed out when waiting for PROGRAM");
                }
            }
            catch (Exception exp)
            {
                // The rewrapped message carries the page address, which the caller's retry does
                // not otherwise report.
                throw new Exception("Exception caught when trying to write address: " + pageAddress + " : " + exp.Message);
            }
        }
        /// <summary>
        /// Mirrors ProgramPage: it issues the read with the length in PARAMS0, waits for
        /// completion, then copies the RAM window out word by word. The ref parameter is never
        /// reassigned, so the caller's array is filled in place.
        /// </summary>
        private void ReadPage(ref Byte[] buffer, UInt32 pageAddress)
        {
            try
            {
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_READ | pageAddress);
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_READ | (UInt32)(buffer.Length << QspiConstants.FLASH_P_PARAMS0_READ_ADDR_OFFSET));
                hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, QspiConstants.FLASH_P_PARAMS1_READ);
                ExecuteFlashCommand();

                for (int i = 0; i < buffer.Length; i = i + 4)
                {
                    UInt32 regValue = hif.HTreadUint(baseAddress + dramBaseAdress + (UInt32)i);
                    Buffer.BlockCopy(BitConverter.GetBytes(regValue), 0, buffer, i, sizeof(UInt32));
                }
            }
            catch (Exception exp)
            {
                throw new Exception("Exception caught when trying to read address: " + pageAddress + " : " + exp.Message);
            }
        }
        private Boolean ReadFlagStatus()
        {
            // Send read flag status
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_READ_FLAG);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_READ_FLAG);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, QspiConstants.FLASH_P_PARAMS1_READ_FLAG);
            ExecuteFlashCommand();
            // Wait and read data
            if ((hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_STATUS) & 0xFF) != 0x80)
            {
                return false;
            }
            return true;
        }
        private void ExecuteFlashCommand()
        {
            int timeout = 0;
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_START, QspiConstants.FLASH_P_START_GO);
            while ((hif.HTreadUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_STATUS) >> 31) == 0) //Wait for done to be 1
            {
                // Busy-waits with no sleep, so TIMEOUT_THRESHOLD counts register reads rather than
                // elapsed time; exceeding it throws TimeoutException, which callers rewrap.
                timeout++;
                if (timeout > QspiConstants.TIMEOUT_THRESHOLD)
                {
                    throw new TimeoutException("Transaction timed out when waiting for Flash Status");
                }
            }
        }

        private void UnlockAllSectors()
        {
            UInt32 i = 0;
            try
            {
                // Unlocks sectors in order from address 0; the catch reports the failing sector's
                // byte address, sectorSize * i.
                for (i = 0; i < numberOfSectors; i++)
                {
                    UnlockSector(sectorSize * i);
                }
            }
            catch (Exception exp)
            {
                throw new Exception("Exception caught when trying to unlock sector: " + sectorSize * i + " : " + exp.Message);
            }
        }
        private void EraseAllSectors()
        {
            UInt32 i = 0;
            try
            {
                // Erases every sector from address 0 upward and stops at the first sector whose
                // erase throws.
                for (i = 0; i < numberOfSectors; i++)
                {
                    EraseSector(sectorSize * i);
                }
            }
            catch (Exception exp)
            {
                throw new Exception("Exception caught when trying to erase sector: " + sectorSize * i + " : " + exp.Message);
            }
        }
        private void ClearFlagStatus()
        {
            // Runs before each program or verify pass and after erase or program timeouts. It
            // confirms the clear by reading the flag status back and throws if the low byte is not
            // 0x80.
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_CMD, QspiConstants.FLASH_P_CMD_CLEAR_FLAG);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS0, QspiConstants.FLASH_P_PARAMS0_CLEAR_FLAG);
            hif.HTwriteUint(baseAddress + unitBaseAddress + QspiConstants.OFFSET_FLASH_P_PARAMS1, QspiConstants.FLASH_P_PARAMS1_CLEAR_FLAG);
            ExecuteFlashCommand();
            if (!ReadFlagStatus())
            {
                throw new Exception("Exception when trying to reset flash controller after an error");
            }
        }
    }
}

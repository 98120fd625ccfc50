/*
 * Programs a flash device through a register-level controller reached over IHostInterface. The
 * controller has four registers, a program buffer, a control word, an address and a status word,
 * each at an offset added to BaseAddress. ProgramFlash drives the whole flow: it reads the block
 * size, block count and poll limits from device registers, checks a configuration value, unlocks
 * and erases every block, then writes the image in 4 KiB chunks, reading each chunk back and
 * comparing it before going on, and ends with a reset-configuration command. Every command is
 * started by a control word with bit 0 set and is followed by WaitForReady, which polls the status
 * register until its bit 0 is set.
 */
using System;
using System.IO;
using System.Threading;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.Flash
{
    public class BpiV6 : FlashBase, IFlashDevice
    {
        #region Constants
        /// <summary>
        /// Bit 0 of a control word starts a command; the same bit in the status register is what
        /// WaitForReady takes as "ready".
        /// </summary>
        private const uint PROG_CONTROL_START_BIT = 1;
        /// <summary>
        /// Step size for DwordAccess transfers, and the offset added to each block base address in
        /// BlocksUnlock.
        /// </summary>
        private const int ALIGN_TO = 4; // 4 bytes, aligned to DWORD
        #endregion

        #region Properties
        /// <summary>
        /// When true (the full constructor sets it), buffer transfers are split into 4-byte host
        /// accesses; when false, each buffer moves in one HTreadBuffer/HTwriteBuffer call.
        /// </summary>
        public bool DwordAccess
        {
            get;
            set;
        }

        public ulong BaseAddress
        {
            get;
            set;
        }

        public IHostInterface HostInterface
        {
            get;
            set;
        }

        /// <summary>
        /// Register offsets relative to BaseAddress, fixed by the full constructor; the
        /// parameterless constructor leaves them 0.
        /// </summary>
        public uint BPI_PROG_BUF_BASE
        { 
            get 
            {
                return bpi_prog_buf_base;
            } 
        }
        
        public uint BPI_PROG_CTRL
        { 
            get 
            {
                return bpi_prog_ctrl;
            } 
        }

        public uint BPI_PROG_ADDR
        { 
            get 
            {
                return bpi_prog_addr;
            } 
        }

        public uint BPI_PROG_STATUS
        { 
            get 
            {
                return bpi_prog_status;
            }
        }

        /// <summary>
        /// These three hold register offsets, not the values themselves; ReadConstantsFromFpga
        /// reads the block size, block count and timeouts from them.
        /// </summary>
        public uint BPI_FLASH_TIMEOUT_ADDRESS
        {
            get;
            set;
        }

        public uint BPI_BLOCKSIZE_ADDRESS
        { 
            get;
            set;
        }

        public uint BPI_NUM_BLOCKS_ADDRESS
        { 
            get;
            set;
        }
        #endregion

        #region Local Variables
        private uint bpi_prog_buf_base;
        private uint bpi_prog_ctrl;
        private uint bpi_prog_addr;
        private uint bpi_prog_status;
        /// <summary>
        /// Zero until ReadConstantsFromFpga runs, so BlocksUnlock and Erase do nothing before it.
        /// </summary>
        private uint bpiBlockSizeValue;
        /// <summary>
        /// Poll limits for WaitForReady, which polls limit + 1 times with about 1 ms sleep between
        /// polls, so a limit of 1 allows 2 polls. eraseTimeOut and writeTimeOut are read from the
        /// timeout register; before that they are 0, which still allows one poll.
        /// </summary>
        private uint unblockTimeOut = 1;
        private uint readConfigTimeOut = 1;
        private uint errClearFlowTimeOut = 1;
        private uint numberOfBlocks;
        private uint eraseTimeOut;
        private uint writeTimeOut;
        private uint readTimeOut = 2;

        /// <summary>
        /// Command codes go into the control word at bit 1, above the start bit: (code &lt;&lt; 1)
        /// | 1, so ERASE gives 0x5 in the low bits and READ gives 0x1.
        /// </summary>
        enum PROG_CONTROL_COMMANDS : uint
        {
            READ = 0x0,
            WRITE = 0x1,
            ERASE = 0x2,
            SET_CONFIG = 0x3,
            BLOC_UNLOCK = 0x4
        }
        #endregion

        public BpiV6()
        {
        }

        /// <summary>
        /// Stores the register offsets; none of the device constants are read here, so ProgramFlash
        /// still has to call ReadConstantsFromFpga before anything else.
        /// </summary>
        public BpiV6(IHostInterface hif, ulong baseAddress, uint BPI_PROG_BUF_BASE, 
            uint BPI_PROG_CTRL, uint BPI_PROG_ADDR, uint BPI_PROG_STATUS,
            uint BPI_FLASH_TIMEOUT_ADDRESS, uint BPI_BLOCKSIZE_ADDRESS, uint BPI_NUM_BLOCKS_ADDRESS)
            :this()
        {
            BaseAddress = baseAddress;
            HostInterface = hif;
            bpi_prog_buf_base = BPI_PROG_BUF_BASE;
            bpi_prog_ctrl = BPI_PROG_CTRL;
            bpi_prog_addr = BPI_PROG_ADDR;
            bpi_prog_status = BPI_PROG_STATUS;
            this.BPI_FLASH_TIMEOUT_ADDRESS = BPI_FLASH_TIMEOUT_ADDRESS; 
            this.BPI_BLOCKSIZE_ADDRESS = BPI_BLOCKSIZE_ADDRESS; 
            this.BPI_NUM_BLOCKS_ADDRESS = BPI_NUM_BLOCKS_ADDRESS; 
            DwordAccess = true;
        }

        /// <summary>
        /// Writes address 0 and then four fixed control words in a set order, waiting for ready
        /// after each one. If the status still shows a program or erase error, or cannot be read,
        /// it throws. Write calls this after a failed attempt, before it retries.
        /// </summary>
        private void ErrClearFlow()
        {
            try
            {
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, 0);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x500000 + (1 << 3) + (1 << 1) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x700000 + (1 << 3) + (1 << 1) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x700000 + (1 << 3) + (1 << 2) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xff0000 + (1 << 3) + (1 << 1) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);

                switch (ErrorsValidation())
                {
                    case ErrorHandlerMap.UNKNOWN_ERROR:
                    case ErrorHandlerMap.PROGRAM_ERROR:
                    case ErrorHandlerMap.ERASE_ERROR:
                        throw new Exception("Errors detected after errors clear flow");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Decodes the status register: bits 16..23 equal to 0x80 mean no error. Otherwise bit 20
        /// gives PROGRAM_ERROR and bit 21 gives ERASE_ERROR, and bit 21 wins when both are set
        /// because it is checked last. Any other value counts as NO_ERRORS, and a failed register
        /// read gives UNKNOWN_ERROR.
        /// </summary>
        private ErrorHandlerMap ErrorsValidation()
        {
            uint bpi_status = 0;
            ErrorHandlerMap retVal = ErrorHandlerMap.NO_ERRORS;

            try
            {
                bpi_status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);

                // Example: status 0x00800001 masks to 0x800000, which equals 0x80 << 16, so there
                // is no error; status 0x00300000 sets both error bits and returns ERASE_ERROR.
                if ((bpi_status & 0xFF0000) == (0x80 << 16))
                {
                    return ErrorHandlerMap.NO_ERRORS;
                }

                if ((bpi_status & 0x100000) != (0))
                {
                    retVal = ErrorHandlerMap.PROGRAM_ERROR;
                }
                if ((bpi_status & 0x200000) != (0))
                {
                    retVal = ErrorHandlerMap.ERASE_ERROR;
                }
            }
            catch (Exception)
            {
                retVal = ErrorHandlerMap.UNKNOWN_ERROR;
            }

            return retVal;
        }

        /// <summary>
        /// Picks the poll limit for the operation; an operation not listed keeps tries = 1. It then
        /// reads the status until bit 0 is set and throws once the limit is exhausted.
        /// </summary>
        private void WaitForReady(FlashOperations flashOperation)
        {
            uint bpi_status = 0;
            uint tries = 1;
            uint i = 0;

            try
            {
                switch (flashOperation)
                {
                    case FlashOperations.ERASE:
                        tries = eraseTimeOut;
                        break;
                    case FlashOperations.WRITE:
                        tries = writeTimeOut;
                        break;
                    case FlashOperations.UNBLOCK:
                        tries = unblockTimeOut;
                        break;
                    case FlashOperations.READ_CONFIG:
                        tries = readConfigTimeOut;
                        break;
                    case FlashOperations.ERR_CLEAR_FLOW:
                        tries = errClearFlowTimeOut;
                        break;
                    case FlashOperations.READ:
                        tries = readTimeOut;
                        break;
                }

                // The <= bound makes tries + 1 polls; for READ (readTimeOut = 2) that is polls 0,
                // 1 and 2.
                for (i = 0; i <= tries; i++)
                {
                    bpi_status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                    if ((bpi_status & PROG_CONTROL_START_BIT) == PROG_CONTROL_START_BIT)
                    {
                        return;
                    }
                    Thread.Sleep(1);
                }

                // By this point i equals tries + 1, and the message reports the last status value
                // that was read.
                throw new Exception(string.Format("Wait for ready timeout. last status = {0:x8} , retry number = {1}", bpi_status, i));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// For each block, writes the block base plus ALIGN_TO as the address, issues BLOC_UNLOCK
        /// and requires the upper 16 status bits to be clear. After the loop it sends the same
        /// fixed closing control word that ErrClearFlow and the config methods end with.
        /// </summary>
        private void BlocksUnlock()
        {
            uint bpi_status = 0;
            try
            {
                for (int i = 0; i < numberOfBlocks; i++)
                {
                    // Example: block size 0x20000 and i = 2 give address 0x40004.
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, (uint)(bpiBlockSizeValue * i + ALIGN_TO));
                    // 0xD00 + (4 << 1) + 1 = 0xD09; Erase builds 0xD05 the same way.
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xD00 + ((uint)PROG_CONTROL_COMMANDS.BLOC_UNLOCK << 1) + PROG_CONTROL_START_BIT);
                    WaitForReady(FlashOperations.UNBLOCK);

                    bpi_status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                    // Any status bit from 16 up fails the unlock, including the 0x80 pattern that
                    // ErrorsValidation treats as success.
                    if ((bpi_status & 0xFFFF0000) != 0)
                    {
                        throw new Exception(string.Format("BlocksUnlock error for block {0} , status {1:x8}", i, bpi_status));
                    }
                }
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xff0000 + (1 << 3) + (1 << 1) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.UNBLOCK);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Erases blocks one at a time at block size × index. A status that is not the 0x80 pattern
        /// only throws if ErrorsValidation then reports an error, so other non-0x80 values let the
        /// loop continue.
        /// </summary>
        private void Erase()
        {
            uint bpi_status = 0;
            ErrorHandlerMap error = ErrorHandlerMap.UNKNOWN_ERROR;
            try
            {
                for (int i = 0; i < numberOfBlocks; i++)
                {
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, (uint)(bpiBlockSizeValue * i));
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xD00 + ((uint)PROG_CONTROL_COMMANDS.ERASE << 1) + PROG_CONTROL_START_BIT);
                    WaitForReady(FlashOperations.ERASE);

                    bpi_status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                    if ((bpi_status & 0xFF0000) != (0x80 << 16))
                    {
                        error = ErrorsValidation();
                        switch (error)
                        {
                            case ErrorHandlerMap.UNKNOWN_ERROR:
                            case ErrorHandlerMap.PROGRAM_ERROR:
                            case ErrorHandlerMap.ERASE_ERROR:
                                throw new Exception("Error in Erase flow");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes a fixed control word at address 0, then the closing control word; ProgramFlash
        /// calls this last, after every chunk has been written and verified.
        /// </summary>
        private void ResetConfig()
        {
            try
            {
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, 0x0);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x3ddf0037);
                WaitForReady(FlashOperations.READ_CONFIG);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xff0000 + (1 << 3) + (1 << 1) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.READ_CONFIG);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Issues a fixed configuration command at address 0xa and accepts it only if the upper 16
        /// status bits equal 0xbb9f; anything else aborts ProgramFlash before any unlock or erase.
        /// </summary>
        private void ReadConfig()
        {
            uint bpi_status = 0;

            try
            {
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, 0xa);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xbb9f0037);
                WaitForReady(FlashOperations.READ_CONFIG);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xff0000 + (1 << 3) + (1 << 1) + PROG_CONTROL_START_BIT);
                WaitForReady(FlashOperations.READ_CONFIG);

                bpi_status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                if ((bpi_status & 0xFFFF0000) != 0xbb9f0000)
                {
                    throw new Exception("Async configuration error. config register != 0xbbbf0000");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Loads the flash address, starts a READ whose length field is sizeInBytes − 2, waits,
        /// then copies the controller's program buffer back to the host.
        /// </summary>
        private byte[] Read(uint progAddress, int sizeInBytes)
        {
            uint bpi_prog_ctrl_value = 0;
            byte[] array;
            byte[] retVal;
            uint i;

            try
            {
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, progAddress);
                bpi_prog_ctrl_value |= (PROG_CONTROL_START_BIT << 0);
                bpi_prog_ctrl_value |= ((uint)PROG_CONTROL_COMMANDS.READ << 1);
                // Example: 4096 bytes give (4094 << 16) | (0 << 1) | 1 = 0x0FFE0001.
                bpi_prog_ctrl_value |= (uint)((sizeInBytes - 2) << 16);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, bpi_prog_ctrl_value);

                WaitForReady(FlashOperations.READ);

                byte[] readBuffer = new byte[sizeInBytes];

                if (!DwordAccess)
                {
                    readBuffer = HostInterface.HTreadBuffer(BaseAddress + bpi_prog_buf_base, readBuffer.Length);
                }
                else
                {
                    // Relies on sizeInBytes being a multiple of 4, as the 4096 passed by
                    // ProgramFlash is; each pass copies one 4-byte read into the result at offset
                    // i.
                    for (i = 0; i < sizeInBytes; i += 4)
                    {
                        array = HostInterface.HTreadBuffer(BaseAddress + bpi_prog_buf_base + i, 4);
                        Buffer.BlockCopy(array, 0, readBuffer, (int)i, array.Length);
                    }
                }

                retVal = readBuffer;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return retVal;
        }

        /// <summary>
        /// Fills the program buffer, then writes the address and the control word that starts the
        /// WRITE. If the status then shows an error, it runs ErrClearFlow and repeats, making at
        /// most two attempts in all.
        /// </summary>
        private void Write(byte[] buffer, uint progAddress)
        {
            //1) Write data-buffer to bpi_prog_buf_base
            //2) Enable (1 << 0) & Write(1 << 1) & Address (27b) forming bpi_prog_ctrl word Num of bytes to read (13:break 0) << 16
            byte[] writeBuffer = new byte[4];
            uint bpi_prog_ctrl_value = 0;
            ErrorHandlerMap errorResult;
            int repeatCounter = 0;
            bool repeat;

            try
            {
                do
                {
                    repeat = false; // set repeat flag for scope, will be updated if write error is discovered

                    if (!DwordAccess)
                    {
                        HostInterface.HTwriteBuffer(BaseAddress + bpi_prog_buf_base, buffer);
                    }
                    else
                    {
                        for (uint i = 0; i < buffer.Length; i += 4)
                        {
                            // The last group of a buffer whose length is not a multiple of 4
                            // copies only the bytes that remain into writeBuffer.
                            Buffer.BlockCopy(buffer, (int)i, writeBuffer, 0, Math.Min(writeBuffer.Length, buffer.Length - (int)i));
                            HostInterface.HTwriteBuffer(BaseAddress + bpi_prog_buf_base + i, writeBuffer);
                        }
                    }

                    // Data has to be in the program buffer before the control word sets the start
                    // bit, so these register writes come after the buffer upload.
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, progAddress);
                    bpi_prog_ctrl_value |= (PROG_CONTROL_START_BIT << 0);
                    bpi_prog_ctrl_value |= ((uint)PROG_CONTROL_COMMANDS.WRITE << 1);
                    // Length field is size − 2 at bit 16: a 4096-byte chunk gives 0x0FFE0000 | 0x2
                    // | 0x1 = 0x0FFE0003.
                    bpi_prog_ctrl_value |= (uint)((buffer.Length - 2) << 16);
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, bpi_prog_ctrl_value);
                    WaitForReady(FlashOperations.WRITE);

                    errorResult = ErrorsValidation();

                    switch (errorResult)
                    {
                        case ErrorHandlerMap.UNKNOWN_ERROR:
                        case ErrorHandlerMap.PROGRAM_ERROR:
                        case ErrorHandlerMap.ERASE_ERROR:
                            repeat = true;
                            repeatCounter++;
                            ErrClearFlow();
                            break;
                    }
                } while (repeat && repeatCounter < 2);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and passes it to ProgramFlash. A missing file throws
        /// before any device access. The success message is sent only when no exception occurred.
        /// </summary>
        public void BurnEEprom(string pathToFile)
        {
            bool failed = false;
            FileStream fileStream = null;

            if (!File.Exists(pathToFile))
            {
                throw new Exception(string.Format("Cannot find file: {0}", pathToFile));
            }

            try
            {
                fileStream = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);
                byte[] fileBuffer = new byte[fileStream.Length];
                fileStream.Read(fileBuffer, 0, (int)fileStream.Length);
                fileStream.Close();

                ProgramFlash(fileBuffer);
            }
            catch (Exception ex)
            {
                failed = true;
                throw ex;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }

                if (!failed)
                {
                    SendMessage("Programming BPI flash passed");
                }
            }
        }

        /// <summary>
        /// Compares only expectedBuffer.Length bytes, so a longer read buffer (a full 4 KiB read
        /// for a short last chunk) is accepted. The first mismatch throws with the absolute
        /// address, which is the chunk address plus the index.
        /// </summary>
        private void VerifyFlashData(byte[] readBuffer, byte[] expectedBuffer, uint address)
        {
            try
            {
                for (int i = 0; i < expectedBuffer.Length; i++)
                {
                    if (readBuffer[i] != expectedBuffer[i])
                    {
                        throw new Exception(string.Format("BPI flash verify error! read: {0:x2} , expected: {1:x2} , address: {2:x8}", readBuffer[i], expectedBuffer[i], address + i));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Loads the device constants that later steps depend on, and rejects a zero block size,
        /// block count, erase timeout or write timeout.
        /// </summary>
        private void ReadConstantsFromFpga()
        {
            uint timeoutValues = 0;

            bpiBlockSizeValue = HostInterface.HTreadUint(BaseAddress + BPI_BLOCKSIZE_ADDRESS);
            if (bpiBlockSizeValue == 0)
            {
                throw new Exception("BPI block size value is 0x0");
            }

            numberOfBlocks = HostInterface.HTreadUint(BaseAddress + BPI_NUM_BLOCKS_ADDRESS);
            if (numberOfBlocks == 0)
            {
                throw new Exception("Number of blocks is 0");
            }

            timeoutValues = HostInterface.HTreadUint(BaseAddress + BPI_FLASH_TIMEOUT_ADDRESS);
            // The low 16 bits are the erase poll limit and the high 16 bits the write poll limit;
            // for example, 0x00C80FA0 gives erase 0x0FA0 (4000) and write 0xC8 (200).
            eraseTimeOut = timeoutValues & 0xFFFF;
            writeTimeOut = (timeoutValues & 0xFFFF0000) >> 16;
            if (eraseTimeOut == 0)
            {
                throw new Exception("Erase timeout is 0x0");
            }
            if (writeTimeOut == 0)
            {
                throw new Exception("Write timeout is 0x0");
            }
        }

        // programs a buffer to flash
        public virtual void ProgramFlash(byte[] buffer)
        {
            // Chunk size, which is also the fixed read-back length and the step between chunk
            // addresses.
            int MAX_WRITE_SIZE = 1024 * 4;
            byte[] bufferChunk = new byte[MAX_WRITE_SIZE];
            byte[] result;

            try
            {
                // Order matters: the constants must be loaded before ReadConfig, BlocksUnlock and
                // Erase use the block count, block size and poll limits, and all blocks are erased
                // before any chunk is written.
                ReadConstantsFromFpga();

                SendMessage("Reading configuration");
                ReadConfig();

                SendMessage("Unlocking blocks");
                BlocksUnlock();

                SendMessage("Erasing BPI flash");
                Erase();

                SetProgressBarMax(buffer.Length);

                SendMessage("Programming BPI flash");

                // Example: a 10000-byte buffer is written at 0, 4096 and 8192, and the last chunk
                // is 10000 − 8192 = 1808 bytes; the chunk address equals its offset in the buffer.
                for (int i = 0; i < buffer.Length; )
                {
                    UpdateProgressBar(i);

                    if ((buffer.Length - i) < MAX_WRITE_SIZE)
                    {
                        // A new, shorter array is allocated only for the final partial chunk, so
                        // Write receives exactly the remaining bytes.
                        bufferChunk = new byte[buffer.Length - i];
                    }

                    Buffer.BlockCopy(buffer, i, bufferChunk, 0, bufferChunk.Length);
                    Write(bufferChunk, (uint)i);

                    // Always reads back MAX_WRITE_SIZE bytes; VerifyFlashData limits the
                    // comparison to the chunk's length.
                    result = Read((uint)i, MAX_WRITE_SIZE);
                    VerifyFlashData(result, bufferChunk, (uint)i);

                    i += MAX_WRITE_SIZE;
                }

                ResetConfig();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public virtual void ProgramFlash(BitsData bitsData)
        {
            try
            {
                ProgramFlash(bitsData.Data);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Verification is done inside ProgramFlash, so the standalone verify throws here; being
        /// virtual, it can be overridden.
        /// </summary>
        public virtual bool VerifyFlash(byte[] buffer)
        {
            throw new NotImplementedException("'ProgramFlash(byte[] buffer)' function provides program and verify flow");
        }

        /// <summary>
        /// Delegates to VerifyFlash(byte[]), so it throws unless that overload is overridden.
        /// </summary>
        public virtual bool VerifyFlash(BitsData bitsData)
        {
            try
            {
                return VerifyFlash(bitsData.Data);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void ProgramFlash(string pathToFile)
        {
            throw new NotImplementedException();
        }

        public bool VerifyFlash(string pathToFile)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Virtual no-op so that derived classes can add a reload step.
        /// </summary>
        public virtual void ReloadFPGA()
        {
            // empty, by default
        }
    }
}

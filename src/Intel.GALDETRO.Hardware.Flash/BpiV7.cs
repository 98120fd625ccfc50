/*
 * Programs and reads a flash device by writing 16-bit command and data words straight into an
 * address window at BaseAddress + PCI_BPI_DATA_START through IHostInterface. An image comes from a
 * file of hex records (LoadFlash) or a byte array (ProgramFlash); both paths pad it with 0xFF to
 * ISR_FLASH_SIZE. Every 256 KiB block is then reset and erased, and the whole padded image is
 * written block by block in 1 KiB bursts. ReadFlash copies the whole device into flashContent, and
 * VerifyFlash compares that copy against the expected bytes.
 */
using System;
using System.Linq;
using System.IO;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Services.HostInterface;


namespace Intel.GALDETRO.Hardware.Flash
{
    public class BpiV7 : FlashBase, IFlashDevice
    {
        #region Constants
        /// <summary>
        /// Erase and store both step through the flash in blocks of this size; with the default
        /// ISR_FLASH_SIZE of 0x8000000 that is 512 blocks.
        /// </summary>
        private const int ISR_BLOCK_SIZE = 256 * 1024;
        private const uint DROP_SIZE = 0x200;
        #endregion

        #region Properties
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

        public uint PCI_BPI_DATA_START
        {
            get;
            set;
        }

        /// <summary>
        /// Total bytes handled; every buffer that StoreBlock indexes must be at least this long.
        /// </summary>
        public int ISR_FLASH_SIZE
        { 
            get;
            set;
        }
        #endregion
 
        #region Local Variables
        /// <summary>
        /// Full device image filled by ReadFlash and read by VerifyFlash(byte[]).
        /// </summary>
        private byte[] flashContent;
        #endregion

        public BpiV7()
        {
            PCI_BPI_DATA_START = 0x0;
            ISR_FLASH_SIZE = 0x8000000;
        }

        public BpiV7(IHostInterface hif, ulong baseAddress)
            :this()
        {
            HostInterface = hif;
            BaseAddress = baseAddress;
        }

        /// <summary>
        /// Builds the image from a file, erases every block, then writes the full image; no
        /// read-back check is done here.
        /// </summary>
        public void LoadFlash(string pathToFile)
        {
            byte[] wrBuffer = null;

            try
            {
                //read from file
                wrBuffer = FillWriteBuffer(pathToFile);
                //erase
                EraseAllBlocks();

                //write
                StoreBuffer(wrBuffer);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void ReadFlash()
        {
            ushort ushortData;

            try
            {
                flashContent = new byte[ISR_FLASH_SIZE];
                FlashWriteWord(0, 0xFF); // read array

                // Addresses are byte offsets stepping by 2; each 16-bit word is stored low byte
                // first.
                for (uint address = 0; address < ISR_FLASH_SIZE; address += 2)
                {
                    ushortData = FlashReadWord(address);
                    flashContent[address] = (byte)(ushortData & 0xff);
                    flashContent[address + 1] = (byte)((ushortData & 0xff00) >> 8);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //-----------------------------------------------
        private void StoreBuffer(byte[] wrBuffer)
        {
            try
            {
                SendMessage("Storring content in flash...");

                for (uint block = 0; block < ISR_FLASH_SIZE; block += ISR_BLOCK_SIZE)
                {
                    SendMessage("Writing block at address " + block.ToString("x8"));
                    StoreBlock(block, wrBuffer);
                }
                
                SendMessage("Done...");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes one 256 KiB block as 256 bursts of 512 words (1024 bytes). Each burst is framed
        /// by the setup words written before the data and the 0xd0 word after it, then waits for
        /// ready.
        /// </summary>
        private void StoreBlock(uint block_base_addr, byte[] wrBuffer)
        {
            const int BPI_WRITE_SIZE = 512;
            uint address = 0;
            uint word = 0;
            uint i;

            while (address < ISR_BLOCK_SIZE)
            {
                //write command unlock setup
                FlashWriteWord(block_base_addr, 0xe9);

                //write command 
                FlashWriteWord(block_base_addr, 0x1ff);

                for (i = 0; i < BPI_WRITE_SIZE * 2; i += 2)
                {
                    // Little-endian packing: bytes 0x34 then 0x12 give the word 0x1234.
                    word = (uint)(wrBuffer[block_base_addr + address + 0] + 
                            wrBuffer[block_base_addr + address + 1] * 0x100);

                    FlashWriteWord(block_base_addr + address, (ushort)word);
                    
                    address += 2;
                    
                }
                //program setup
                FlashWriteWord(block_base_addr, 0xd0);

                // A burst that does not reach ready status throws here, which stops the remaining
                // blocks.
                WaitFlashReady(block_base_addr, "(0xd0)");
            }
        }

        /// <summary>
        /// Parses hex record lines into a 0xFF-filled image of ISR_FLASH_SIZE bytes. Each line has
        /// the byte count at characters 1–2, a 16-bit offset at 3–6, the record type at 7–8 and
        /// data from 9. Type 0x04 sets the upper address and type 0x00 copies data; other types are
        /// ignored.
        /// </summary>
        private byte[] FillWriteBuffer(string pathToFile)
        {
            byte[] wrBuffer = new byte[ISR_FLASH_SIZE];
            StreamReader sr = null;
            BitsData bitsData = null;

            string line = null;
            int len = 0;
            int pos = 0;
            int base_address = 0;
            int rec_type = 0;

            // Unwritten gaps stay 0xFF, so StoreBlock can write the whole flash without special
            // cases.
            for (int i = 0; i < wrBuffer.Length; i++)
            {
                wrBuffer[i] = 0xff;
            }

            try
            {
                sr = new StreamReader(pathToFile);
                while (true)
                {
                    line = sr.ReadLine();

                    if (line == null)
                    {
                        break;
                    }

                    // An empty or short line makes Substring throw, which ends the parse.
                    len = int.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                    pos = base_address + int.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                    rec_type = int.Parse(line.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);

                    if (rec_type == 0x04)
                    {
                        // Example: "0010" sets base_address to 0x100000, which is added to the
                        // offsets of the data records that follow.
                        base_address = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber) * 0x10000;
                    }

                    if (rec_type == 0x00)
                    {
                        bitsData = new BitsData(line.Substring(9, len * 2), true);
             
                        Buffer.BlockCopy(bitsData.Data, 0, wrBuffer, pos, bitsData.Data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }

            return wrBuffer;
        }

        /// <summary>
        /// Each block is reset before it is erased, and any block that fails stops the loop by
        /// throwing.
        /// </summary>
        private void EraseAllBlocks()
        {
            try
            {
                SendMessage("Erasing all flash...");

                for (uint eraseAddress = 0; eraseAddress < ISR_FLASH_SIZE; eraseAddress += ISR_BLOCK_SIZE)
                {
                    ResetBlock(eraseAddress);
                    SendMessage("Erasing block at address: " + eraseAddress.ToString("x8"));
                    EraseBlock(eraseAddress);
                }

                SendMessage("Done, flash erased");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes 0x70 three times and then 0x50 six times at the block base; WaitFlashReady also
        /// calls this after a timeout.
        /// </summary>
        private void ResetBlock(uint block_base_addr)
        {
            try
            {
                FlashWriteWord(block_base_addr, 0x70);
                FlashWriteWord(block_base_addr, 0x70);
                FlashWriteWord(block_base_addr, 0x70);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Polls up to 100 times with no delay and accepts only a status exactly equal to 0x80. On
        /// failure it reports the last status, resets the block and throws.
        /// </summary>
        private void WaitFlashReady(uint block_base_addr, string str)
        {
            uint status = 0;

            for (int i = 0; i < 100; i++)
            {
                status = FlashReadWord(block_base_addr);
                if (status == 0x80)
                {
                    return;
                }
            }

            SendMessage("wait_flash_ready FAILED on:" + str + " (Last status=" + status.ToString("x8") + ")");

            ResetBlock(block_base_addr);
            throw new Exception("wait_flash_ready FAILED on:" + str);
        }

        /// <summary>
        /// Four command words, each followed by WaitFlashReady, so a failure at any step stops the
        /// erase with the step's label.
        /// </summary>
        private void EraseBlock(uint block_base_addr)
        {
            //setup that the erase is about to happen
            try
            {
                FlashWriteWord(block_base_addr, 0x60);
                WaitFlashReady(block_base_addr, "UNLOCK 60");
                FlashWriteWord(block_base_addr, 0xD0);
                WaitFlashReady(block_base_addr, "UNLOCK D0");
                //send erase
                FlashWriteWord(block_base_addr, 0x20);
                WaitFlashReady(block_base_addr, "ERAZE 20");
                FlashWriteWord(block_base_addr, 0xD0);
                WaitFlashReady(block_base_addr, "ERAZE D0");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// addr is a byte offset from the data window start; 16-bit accesses step addresses by 2.
        /// </summary>
        private void FlashWriteWord(uint addr, ushort ucval)
        {
            try
            {
                HostInterface.HTwriteUshort(BaseAddress + PCI_BPI_DATA_START + addr, ucval);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private ushort FlashReadWord(uint addr)
        {
            try
            {
                return HostInterface.HTreadUshort(BaseAddress + PCI_BPI_DATA_START + addr);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region IFlashDevice Members

        public void ProgramFlash(string pathToFile)
        {
            throw new NotImplementedException();
        }

        public bool VerifyFlash(string pathToFile)
        {
            throw new NotImplementedException();
        }

        public void ProgramFlash(byte[] buffer)
        {
            try
            {
                byte[] wrBuffer = Enumerable.Repeat((byte)0xff, ISR_FLASH_SIZE).ToArray(); // the flash's erased bytes after the buffer
                // CopyTo throws if the buffer is longer than ISR_FLASH_SIZE, so nothing is erased
                // in that case.
                buffer.CopyTo(wrBuffer, 0);
                EraseAllBlocks();
                StoreBuffer(wrBuffer);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void ProgramFlash(BitsData bitsData)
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

        public bool VerifyFlash(byte[] buffer)
        {
            try
            {
                ReadFlash();
                // Compares only the first buffer.Length bytes of the device image; a shorter
                // flashContent makes the comparison false.
                return flashContent.Take(buffer.Length).SequenceEqual(buffer);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool VerifyFlash(BitsData bitsData)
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

        public void ReloadFPGA()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}

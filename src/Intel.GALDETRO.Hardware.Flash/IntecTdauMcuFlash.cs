/*
 * Updates the firmware of a card reached through an Intec device by streaming an Intel HEX file,
 * line by line, into a command register. Every register address is built as (1 << (deviceIndex +
 * 16)) | register offset, so deviceIndex selects one bit above the low 16; deviceIndex 2 with
 * offset 0x220 gives 0x40220. ProgramFlash checks a status bit, sets a control bit, sends a start
 * frame, then writes each line and waits for the busy flag after each. Afterwards it clears the
 * control bit and checks a presence bit. The byte-array and BitsData overloads end in
 * NotImplementedException, as do all verify overloads.
 */
namespace Intel.GALDETRO.Hardware.Flash
{
    using System.Collections.Generic;
    using System.IO;
    using Intel.GALDETRO.Common.Data;
    using Intel.GALDETRO.Formats.IntelHex;
    using Intel.GALDETRO.Hardware.Intec;
    using System;
    using System.Text;
    using System.Threading;

    public class IntecTdauMcuFlash : FlashBase, IFlashDevice
    {
        private IIntecDevice intecInterface;
        int deviceIndex = -1;
        public IntecTdauMcuFlash(IIntecDevice intecInterface, int deviceIndex)
        {
            this.intecInterface = intecInterface;
            this.deviceIndex = deviceIndex;
        }

        public void ProgramFlash(Byte[] buffer)
        {
            throw new NotImplementedException("This method is not required for this type of flash. Call ProgramFlash(string pathToFile) instead");
        }

        public void ProgramFlash(string pathToFile)
        {
            // Only the extension is checked, case-insensitively; the file is then parsed before
            // any device access.
            if (Path.GetExtension(pathToFile).ToLower() != ".hex")
            {
                throw new Exception("Selected wrong file for TDAU type. It must be *.hex");
            }
            IntelHex hexFile = new IntelHex(pathToFile);
            List<IntelHexLine> lines = hexFile.ReadFile(true);

            // Bit 0x08 of the first byte at offset 0x220 must be set before anything is written to
            // the card.
            if (!IsBootLoaderExist())
            {
                throw new Exception("There is no boot loader for selected TDAU card. Impossible to program new firmware remotely!");
            }
            StopTdauDiodeReadout();
            // Fixed waits: 2 s after setting the control bit, and 200 ms after the start frame
            // before the first line.
            System.Threading.Thread.Sleep(2000);
            StartCommand();

            System.Threading.Thread.Sleep(200);
            SetProgressBarMax(lines.Count);
            int tries = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                tries = 0;
                UpdateProgressBar(i);
                // Each record is sent as ASCII text with the platform newline appended.
                byte[] command = Encoding.ASCII.GetBytes(lines[i].Line + Environment.NewLine);
                while (true)
                {
                    try
                    {
                        WriteBytes(command, 0, command.Length);
                    }
                    catch (Exception exp)
                    {
                        // tries++ < 3 allows three retries after the first attempt, 1 s apart, so
                        // a line is sent up to four times before the last exception is rethrown.
                        if (tries++ < 3)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                        throw exp;
                    }
                    break;
                }
            }
            // Waits 5 s after the last line, clears the control bit again, then requires the
            // presence bit after a further 100 ms.
            System.Threading.Thread.Sleep(5000);
            StartTdauDiodeReadout();
            System.Threading.Thread.Sleep(100);
            CheckTdauIsConnected();

        }

        private bool IsBootLoaderExist()
        {
            byte[] dataRet = intecInterface.ReadDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000220, 4);
            if ((dataRet[0] & 0x08) == 0x08)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Polls bit 0x80 of the first status byte every 10 ms, where clear means done, and throws
        /// if the bit stays set for maxRetries reads. Once it is clear, bit 0x10 of byte 3 must
        /// also be set unless checkAck is false; with WriteBytes' value of 5 the wait is about 50
        /// ms.
        /// </summary>
        private void CheckBusy(int maxRetries, bool checkAck = true)
        {
            byte[] dataRet;
            int retries = 0;
            do
            {
                dataRet = intecInterface.ReadDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000220, 4);
                if ((dataRet[0] & 0x80) == 0)
                { //TDAU is not busy or there is general error and there is no ack
                    break;
                }
                retries++;
                System.Threading.Thread.Sleep(10);
            } while (retries != maxRetries);

            if (retries == maxRetries)
            {
                throw new Exception("TDAU MCU timeout write...");
            }

            if (checkAck && (dataRet[3] & 0x10) != 0x10)
            {
                throw new Exception("Ack bit is not '1' after write transaction");
            }
        }
        private void WriteBytes(byte[] buffer, int startIndex, int size)
        {
            // Frame layout: bytes 0 and 3 stay zero, byte 1 is the first data byte, byte 2 is size
            // - 1, and bytes 4 onward hold the remaining size - 1 bytes, which exactly fills the
            // size + 3 array. For example, a 45-byte line gives a 48-byte frame with byte 2 set to
            // 44.
            byte[] command = new byte[size + 3];
            command[1] = buffer[0]; //command
            command[2] = (byte)(size - 1); //number of data - 1
            System.Buffer.BlockCopy(buffer, startIndex + 1, command, 4, size - 1);
            intecInterface.WriteDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000236, command);
            CheckBusy(5);
        }
        private void StartCommand()
        {
            // A fixed frame, sent once with no CheckBusy afterward.
            byte[] command = new byte[] { 0x00, 0x2D, 0x01, 0x00, 0xD2 };
            intecInterface.WriteDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000236, command);
        }
        private void StopTdauDiodeReadout()
        {
            byte[] dataRet = intecInterface.ReadDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000238, 4);
            // Read-modify-write: only bit 0 of byte 0 changes, and the other bytes are written
            // back as read.
            dataRet[0] |= 0x01;
            intecInterface.WriteDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000238, dataRet);
        }
        private void CheckTdauIsConnected()
        {
            // The presence check is bit 0x10 of the first byte at offset 0x201.
            byte[] dataRet = intecInterface.ReadDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000201, 4);
            if ((dataRet[0] & 0x10) != 0x10)
            {
                throw new Exception("TDAU device is not detected after programing process");
            }
        }
        private void StartTdauDiodeReadout()
        {
            byte[] dataRet = intecInterface.ReadDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000238, 4);
            // Clears the same bit that StopTdauDiodeReadout sets, leaving the rest of the register
            // as read.
            dataRet[0] = (byte)(dataRet[0] & (~0x1));
            intecInterface.WriteDeviceByAddress((1u << (deviceIndex + 16)) | 0x00000238, dataRet);
        }


        public void ProgramFlash(BitsData bitsData)
        {
            // Forwards to the byte-array overload, which throws NotImplementedException.
            ProgramFlash(bitsData.Data);
        }

        public bool VerifyFlash(byte[] buffer)
        {
            throw new NotImplementedException("This method is not required for this type of flash");
        }

        public bool VerifyFlash(BitsData bitsData)
        {
            throw new NotImplementedException("This method is not required for this type of flash");
        }

        public void ReloadFPGA()
        {
        }

        public bool VerifyFlash(string pathToFile)
        {
            throw new NotImplementedException("This method is not required for this type of flash");
        }

    }
}

/*
 * Declares the contract shared by flash targets: program or verify from a file path, raw bytes or
 * BitsData, reload the FPGA, and delegates for messages and progress.
 */
using System;
using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.Flash
{
    public interface IFlashDevice
    {
        void ProgramFlash(string pathToFile);
        void ProgramFlash(Byte[] buffer);
        void ProgramFlash(BitsData bitsData);
        bool VerifyFlash(string pathToFile);
        bool VerifyFlash(byte[] buffer);
        bool VerifyFlash(BitsData bitsData);
        void ReloadFPGA();
    }
    public delegate void Flash_SendMessage(string s);
    public delegate void Flash_SetProgressBar(int n);
    public delegate void Flash_UpdateProgressBar(int n);
}

// Example: programs the file named on the command line into an N25Q128 QSPI flash and verifies it,
// then reloads the FPGA. It runs on N25Q128StandIn, the stand-in from stubs/, not on a board.
using System;
using System.IO;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;

const ulong baseAddress = 0x0, unitBaseAddress = 0x1000;
N25Q128StandIn controller = new N25Q128StandIn(baseAddress, unitBaseAddress, 0x2000, 0x10000, 0x1000000);
byte[] image = File.ReadAllBytes(args[0]);

using (Flash_N25Q128 flash = new Flash_N25Q128(controller, baseAddress, unitBaseAddress, 0))
{
    flash.ESendMessage += Console.WriteLine;
    flash.ESendErrorMessage += Console.Error.WriteLine;
    flash.ESetProgressBar += n => Console.WriteLine("steps: " + n);
    flash.EUpdateProgressBar += n => Console.Write("\rstep " + n);
    flash.ProgramFlash(image);
    Console.WriteLine();
    Console.WriteLine(Environment.NewLine + "verified: " + flash.VerifyFlash(image));
    flash.ReloadFPGA();
    Console.WriteLine("FPGA reloads: " + controller.Reloads);
}

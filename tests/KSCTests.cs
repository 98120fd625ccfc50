/*
 * Checks KSC against KscStandIn, a controller on IO ports 0x62 and 0x66 with a 1024-byte flash in
 * two erase blocks that starts as zeros. One test programs a firmware segment from an image with a
 * control file. The other checks that a missing control file stops the driver before any erase.
 */
using System;
using System.IO;
using System.Linq;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;
using Xunit;

public class KSCTests
{
    [Fact]
    public void ProgramFlashWritesTheFirmwareSegmentInPages()
    {
        byte[] image = new byte[0x2244];
        new Random(8).NextBytes(image);
        // Bytes 0x2240 to 0x2243 hold 0x0000012C big-endian, 300, as the segment size.
        new byte[] { 0x00, 0x00, 0x01, 0x2C }.CopyTo(image, 0x2240); // segment size 300
        string controlFile = Path.GetTempFileName();
        File.WriteAllBytes(controlFile, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
        KscStandIn controller = new KscStandIn(1024);

        new KSC(controller, controlFile).ProgramFlash(image);

        // The 300 bytes from image offset 0x2000 must land at flash offset 0.
        Assert.Equal(image.Skip(0x2000).Take(300), controller.Flash.Take(300));
        // Since the flash starts as zeros, 0xFF past byte 300 shows both blocks were erased.
        Assert.All(controller.Flash.Skip(300), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void ProgramFlashWithoutAControlFileThrowsBeforeErasing()
    {
        KscStandIn controller = new KscStandIn(1024);

        Assert.ThrowsAny<Exception>(() => new KSC(controller, "/no/such/FCNTRL.bin").ProgramFlash(new byte[0x2244]));

        // An erase would set a 512-byte block to 0xFF, so zeros everywhere mean no erase reached
        // the controller.
        Assert.All(controller.Flash, b => Assert.Equal(0, b));
    }
}

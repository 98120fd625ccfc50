/*
 * Checks IntecTdauMcuFlash against TdauCardStandIn, which keeps each command written to register
 * 0x236 as text. It checks the order of the commands sent for a HEX file and the state left in
 * register 0x238. It also checks the refusals for a file that is not .hex, a record with a bad
 * checksum and a card without a boot loader.
 */
using System;
using System.Linq;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;
using Xunit;

public class IntecTdauMcuFlashTests
{
    /// <summary>
    /// Device index 2 puts the card's registers under 1 &lt;&lt; 18 = 0x40000.
    /// </summary>
    private const int DeviceIndex = 2;

    [Fact]
    public void ProgramFlashSendsTheStartCommandThenEachRecordAndRestartsTheReadout()
    {
        string[] records = { HexRecord.Of(0, 0x0000, 0x0C, 0x94, 0x5C, 0x00), HexRecord.Of(0, 0x0004, 0x0C, 0x94, 0x79), HexRecord.Of(1, 0) };
        TdauCardStandIn card = new TdauCardStandIn(DeviceIndex, true);

        new IntecTdauMcuFlash(card, DeviceIndex).ProgramFlash(HexRecord.File(".hex", records));

        Assert.Equal(new[] { "\u002D\u00D2" }.Concat(records.Select(r => r + Environment.NewLine)), card.Commands);
        // This reads what the driver last wrote to 0x238, or zeros if it never wrote there, and
        // requires bit 0 to be clear.
        Assert.Equal(0, card.ReadDeviceByAddress((1u << (DeviceIndex + 16)) | 0x238, 4)[0] & 0x01);
    }

    [Fact]
    public void WrongFilesAndACardWithoutBootLoaderAreRefused()
    {
        TdauCardStandIn card = new TdauCardStandIn(DeviceIndex, true);
        string badChecksum = HexRecord.File(".hex", HexRecord.Of(0, 0, 1, 2), HexRecord.Of(0, 2, 3, 4).Replace(":02000200", ":02000201"));

        Exception notHex = Assert.ThrowsAny<Exception>(() => new IntecTdauMcuFlash(card, DeviceIndex).ProgramFlash("firmware.bin"));
        Exception checksum = Assert.ThrowsAny<Exception>(() => new IntecTdauMcuFlash(card, DeviceIndex).ProgramFlash(badChecksum));
        // Without a boot loader, bit 3 of the card's 0x220 status is clear.
        Exception noBootLoader = Assert.ThrowsAny<Exception>(() => new IntecTdauMcuFlash(new TdauCardStandIn(DeviceIndex, false), DeviceIndex).ProgramFlash(HexRecord.File(".hex", HexRecord.Of(1, 0))));

        Assert.Contains("It must be *.hex", notHex.Message);
        Assert.Contains("line 2", checksum.Message);
        // The two refusals used this card, so it must have received no command before refusing.
        Assert.Empty(card.Commands);
        Assert.Contains("There is no boot loader", noBootLoader.Message);
    }
}

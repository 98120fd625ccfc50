/*
 * Checks BpiV7 against BpiFlashStandIn, a 16-bit Intel-command-set flash of two 256 KiB blocks
 * that starts as zeros and is programmed by AND. The tests cover programming from an Intel HEX
 * file, from a BitsData and from a byte array, and VerifyFlash against whole-flash images.
 * NeverReadyFlash covers a status that never shows ready.
 */
using System;
using System.Linq;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;
using Xunit;

public class BpiV7Tests
{
    private const ulong Base = 0x100000;
    private const int FlashSize = 2 * 256 * 1024;

    private static BpiV7 Driver(BpiFlashStandIn flash)
    {
        return new BpiV7(flash, Base) { ISR_FLASH_SIZE = FlashSize };
    }

    [Fact]
    public void LoadFlashProgramsTheHexFileIntoBothBlocks()
    {
        // The type 4 record sets the upper address to 0x0004, so the later record at 0x0020 lands
        // at 0x40020 in the second block. The type 1 record ends the file.
        string path = HexRecord.File(".hex", HexRecord.Of(0, 0x0010, 1, 2, 3, 4), HexRecord.Of(4, 0, 0x00, 0x04), HexRecord.Of(0, 0x0020, 5, 6, 7), HexRecord.Of(1, 0));
        byte[] expected = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
        new byte[] { 1, 2, 3, 4 }.CopyTo(expected, 0x10);
        new byte[] { 5, 6, 7 }.CopyTo(expected, 0x40020);
        BpiV7 driver = Driver(new BpiFlashStandIn(Base, FlashSize));

        driver.LoadFlash(path);

        // The expected array covers the whole flash, so every byte outside the two records must
        // read 0xFF, which needs both blocks erased.
        Assert.True(driver.VerifyFlash(expected));
    }

    [Fact]
    public void ProgramFlashThenVerifyFlashTellsTheImageFromAChangedOne()
    {
        byte[] image = new byte[FlashSize];
        new Random(4).NextBytes(image);
        BpiV7 driver = Driver(new BpiFlashStandIn(Base, FlashSize));

        // Convert.ToHexString gives two hex digits a byte, which BitsData turns back into the same
        // bytes.
        driver.ProgramFlash(new BitsData(Convert.ToHexString(image), true));

        Assert.True(driver.VerifyFlash(new BitsData(Convert.ToHexString(image), true)));
        // 0x40001 lies in the second block, so this checks that verify reads past the first block.
        image[0x40001] ^= 0x10;
        Assert.False(driver.VerifyFlash(image));
    }

    [Fact]
    public void ProgramFlashOfAnImageShorterThanTheFlashLeavesErasedBytesAfterIt()
    {
        byte[] image = new byte[1000];
        new Random(5).NextBytes(image);
        BpiFlashStandIn flash = new BpiFlashStandIn(Base, FlashSize);

        Driver(flash).ProgramFlash(image);

        Assert.Equal(image, flash.Flash.Take(image.Length));
        Assert.All(flash.Flash.Skip(image.Length), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void ProgramFlashFailsWhenTheFlashNeverReportsReady()
    {
        Exception failed = Assert.ThrowsAny<Exception>(() => Driver(new NeverReadyFlash()).ProgramFlash(new byte[FlashSize]));

        Assert.Contains("wait_flash_ready FAILED on:UNLOCK 60", failed.Message);
    }

    // a flash whose status never shows ready
    private class NeverReadyFlash : BpiFlashStandIn
    {
        public NeverReadyFlash() : base(Base, FlashSize)
        {
        }

        public override ushort HTreadUshort(ulong address)
        {
            return 0;
        }
    }
}

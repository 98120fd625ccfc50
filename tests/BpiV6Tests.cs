/*
 * Checks BpiV6 and VplusBpiV6 against BpiControllerStandIn, whose flash starts as zeros and is
 * programmed by AND. Because of that, an image byte reads back right only if its block was erased
 * first, and a leftover byte reads 0xFF only if it was erased. Each test builds a fresh controller
 * and driver with the same register offsets, so the two agree on the register map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;
using Xunit;

public class BpiV6Tests
{
    private const ulong Base = 0x10000;
    private const uint BufBase = 0x8000, Ctrl = 0x10, Addr = 0x14, Status = 0x18, Timeout = 0x1C, BlockSize = 0x20, NumBlocks = 0x24, Icap = 0x28;

    private static BpiControllerStandIn Controller(uint blockSize = 0x1000)
    {
        // Four blocks of the given size give a 0x4000-byte flash by default, and both timeouts of
        // 10 are packed as (10 << 16) | 10.
        return new BpiControllerStandIn(Base, BufBase, Ctrl, Addr, Status, Timeout, BlockSize, NumBlocks, blockSize, 4, 10, 10);
    }

    private static BpiV6 Driver(BpiControllerStandIn controller, bool vplus)
    {
        return vplus
            ? new VplusBpiV6(controller, Base, BufBase, Ctrl, Addr, Status, Timeout, BlockSize, NumBlocks, Icap)
            : new BpiV6(controller, Base, BufBase, Ctrl, Addr, Status, Timeout, BlockSize, NumBlocks);
    }

    /// <summary>
    /// The length 2 * 4096 + tail is 9192 bytes for tail 1000, which fills two 0x1000 blocks and
    /// part of a third; seed 6 gives the same bytes on every run.
    /// </summary>
    private static byte[] Image(int tail = 1000)
    {
        byte[] image = new byte[2 * 4096 + tail];
        new Random(6).NextBytes(image);
        return image;
    }

    /// <summary>
    /// Tail 1001 makes the image 9193 bytes, an odd length.
    /// </summary>
    [Theory]
    [InlineData(false, 1000)]
    [InlineData(true, 1000)]
    [InlineData(false, 1001)]
    public void ProgramFlashLeavesTheImageInTheFlashAndErasedBytesAfterIt(bool vplus, int tail)
    {
        BpiControllerStandIn controller = Controller();
        byte[] image = Image(tail);

        Driver(controller, vplus).ProgramFlash(image);

        Assert.Equal(image, controller.Flash.Take(image.Length));
        // With a 0x4000-byte flash this also requires the fourth block, 0x3000 to 0x3FFF, to be
        // erased, though no image byte lies there.
        Assert.All(controller.Flash.Skip(image.Length), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void BurnEEpromProgramsTheFileAndSaysPassed()
    {
        BpiControllerStandIn controller = Controller();
        byte[] image = Image();
        // GetTempFileName creates an empty file, and WriteAllBytes then overwrites it.
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, image);
        List<string> messages = new List<string>();
        BpiV6 driver = Driver(controller, false);
        driver.ESendMessage += messages.Add;

        driver.BurnEEprom(path);

        Assert.Equal(image, controller.Flash.Take(image.Length));
        Assert.Equal("Programming BPI flash passed", messages.Last());
    }

    [Fact]
    public void ReloadFpgaWritesOneToTheIcapControlRegister()
    {
        BpiControllerStandIn controller = Controller();

        Driver(controller, true).ReloadFPGA();

        Assert.Equal(1u, controller.HTreadUint(Base + Icap));
    }

    [Fact]
    public void MissingFileAndZeroBlockSizeAreRefused()
    {
        Exception missing = Assert.ThrowsAny<Exception>(() => Driver(Controller(), false).BurnEEprom("/no/such/image.bin"));
        // Controller(0) stores 0 in the BlockSize register and gives a zero-length flash.
        Exception zero = Assert.ThrowsAny<Exception>(() => Driver(Controller(0), false).ProgramFlash(Image()));

        Assert.Contains("Cannot find file", missing.Message);
        Assert.Equal("BPI block size value is 0x0", zero.Message);
    }
}

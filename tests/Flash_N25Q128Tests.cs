/*
 * Checks Flash_N25Q128 against N25Q128StandIn, a four-sector QSPI flash. It programs and verifies
 * an image that spans two sectors, checks that an image larger than the flash is refused, and
 * counts the FPGA reloads that the driver starts.
 */
using System;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;
using Xunit;

public class Flash_N25Q128Tests
{
    private const ulong Base = 0x40000, Unit = 0x1000;
    /// <summary>
    /// Four sectors of 0x1000 make a 0x4000-byte flash.
    /// </summary>
    private const uint Dpram = 0x2000, SectorSize = 0x1000, FlashSize = 4 * SectorSize;

    [Fact]
    public void ProgramFlashThenVerifyFlashTellsTheImageFromAChangedOne()
    {
        // 0x1000 + 1000 = 5096 bytes, a full sector and 1000 bytes of the next.
        byte[] image = new byte[SectorSize + 1000];
        new Random(5).NextBytes(image);

        using (Flash_N25Q128 flash = new Flash_N25Q128(new N25Q128StandIn(Base, Unit, Dpram, SectorSize, FlashSize), Base, Unit, 0))
        {
            flash.ProgramFlash(image);

            Assert.True(flash.VerifyFlash(image));
            // Index 5095 is the image's last byte, in the second sector, so verify must compare up
            // to the image's end.
            image[SectorSize + 999] ^= 0x01;
            Assert.False(flash.VerifyFlash(image));
        }
    }

    [Fact]
    public void VerifyFlashRefusesAnImageLargerThanTheFlash()
    {
        Flash_N25Q128 flash = new Flash_N25Q128(new N25Q128StandIn(Base, Unit, Dpram, SectorSize, FlashSize), Base, Unit, 0);

        // 0x4004 bytes is one 4-byte word more than the 0x4000-byte flash.
        Assert.ThrowsAny<Exception>(() => flash.VerifyFlash(new byte[FlashSize + 4]));
    }

    [Fact]
    public void ReloadFpgaStartsOneReload()
    {
        N25Q128StandIn controller = new N25Q128StandIn(Base, Unit, Dpram, SectorSize, FlashSize);

        new Flash_N25Q128(controller, Base, Unit, 0).ReloadFPGA();

        // Reloads counts the writes of FLASH_P_RELOAD_FPGA to the START register.
        Assert.Equal(1, controller.Reloads);
    }
}

/*
 * Checks Mcu_ATUSB1287 against At90Usb1287StandIn, an MCU with 256-byte flash pages. It programs
 * and verifies firmware that ends partway into a page, and checks the error message naming the
 * first byte that differs. It also checks that a device that does not answer 0x53 to the
 * programming-enable instruction is refused.
 */
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Hardware.Flash;
using Intel.GALDETRO.Hardware.Flash.Stubs;
using Xunit;

public class Mcu_ATUSB1287Tests
{
    private const ulong Base = 0x80000, Unit = 0x1000;
    private const uint Dpram = 0x2000;

    [Fact]
    public void ProgramFlashThenVerifyFlashFindsTheFirstChangedByte()
    {
        // 3 * 256 + 100 = 868 bytes: three full pages and 100 bytes of a fourth.
        byte[] firmware = new byte[3 * 256 + 100];
        new Random(7).NextBytes(firmware);
        List<string> errors = new List<string>();
        Mcu_ATUSB1287 mcu = new Mcu_ATUSB1287(new At90Usb1287StandIn(Base, Unit, Dpram), Base, Unit, 0);
        mcu.ESendErrorMessage += errors.Add;

        mcu.ProgramFlash(firmware);

        Assert.True(mcu.VerifyFlash(firmware));
        Assert.Empty(errors);
        // 0x305 lies in the fourth page, which starts at 0x300, so the partial last page must have
        // been written; bit 7 is flipped.
        firmware[0x305] ^= 0x80;
        Assert.False(mcu.VerifyFlash(firmware));
        // Exactly one error comes from the failed verify, with the address as eight hex digits.
        Assert.Contains("Address:00000305", Assert.Single(errors));
    }

    [Fact]
    public void ProgramFlashRefusesAnMcuThatDoesNotAnswer0x53()
    {
        // N25Q128StandIn answers 0x80 to every command, never the 0x53 that At90Usb1287StandIn
        // returns to 0xAC 0x53.
        N25Q128StandIn notAnMcu = new N25Q128StandIn(Base, Unit, Dpram, 0x1000, 0x4000);

        Exception error = Assert.ThrowsAny<Exception>(() => new Mcu_ATUSB1287(notAnMcu, Base, Unit, 0).ProgramFlash(new byte[256]));

        Assert.Contains("MCU flash is out of sync", error.Message);
    }
}

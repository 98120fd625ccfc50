/*
 * Tests SxpFlash.BurnEEprom against the sxp_flash_burn.exe copied into sxp\programming under the
 * current directory. Each test writes a hex image and burns it. It then checks the lines SxpFlash
 * raises through its message and error events, any exception thrown, and whether the image file
 * remains in the programming folder. xUnit builds a new instance for every test, so the
 * constructor's copy and event hookups run before each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Paths;
using Intel.GALDETRO.Hardware.Flash;
using Xunit;

public class SxpFlashTests
{
    private readonly string toolFolder = Path.Combine(Paths.CurrentDirectory, "sxp\\programming");
    /// <summary>
    /// Collects ESendMessage text so tests can assert on progress lines.
    /// </summary>
    private readonly List<string> messages = new List<string>();
    private readonly List<string> errors = new List<string>();
    private readonly SxpFlash sxp = new SxpFlash();

    // lays the stand-in for sxp_flash_burn.exe where SxpFlash looks for it
    public SxpFlashTests()
    {
        Directory.CreateDirectory(toolFolder);
        // Overwriting lets the copy succeed when an earlier test already placed the tool.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sxp_flash_burn.exe"), Path.Combine(toolFolder, "sxp_flash_burn.exe"), true);
        sxp.ESendMessage += messages.Add;
        sxp.ESendErrorMessage += errors.Add;
    }

    [Fact]
    public void BurnEEpromRunsTheToolOnACopyOfTheFileAndRemovesTheCopy()
    {
        // The extended linear address record sets the upper address bits to 0x0001. Four bytes at
        // 0x0010 and three at 0x0014 then give 7 bytes spanning 0x00010010 to 0x00010016.
        string path = HexRecord.File(".mcs", HexRecord.Of(4, 0, 0x00, 0x01), HexRecord.Of(0, 0x0010, 1, 2, 3, 4), HexRecord.Of(0, 0x0014, 5, 6, 7), HexRecord.Of(1, 0));

        sxp.BurnEEprom(path);

        Assert.Contains("Burning 7 bytes, 0x00010010 to 0x00010016", messages);
        Assert.Empty(errors);
        Assert.False(File.Exists(Path.Combine(toolFolder, Path.GetFileName(path))));
    }

    [Fact]
    public void BurnEEpromKeepsAFileThatAlreadyLiesInTheProgrammingFolder()
    {
        // The image already sits in the programming folder, so it must survive the burn.
        string path = Path.Combine(toolFolder, "in_place.mcs");
        File.WriteAllLines(path, new[] { HexRecord.Of(0, 0, 1, 2), HexRecord.Of(1, 0) });

        sxp.BurnEEprom(path);

        Assert.Contains("Burning 2 bytes, 0x00000000 to 0x00000001", messages);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void BurnEEpromHandsOnTheToolsErrorsAndFails()
    {
        string path = HexRecord.File(".mcs", HexRecord.Of(0, 0, 1, 2), ":0200020003");

        Exception failed = Assert.ThrowsAny<Exception>(() => sxp.BurnEEprom(path));

        Assert.Contains("exited with code 1", failed.Message);
        Assert.Contains("cannot read record at line 2", Assert.Single(errors));
        Assert.False(File.Exists(Path.Combine(toolFolder, Path.GetFileName(path))));
    }

    [Fact]
    public void MissingAndNonMcsFilesAreRefused()
    {
        Exception missing = Assert.ThrowsAny<Exception>(() => sxp.BurnEEprom("/no/such/image.mcs"));
        // GetTempFileName creates a real file with a .tmp extension, so only the extension check
        // can refuse it.
        Exception notMcs = Assert.ThrowsAny<Exception>(() => sxp.BurnEEprom(Path.GetTempFileName()));

        Assert.Contains("Cannot find file", missing.Message);
        Assert.Contains("'.mcs' extention only", notMcs.Message);
    }
}

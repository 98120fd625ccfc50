using System;
using System.IO;
using System.Linq;

internal static class HexRecord
{
    // one Intel HEX record: byte count, address, type, data and checksum
    public static string Of(int type, int address, params byte[] data)
    {
        // The address goes high byte first, and the (byte) casts keep only the low 16 bits of the
        // address and the low 8 bits of the count.
        byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
        // The checksum is the negated byte sum, so all bytes together sum to 0 mod 256; Of(1, 0)
        // gives ":00000001FF".
        return ":" + Convert.ToHexString(bytes) + ((byte)-bytes.Sum(b => b)).ToString("X2");
    }

    // a new temporary file with that extension, a record a line
    public static string File(string extension, params string[] records)
    {
        // The empty file that GetTempFileName creates stays behind under its original name.
        string path = Path.ChangeExtension(Path.GetTempFileName(), extension);
        System.IO.File.WriteAllLines(path, records);
        return path;
    }
}

using System;
using System.Linq;

internal static class HexRecord
{
    // one Intel HEX record: byte count, address, type, data and checksum
    public static string Of(int type, int address, params byte[] data)
    {
        byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
        return ":" + Convert.ToHexString(bytes) + ((byte)-bytes.Sum(b => b)).ToString("X2");
    }
}

namespace Intel.GALDETRO.Hardware.Intec
{
    /// <summary>
    /// Access to the registers of an Intec device, handed in by the caller of IntecTdauMcuFlash
    /// </summary>
    public interface IIntecDevice
    {
        byte[] ReadDeviceByAddress(uint address, int size);
        void WriteDeviceByAddress(uint address, byte[] data);
    }
}

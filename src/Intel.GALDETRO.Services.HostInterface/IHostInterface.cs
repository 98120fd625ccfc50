namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Register and IO-port access to a board, handed in by the caller of a flash driver
    /// </summary>
    public interface IHostInterface
    {
        void HTwriteUint(ulong address, uint value);
        uint HTreadUint(ulong address);
        void HTwriteBuffer(ulong address, byte[] buffer);
        byte[] HTreadBuffer(ulong address, int size);
        void HTwriteUshort(ulong address, ushort value);
        ushort HTreadUshort(ulong address);
        void HTIOwriteByte(ulong port, byte value);
        byte HTIOreadByte(ulong port);
    }
}

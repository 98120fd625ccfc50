// Stand-in, not hardware: the register file that the device stand-ins share. Every register keeps
// what was last written to it (0 until then); the calls a stand-in's driver never makes throw.
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Hardware.Flash.Stubs
{
    public class RegisterFile : IHostInterface
    {
        protected readonly Dictionary<ulong, uint> Registers = new Dictionary<ulong, uint>();

        public virtual void HTwriteUint(ulong address, uint value)
        {
            Registers[address] = value;
        }

        public virtual uint HTreadUint(ulong address)
        {
            uint value;
            Registers.TryGetValue(address, out value);
            return value;
        }

        public virtual void HTwriteBuffer(ulong address, byte[] buffer)
        {
            throw new NotSupportedException();
        }

        public virtual byte[] HTreadBuffer(ulong address, int size)
        {
            throw new NotSupportedException();
        }

        public virtual void HTwriteUshort(ulong address, ushort value)
        {
            throw new NotSupportedException();
        }

        public virtual ushort HTreadUshort(ulong address)
        {
            throw new NotSupportedException();
        }

        public virtual void HTIOwriteByte(ulong port, byte value)
        {
            throw new NotSupportedException();
        }

        public virtual byte HTIOreadByte(ulong port)
        {
            throw new NotSupportedException();
        }
    }
}

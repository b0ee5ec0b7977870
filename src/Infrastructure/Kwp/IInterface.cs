/*
 * Byte-level serial link with break control and receive-buffer flushing, released through Dispose.
 */
using System;

namespace ZALVOLIX.Infrastructure.Kwp
{
    public interface IInterface : IDisposable
    {
        byte ReadByte();
        void WriteByteRaw(byte b);
        void SetBreakOn();
        void SetBreakOff();
        void ClearReceiveBuffer();
    }
}

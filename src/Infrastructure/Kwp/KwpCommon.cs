using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// KW1281 byte level. K-Line is one wire, so every byte written comes back as an echo, and each
    /// byte of a block but the last is answered by the other side with its complement.
    /// </summary>
    public sealed class KwpCommon : IKwpCommon
    {
        /// <summary>The address goes out at 5 baud, 200 ms a bit.</summary>
        private const int AddressBitMs = 200;
        private const byte SyncByte = 0x55;
        /// <summary>The control unit waits at least this long for the complement of its keyword.</summary>
        private const int KeywordAnswerDelayMs = 25;

        public KwpCommon(IInterface @interface)
        {
            Interface = @interface;
        }

        public IInterface Interface { get; }

        /// <summary>
        /// Wakes the control unit at the address and returns its protocol version (1281 for
        /// keyword bytes 0x01 0x8A).
        /// </summary>
        public int WakeUp(byte controllerAddress, bool evenParity = false)
        {
            SendAddressAt5Baud(controllerAddress, evenParity);
            Interface.ClearReceiveBuffer();

            byte sync = ReadByte();
            if (sync != SyncByte)
                throw new InvalidOperationException($"Wake-up: sync byte 0x{sync:X2} instead of 0x{SyncByte:X2}.");
            byte keywordLow = ReadByte();
            byte keywordHigh = ReadByte();
            Thread.Sleep(KeywordAnswerDelayMs);
            WriteByte((byte)~keywordHigh);

            // The top bit of each keyword byte is its parity bit.
            return ((keywordHigh & 0x7F) << 7) | (keywordLow & 0x7F);
        }

        public byte ReadByte() => Interface.ReadByte();

        public void WriteByte(byte b)
        {
            Interface.WriteByteRaw(b);
            byte echo = Interface.ReadByte();
            if (echo != b)
                throw new InvalidOperationException($"K-Line echo 0x{echo:X2} for written byte 0x{b:X2}.");
        }

        public byte ReadAndAckByte()
        {
            byte b = ReadByte();
            WriteByte((byte)~b);
            return b;
        }

        public void ReadComplement(byte b)
        {
            byte complement = ReadByte();
            if (complement != (byte)~b)
                throw new InvalidOperationException($"K-Line: 0x{complement:X2} is not the complement of 0x{b:X2}.");
        }

        /// <summary>
        /// Start bit, 7 address bits from the lowest, parity bit and stop bit, each held for one bit
        /// time by the break (on for 0, off for 1). The bit edges are timed from the start, so
        /// delays do not add up.
        /// </summary>
        private void SendAddressAt5Baud(byte address, bool evenParity)
        {
            int data = address & 0x7F;
            bool oddCount = BitOperations.PopCount((uint)data) % 2 == 1;
            int frame = data | ((evenParity == oddCount ? 1 : 0) << 7);

            var clock = Stopwatch.StartNew();
            for (int bit = 0; bit < 10; bit++)
            {
                bool high = bit == 9 || (bit > 0 && ((frame >> (bit - 1)) & 1) == 1);
                if (high) Interface.SetBreakOff();
                else Interface.SetBreakOn();

                long wait = (bit + 1) * AddressBitMs - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
    }
}

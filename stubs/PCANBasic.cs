// STAND-IN for PEAK's PCAN-Basic API (the PCANBasic class and the TPCANStatus, TPCANBaudrate and
// TPCANParameter enums, with the values of the real API), for machines without the PCAN adapter.
// It is one adapter channel on a simulated CAN bus whose other end is a test: the test puts the
// bench's and pump's frames on the bus and takes the frames that the adapter wrote. The OEM
// legitimation is refused unless a test's own call marks the adapter as carrying the OEM token.
// On a real bench, PEAK's own PCANBasic.cs and driver take the place of this file (see README).
using System.Text;
using TPCANHandle = System.UInt16;

namespace Peak.Can.Basic
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK           = 0x00000,
        PCAN_ERROR_BUSHEAVY     = 0x00008,
        PCAN_ERROR_QRCVEMPTY    = 0x00020,
        PCAN_ERROR_NETINUSE     = 0x00800,
        PCAN_ERROR_ILLPARAMTYPE = 0x04000,
        PCAN_ERROR_ILLPARAMVAL  = 0x08000,
        PCAN_ERROR_BUSPASSIVE   = 0x40000,
        PCAN_ERROR_INITIALIZE   = 0x4000000,
        PCAN_ERROR_ILLOPERATION = 0x8000000,
    }

    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
    }

    public enum TPCANParameter : byte
    {
        PCAN_RECEIVE_EVENT = 0x03,
    }

    public static class PCANBasic
    {
        private const TPCANParameter OemLegitimation = (TPCANParameter)0x80;

        private static readonly object Gate = new();
        private static readonly Queue<TPCANMsg> Received = new();
        private static readonly Queue<TPCANMsg> Written = new();
        private static bool _initialized;
        private static uint _receiveEvent;

        /// <summary>Whether the adapter carries the OEM token. Only a test's own call sets it.</summary>
        public static bool CarriesOemToken { get; set; }

        /// <summary>The bit rate the channel was initialized with.</summary>
        public static TPCANBaudrate Bitrate { get; private set; }

        // ── The other end of the bus ─────────────────────────────────────────

        /// <summary>Puts a frame of the bench or the pump on the bus, for the adapter to read.</summary>
        public static void PutOnBus(uint id, params byte[] data)
        {
            var frame = new TPCANMsg { ID = id, LEN = 8, DATA = new byte[8] };
            Array.Copy(data, frame.DATA, Math.Min(8, data.Length));
            lock (Gate) if (_initialized) Received.Enqueue(frame);
        }

        /// <summary>Takes every frame the adapter has written since the last call, in order.</summary>
        public static List<TPCANMsg> TakeWrittenFrames()
        {
            lock (Gate)
            {
                var frames = Written.ToList();
                Written.Clear();
                return frames;
            }
        }

        // ── PCAN-Basic calls ─────────────────────────────────────────────────

        public static TPCANStatus GetStatus(TPCANHandle channel)
        {
            lock (Gate) return _initialized ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus Initialize(TPCANHandle channel, TPCANBaudrate baudrate)
        {
            lock (Gate)
            {
                if (_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                _initialized = true;
                Bitrate = baudrate;
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Uninitialize(TPCANHandle channel)
        {
            lock (Gate)
            {
                if (!_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                _initialized = false;
                _receiveEvent = 0;
                Received.Clear();
                Written.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Reset(TPCANHandle channel)
        {
            lock (Gate)
            {
                if (!_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                Received.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus SetValue(TPCANHandle channel, TPCANParameter parameter, ref ulong buffer, uint bufferLength)
        {
            lock (Gate)
            {
                if (!_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                if (parameter != OemLegitimation) return TPCANStatus.PCAN_ERROR_ILLPARAMTYPE;
                return CarriesOemToken ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_ILLPARAMVAL;
            }
        }

        public static TPCANStatus SetValue(TPCANHandle channel, TPCANParameter parameter, ref uint buffer, uint bufferLength)
        {
            lock (Gate)
            {
                if (!_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                if (parameter != TPCANParameter.PCAN_RECEIVE_EVENT) return TPCANStatus.PCAN_ERROR_ILLPARAMTYPE;
                _receiveEvent = buffer;
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Write(TPCANHandle channel, ref TPCANMsg message)
        {
            lock (Gate)
            {
                if (!_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                var frame = message;
                frame.DATA = (byte[])message.DATA.Clone();
                Written.Enqueue(frame);
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Read(TPCANHandle channel, out TPCANMsg message)
        {
            lock (Gate)
            {
                message = new TPCANMsg { DATA = new byte[8] };
                if (!_initialized) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                if (Received.Count == 0) return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                message = Received.Dequeue();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus GetErrorText(TPCANStatus error, ushort language, StringBuilder buffer)
        {
            buffer.Append(error switch
            {
                TPCANStatus.PCAN_ERROR_OK           => "No error",
                TPCANStatus.PCAN_ERROR_BUSHEAVY     => "Bus error: an error counter reached the 'heavy' limit",
                TPCANStatus.PCAN_ERROR_QRCVEMPTY    => "The receive queue is empty",
                TPCANStatus.PCAN_ERROR_NETINUSE     => "The channel is in use by another application",
                TPCANStatus.PCAN_ERROR_ILLPARAMTYPE => "Invalid parameter",
                TPCANStatus.PCAN_ERROR_ILLPARAMVAL  => "Invalid parameter value",
                TPCANStatus.PCAN_ERROR_BUSPASSIVE   => "Bus error: the CAN controller is error passive",
                TPCANStatus.PCAN_ERROR_INITIALIZE   => "The channel is not initialized",
                TPCANStatus.PCAN_ERROR_ILLOPERATION => "Invalid operation",
                _                                   => $"Undefined error 0x{(uint)error:X}",
            });
            return TPCANStatus.PCAN_ERROR_OK;
        }
    }
}

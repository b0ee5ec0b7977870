namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// Values of the native FTDI D2XX API that the FTDll delegates take and return.
    /// </summary>
    internal static class FT
    {
        public enum Status : uint
        {
            Ok = 0,
            InvalidHandle = 1,
            DeviceNotFound = 2,
            DeviceNotOpened = 3,
        }

        public enum OpenExFlags : uint
        {
            BySerialNumber = 1,
        }

        public enum PurgeMask : uint
        {
            Rx = 1,
        }

        public enum Bits : byte
        {
            Eight = 8,
        }

        public enum StopBits : byte
        {
            One = 0,
        }

        public enum Parity : byte
        {
            None = 0,
        }

        public enum FlowControl : ushort
        {
            None = 0x0000,
        }
    }
}

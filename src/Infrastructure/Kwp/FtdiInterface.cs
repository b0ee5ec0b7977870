using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// The K-Line through an FTDI USB serial cable, driven by the native D2XX library (ftd2xx.dll on
    /// Windows, libftd2xx.so on Linux). Each FTDll delegate is bound to the export its SymbolName
    /// names.
    /// </summary>
    public sealed class FtdiInterface : IInterface
    {
        /// <summary>
        /// Replies on the K-Line come within milliseconds, so a byte that has not come in this
        /// time is not coming.
        /// </summary>
        private const uint ReadTimeoutMs = 1000;
        private const uint WriteTimeoutMs = 1000;

        /// <summary>
        /// Loaded once, on the first Bind, and shared by every instance. The bare name lets the
        /// runtime try the platform's file-name forms that the summary lists.
        /// </summary>
        private static readonly Lazy<nint> Library =
            new(() => NativeLibrary.Load("ftd2xx", typeof(FtdiInterface).Assembly, null));

        /// <summary>
        /// These delegates are bound once per instance. The setup calls in the constructor are
        /// bound only when used.
        /// </summary>
        private readonly FTDll.Read _read = Bind<FTDll.Read>();
        private readonly FTDll.Write _write = Bind<FTDll.Write>();
        private readonly FTDll.SetBreakOn _setBreakOn = Bind<FTDll.SetBreakOn>();
        private readonly FTDll.SetBreakOff _setBreakOff = Bind<FTDll.SetBreakOff>();
        private readonly FTDll.Purge _purge = Bind<FTDll.Purge>();
        private readonly FTDll.Close _close = Bind<FTDll.Close>();
        private nint _handle;

        public FtdiInterface(string serialNumber, int baudRate)
        {
            // The open is outside the try: if it fails there is no handle to close.
            Check(Bind<FTDll.OpenBySerialNumber>()(serialNumber, FT.OpenExFlags.BySerialNumber, out _handle), "FT_OpenEx");
            try
            {
                Check(Bind<FTDll.SetBaudRate>()(_handle, (uint)baudRate), "FT_SetBaudRate");
                Check(Bind<FTDll.SetDataCharacteristics>()(_handle, FT.Bits.Eight, FT.StopBits.One, FT.Parity.None), "FT_SetDataCharacteristics");
                Check(Bind<FTDll.SetFlowControl>()(_handle, FT.FlowControl.None, 0, 0), "FT_SetFlowControl");
                Check(Bind<FTDll.SetTimeouts>()(_handle, ReadTimeoutMs, WriteTimeoutMs), "FT_SetTimeouts");
            }
            catch
            {
                // Closes the opened handle when a setup call fails, so a failed constructor does
                // not leave the device open.
                Dispose();
                throw;
            }
        }

        public byte ReadByte()
        {
            var buffer = new byte[1];
            Check(_read(_handle, buffer, 1, out uint count), "FT_Read");
            // Once the read timeout is set, FT_Read returns Ok with fewer bytes when nothing
            // arrives. The count, not the status, shows the timeout.
            if (count != 1) throw new TimeoutException("No byte came on the K-Line in time.");
            return buffer[0];
        }

        public void WriteByteRaw(byte b)
        {
            Check(_write(_handle, [b], 1, out uint count), "FT_Write");
            if (count != 1) throw new TimeoutException("The byte could not be written to the K-Line in time.");
        }

        public void SetBreakOn() => Check(_setBreakOn(_handle), "FT_SetBreakOn");

        public void SetBreakOff() => Check(_setBreakOff(_handle), "FT_SetBreakOff");

        public void ClearReceiveBuffer() => Check(_purge(_handle, FT.PurgeMask.Rx), "FT_Purge");

        public void Dispose()
        {
            // Dispose can be called more than once: the handle is zeroed after closing, and a zero
            // handle returns at once.
            if (_handle == 0) return;
            _close(_handle);
            _handle = 0;
        }

        /// <summary>Number of FTDI devices attached.</summary>
        public static uint GetDevicesCount()
        {
            Check(Bind<FTDll.CreateDeviceInfoList>()(out uint count), "FT_CreateDeviceInfoList");
            return count;
        }

        /// <summary>Fills the list with the attached devices, as many as it holds.</summary>
        public static void GetDeviceList(FT_DEVICE_INFO_NODE[] devices)
        {
            // Rebuilds the device list that the detail calls read from. The loop runs over
            // devices.Length, so the caller sizes the array, e.g. from GetDevicesCount. Any
            // failing detail call throws through Check.
            GetDevicesCount();
            var getDetail = Bind<FTDll.GetDeviceInfoDetail>();
            for (uint i = 0; i < devices.Length; i++)
            {
                // Fresh buffers for each device, so text from one device cannot carry into the
                // next.
                var serial = new byte[16];
                var description = new byte[64];
                Check(getDetail(i, out uint flags, out byte type, out uint id, out uint locId, serial, description, out nint handle),
                    "FT_GetDeviceInfoDetail");
                devices[i] = new FT_DEVICE_INFO_NODE
                {
                    Flags = flags,
                    Type = type,
                    ID = id,
                    LocId = locId,
                    SerialNumber = AnsiText(serial),
                    Description = AnsiText(description),
                    ftHandle = handle,
                };
            }
        }

        private static string AnsiText(byte[] bytes)
        {
            // Native strings end at the first zero byte. If there is none, the whole buffer is
            // used.
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }

        private static T Bind<T>() where T : Delegate
        {
            // Every delegate type must carry SymbolName. GetExport throws when the export is
            // missing, so a missing export fails where the delegate is bound.
            string symbol = typeof(T).GetCustomAttribute<SymbolNameAttribute>()!.Name;
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Library.Value, symbol));
        }

        private static void Check(FT.Status status, string call)
        {
            // Every status other than Ok throws, naming the native call that failed.
            if (status != FT.Status.Ok)
                throw new InvalidOperationException($"{call} failed: {status}");
        }
    }
}

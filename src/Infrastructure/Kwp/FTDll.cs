/*
 * Declares managed delegate types that match native FTDI D2XX exports, each tagged through
 * SymbolName with the export it binds to. Every delegate reports an FT.Status code instead of
 * throwing. All of them except CreateDeviceInfoList, GetDeviceInfoDetail, OpenBySerialNumber and
 * SetVidPid take an already open device handle.
 */
using System.Runtime.InteropServices;

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// Delegate signatures for the native FTDI D2XX exports, each bound to its
    /// export through a SymbolName attribute.
    /// </summary>
    internal static class FTDll
    {
        [SymbolName("FT_Close")]
        public delegate FT.Status Close(nint handle);

        [SymbolName("FT_ClrDtr")]
        public delegate FT.Status ClrDtr(nint handle);

        [SymbolName("FT_ClrRts")]
        public delegate FT.Status ClrRts(nint handle);

        /// <summary>
        /// Builds the driver's internal device list and reports its count; GetDeviceInfoDetail
        /// indexes into that list, so this call comes first.
        /// </summary>
        [SymbolName("FT_CreateDeviceInfoList")]
        public delegate FT.Status CreateDeviceInfoList(out uint numdevs);

        /// <summary>
        /// pucData must hold at least dwDataLen bytes; lpdwDataRead reports how many bytes were
        /// actually filled.
        /// </summary>
        [SymbolName("FT_EE_UARead")]
        public delegate FT.Status EE_UARead(nint ftHandle, byte[] pucData, int dwDataLen, ref uint lpdwDataRead);

        [SymbolName("FT_EE_UASize")]
        public delegate FT.Status EE_UASize(nint ftHandle, ref uint dwSize);

        [SymbolName("FT_EE_UAWrite")]
        public delegate FT.Status EE_UAWrite(nint ftHandle, byte[] pucData, int dwDataLen);

        /// <summary>
        /// serialnumber and description are caller-allocated buffers that the native side fills, so
        /// they must be sized before the call.
        /// </summary>
        [SymbolName("FT_GetDeviceInfoDetail")]
        public delegate FT.Status GetDeviceInfoDetail(uint index, out uint flags, out byte chiptype, out uint id, out uint locid, byte[] serialnumber, byte[] description, out nint ftHandle);

        /// <summary>
        /// Bound to FT_OpenEx despite its name; the flags tell the driver how to match the string,
        /// and it is marshalled as an ANSI C string.
        /// </summary>
        [SymbolName("FT_OpenEx")]
        public delegate FT.Status OpenBySerialNumber([MarshalAs(UnmanagedType.LPStr)] string serialNumber, FT.OpenExFlags flags, out nint handle);

        [SymbolName("FT_Purge")]
        public delegate FT.Status Purge(nint handle, FT.PurgeMask mask);

        /// <summary>
        /// countOfBytesRead can be smaller than countOfBytesToRead when the read timeout set
        /// through SetTimeouts expires, so callers must check it.
        /// </summary>
        [SymbolName("FT_Read")]
        public delegate FT.Status Read(nint handle, byte[] buffer, uint countOfBytesToRead, out uint countOfBytesRead);

        /// <summary>
        /// Reads a single 16-bit word; dwWordOffset counts words, not bytes.
        /// </summary>
        [SymbolName("FT_ReadEE")]
        public delegate FT.Status ReadEE(nint ftHandle, uint dwWordOffset, ref ushort lpwValue);

        [SymbolName("FT_SetBaudRate")]
        public delegate FT.Status SetBaudRate(nint handle, uint baudRate);

        [SymbolName("FT_SetBreakOff")]
        public delegate FT.Status SetBreakOff(nint handle);

        /// <summary>
        /// Holds the transmit line in the break state until SetBreakOff is called.
        /// </summary>
        [SymbolName("FT_SetBreakOn")]
        public delegate FT.Status SetBreakOn(nint handle);

        [SymbolName("FT_SetDataCharacteristics")]
        public delegate FT.Status SetDataCharacteristics(nint handle, FT.Bits wordLength, FT.StopBits stopBits, FT.Parity parity);

        [SymbolName("FT_SetDtr")]
        public delegate FT.Status SetDtr(nint handle);

        [SymbolName("FT_SetFlowControl")]
        public delegate FT.Status SetFlowControl(nint handle, FT.FlowControl flowControl, byte xonChar, byte xoffChar);

        [SymbolName("FT_SetLatencyTimer")]
        public delegate FT.Status SetLatencyTimer(nint handle, byte timerMS);

        [SymbolName("FT_SetRts")]
        public delegate FT.Status SetRts(nint handle);

        [SymbolName("FT_SetTimeouts")]
        public delegate FT.Status SetTimeouts(nint handle, uint readTimeoutMS, uint writeTimeoutMS);

        /// <summary>
        /// Takes no handle, so it affects how devices are later enumerated and opened, not a device
        /// that is already open.
        /// </summary>
        [SymbolName("FT_SetVIDPID")]
        public delegate FT.Status SetVidPid(uint vid, uint pid);

        [SymbolName("FT_Write")]
        public delegate FT.Status Write(nint handle, byte[] buffer, uint countOfBytesToWrite, out uint countOfBytesWritten);
    }
}

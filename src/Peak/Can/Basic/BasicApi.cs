using System;
using System.Runtime.InteropServices;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Defines Type of PCAN device
    /// </summary>
    public enum TPCANDevice : byte
    {
        /// <summary>
        /// Undefined, unknown or not selected PCAN device value
        /// </summary>
        PCAN_NONE = 0x00,
        /// <summary>
        /// PEAKCAN device
        /// </summary>
        PCAN_PEAKCAN = 0x01,

        /// <summary>
        /// PCAN-ISA interface, for 82C200 / SJA1000 cards
        /// </summary>
        PCAN_ISA = 0x02,

        /// <summary>
        /// PCAN-Dongle / LPT interface, for 82C200 / SJA1000 cards
        /// </summary>
        PCAN_DNG = 0x03,

        /// <summary>
        /// PCAN-PCI interface, for i82C200 / SJA1000 cards
        /// </summary>
        PCAN_PCI = 0x04,

        /// <summary>
        /// PCAN-USB interface, for i82C200 / SJA1000 cards
        /// </summary>
        PCAN_USB = 0x05,

        /// <summary>
        /// PCAN-PC Card interface, for i82C200 / SJA1000 cards
        /// </summary>
        PCAN_PCC = 0x06,

        /// <summary>
        /// PCAN-Virtual pseudo driver, only for operations in TPCANParameter class
        /// </summary>
        PCAN_VIRTUAL = 0x07,

        /// <summary>
        /// PCAN-Gateway supported devices
        /// </summary>
        PCAN_LAN = 0x08
    }

    /// <summary>
    /// Represents the type of PCAN hardware to be initialized
    /// </summary>
    public enum TPCANType : byte
    {
        /// <summary>
        /// PCAN-ISA 82C200
        /// </summary>
        PCAN_TYPE_ISA = 0x01,

        /// <summary>
        /// PCAN-ISA SJA1000
        /// </summary>
        PCAN_TYPE_ISA_SJA = 0x09,

        /// <summary>
        /// PHYTEC ISA
        /// </summary>
        PCAN_TYPE_ISA_PHYTEC = 0x04,

        /// <summary>
        /// PCAN-Dongle/LTP 82C200
        /// </summary>
        PCAN_TYPE_DNG = 0x02,

        /// <summary>
        /// PCAN-Dongle/LTP 82C200 (Experimental)
        /// </summary>
        PCAN_TYPE_DNG_EPP = 0x03,

        /// <summary>
        /// PCAN-Dongle/LTP SJA1000
        /// </summary>
        PCAN_TYPE_DNG_SJA = 0x05,

        /// <summary>
        /// PCAN-Dongle/LTP SJA1000 (Experimental)
        /// </summary>
        PCAN_TYPE_DNG_SJA_EPP = 0x06
    }

    /// <summary>
    /// Represents the configuration mode of a PCAN Channel
    /// </summary>
    public enum TPCANMode : byte
    {
        /// <summary>
        /// Mode is Standard (11-bit identifier)
        /// </summary>
        PCAN_MODE_STANDARD = 0x00,

        /// <summary>
        /// Mode is Extended (29-bit identifier)
        /// </summary>
        PCAN_MODE_EXTENDED = 0x02
    }

    /// <summary>
    /// Represents the type of PCAN message
    /// </summary>
    [Flags]
    public enum TPCANMessageType : byte
    {
        /// <summary>
        /// The PCAN message is a CAN Standard Frame (11-bit identifier)
        /// </summary>
        PCAN_MESSAGE_STANDARD = 0x00,
        /// <summary>
        /// The PCAN message is a CAN Remote-Transfer-Request Frame (11-bit identifier)
        /// </summary>
        PCAN_MESSAGE_RTR = 0x01,
        /// <summary>
        /// The PCAN message is a CAN Extended Frame (29-bit identifier)
        /// </summary>
        PCAN_MESSAGE_EXTENDED = 0x02,
        /// <summary>
        /// The PCAN message represents a FD frame in terms of CiA Specs
        /// </summary>
        PCAN_MESSAGE_FD = 0x04,
        /// <summary>
        /// The PCAN message represents a FD bit rate switch (CAN data at a higher bit rate)
        /// </summary>
        PCAN_MESSAGE_BRS = 0x08,
        /// <summary>
        /// The PCAN message represents a FD error state indicator(CAN FD transmitter was error active)
        /// </summary>
        PCAN_MESSAGE_ESI = 0x10,
        /// <summary>
        /// The PCAN message is an error frame
        /// </summary>
        PCAN_MESSAGE_ERRFRAME = 0x40,
        /// <summary>
        /// The PCAN message is a PCAN status message (Not used in CANFD context)
        /// </summary>
        PCAN_MESSAGE_STATUS = 0x80
    }

    /// <summary>
    /// Represents a PCAN message
    /// </summary>
    public struct TPCANMsg
    {
        /// <summary>
        /// 11/29-bit message identifier
        /// </summary>
        public uint ID;

        /// <summary>
        /// Type of the message
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public TPCANMessageType MSGTYPE;

        /// <summary>
        /// Data Length Code of the message (0..8)
        /// </summary>
        public byte LEN;

        /// <summary>
        /// Data of the message (DATA[0]..DATA[7])
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] DATA;
    }

    /// <summary>
    /// Represents a timestamp of a received PCAN message
    /// Total Microseconds = (micros + 1000 * millis + 0x100000000 * 1000 * millis_overflow)
    /// </summary>
    public struct TPCANTimestamp
    {
        /// <summary>
        /// Base-value: milliseconds: 0.. 2^32-1
        /// </summary>
        public uint millis;

        /// <summary>
        /// Roll-arounds of millis
        /// </summary>
        public ushort millis_overflow;

        /// <summary>
        /// Microseconds: 0..999. (At not supported this service the value is always 0.)
        /// </summary>
        public ushort micros;
    }

    /// <summary>
    /// Represents a message with a flexible data rate (FD) for CAN FD connections
    /// </summary>
    public struct TPCANMsgFD
    {
        /// <summary>
        /// 11/29-bit message identifier
        /// </summary>
        public uint ID;

        /// <summary>
        /// Type of the message
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public TPCANMessageType MSGTYPE;

        /// <summary>
        /// Data Length Code of the message (0..15)
        /// </summary>
        public byte DLC;

        /// <summary>
        /// Data of the message (DATA[0]..DATA[63])
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] DATA;
    }
    /// <summary>
    /// Represents the Channel information for all kind of PCAN-Hardware
    /// </summary>
    public struct TPCANChannelInformation
    {
        /// <summary>
        /// PCAN-Channel handle
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public System.UInt16 channel_handle;

        /// <summary>
        /// PCAN device type
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public TPCANDevice device_type;

        /// <summary>
        /// PCAN controller number
        /// </summary>
        public byte controller_number;

        /// <summary>
        /// PCAN API device features of the channal
        /// </summary>
        public UInt32 device_features;

        /// <summary>
        /// PCAN API device configuration name
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] // MAX_LENGTH_HARDWARE_NAME
        public string device_name;

        /// <summary>
        /// PCAN API channel identification value (USB only)
        /// </summary>
        public uint device_id;

        /// <summary>
        /// PCAN API channel availability status
        /// </summary>
        public uint channel_condition;
    }
}

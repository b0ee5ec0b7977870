/*
 * Mutable holder for one device's flags, type, IDs, serial number, description and handle.
 */
using System;

namespace ZALVOLIX.Infrastructure.Kwp;

public class FT_DEVICE_INFO_NODE
{
    public uint Flags;
    public byte Type;
    public uint ID;
    public uint LocId;
    public string SerialNumber = null!;
    public string Description = null!;
    public IntPtr ftHandle;
}

using System.Collections.Generic;

namespace ZALVOLIX.Infrastructure.Kwp.Packets
{
    /// <summary>
    /// The control unit's answer to an EEPROM read: the bytes read.
    /// </summary>
    public class ReadEepromResponsePacket : Packet
    {
        public const byte EepromTitle = 0xEF;

        public ReadEepromResponsePacket(byte title, List<byte> body) : base(title, body)
        {
        }
    }
}

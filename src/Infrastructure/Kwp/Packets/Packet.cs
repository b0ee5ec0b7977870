using System.Collections.Generic;

namespace ZALVOLIX.Infrastructure.Kwp.Packets
{
    /// <summary>
    /// One KW1281 block as received: its title and the data bytes after it.
    /// </summary>
    public class Packet
    {
        public const byte AckTitle = 0x09;

        public Packet(byte title, List<byte> body)
        {
            Title = title;
            Body = body;
        }

        public byte Title { get; }

        public List<byte> Body { get; }

        public bool IsAck => Title == AckTitle;

        /// <summary>Makes the packet type that the block title stands for.</summary>
        public static Packet Create(byte title, List<byte> body) => title switch
        {
            AsciiDataPacket.AsciiTitle when body.Count > 0 && body[0] == 0 => new CodingWscPacket(title, body),
            AsciiDataPacket.AsciiTitle => new AsciiDataPacket(title, body),
            ReadEepromResponsePacket.EepromTitle => new ReadEepromResponsePacket(title, body),
            _ => new Packet(title, body),
        };
    }
}

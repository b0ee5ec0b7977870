using System.Collections.Generic;
using System.Text;

namespace ZALVOLIX.Infrastructure.Kwp.Packets
{
    /// <summary>
    /// An identification block: ASCII text.
    /// </summary>
    public class AsciiDataPacket : Packet
    {
        public const byte AsciiTitle = 0xF6;

        public AsciiDataPacket(byte title, List<byte> body) : base(title, body)
        {
        }

        /// <summary>
        /// Every body byte is decoded as ASCII. Bytes above 0x7F come out as '?'.
        /// </summary>
        public override string ToString() => Encoding.ASCII.GetString(Body.ToArray());
    }
}

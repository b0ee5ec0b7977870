using System.Collections.Generic;

namespace ZALVOLIX.Infrastructure.Kwp.Packets
{
    /// <summary>
    /// The identification block that carries the software coding and the workshop code (WSC)
    /// instead of text: a 0 byte, then the coding shifted left by one, whose low bit is the top bit
    /// of the 17-bit workshop code.
    /// </summary>
    public class CodingWscPacket : Packet
    {
        public CodingWscPacket(byte title, List<byte> body) : base(title, body)
        {
        }

        public int SoftwareCoding => Body.Count > 2 ? ((Body[1] << 8) | Body[2]) >> 1 : 0;

        public int WorkshopCode => Body.Count > 4 ? ((Body[2] & 1) << 16) | (Body[3] << 8) | Body[4] : 0;

        public override string ToString() => $"Coding {SoftwareCoding:D5} WSC {WorkshopCode:D5}";
    }
}

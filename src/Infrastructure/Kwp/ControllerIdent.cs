/*
 * Joins a sequence of packets into one text. ASCII data packets are appended back to back in their
 * string form. Each coding/WSC packet starts on a new line. Other packet types are skipped and
 * only written to debug output. The text is fixed once built, and ToString returns it unchanged.
 */
using ZALVOLIX.Infrastructure.Kwp.Packets;

namespace ZALVOLIX.Infrastructure.Kwp;

public class ControllerIdent
{
    public ControllerIdent(IEnumerable<Packet> packets)
    {
        var text = new System.Text.StringBuilder();
        foreach (var packet in packets)
        {
            if (packet is AsciiDataPacket asciiPacket)
            {
                text.Append(asciiPacket);
            }
            else if (packet is CodingWscPacket codingWsc)
            {
                // The break goes before the coding packet, so a coding packet first in the
                // sequence gives the text a leading empty line.
                text.AppendLine();
                text.Append(codingWsc);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"ReadIdent returned packet of type {packet.GetType()}");
            }
        }
        Text = text.ToString();
    }

    public string Text { get; }

    public override string ToString()
    {
        return Text;
    }
}

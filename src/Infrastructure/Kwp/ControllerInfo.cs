using ZALVOLIX.Infrastructure.Kwp.Packets;

namespace ZALVOLIX.Infrastructure.Kwp;

/// <summary>
/// The identification that the control unit sends at wake-up, joined into Text as ControllerIdent
/// joins it.
/// </summary>
public class ControllerInfo : ControllerIdent
{
    public ControllerInfo(IEnumerable<Packet> packets) : base(packets)
    {
    }
}

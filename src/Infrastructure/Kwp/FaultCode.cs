namespace ZALVOLIX.Infrastructure.Kwp;

/// <summary>
/// One stored fault: its 16-bit code and its status byte.
/// </summary>
public class FaultCode
{
    public FaultCode(ushort code, byte status)
    {
        Code = code;
        Status = status;
    }

    public ushort Code { get; }

    public byte Status { get; }

    public override string ToString() => $"{Code:D5} status {Status:X2}";
}

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// Interface for low-level KW1281 byte-level communication.
    /// </summary>
    public interface IKwpCommon
    {
        IInterface Interface { get; }
        int WakeUp(byte controllerAddress, bool evenParity = false);
        byte ReadByte();
        void WriteByte(byte b);
        byte ReadAndAckByte();
        /// <summary>
        /// KW1281 acknowledges each byte with its bitwise complement; this expects the complement
        /// of b.
        /// </summary>
        void ReadComplement(byte b);
    }
}

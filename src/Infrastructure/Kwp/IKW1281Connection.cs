/*
 * Declares KW1281 session operations over an IKwpCommon link: identification, EEPROM reads, fault
 * codes, coding, keep-alive and raw packet exchange.
 */
using System.Collections.Generic;
using ZALVOLIX.Infrastructure.Kwp.Packets;

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// High-level KW1281 protocol operations.
    /// </summary>
    public interface IKW1281Connection
    {
        ControllerInfo ReadEcuInfo();
        void EndCommunication();
        List<ControllerIdent> ReadIdent();
        List<byte> ReadEeprom(ushort address, byte count);
        List<byte> ReadRomEeprom(ushort address, byte count);
        void CustomReset();
        /// <summary>
        /// SendPacket returns nothing, while SendCustom returns a list of received packets.
        /// </summary>
        void SendPacket(List<byte> packetBytes);
        List<Packet> SendCustom(List<byte> packetCustomBytes);
        void KeepAlive();
        List<FaultCode> ReadFaultCodes();
        bool ClearFaultCodes();
        bool SetSoftwareCoding(int controllerAddress, int softwareCoding, int workshopCode);
        IKwpCommon KwpCommon { get; }
    }
}

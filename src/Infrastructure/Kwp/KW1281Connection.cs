using System;
using System.Collections.Generic;
using System.Linq;
using ZALVOLIX.Infrastructure.Kwp.Packets;

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// KW1281 blocks over a woken control unit. A block is length, counter, title, data and 0x03;
    /// the length counts the bytes after it. The counter goes up by one with each block in either
    /// direction, and the two sides take turns: each answers the other's block with one of its own,
    /// ACK when it has nothing to say.
    /// </summary>
    public sealed class KW1281Connection : IKW1281Connection
    {
        private const byte BlockEnd = 0x03;
        private const byte ReadIdentTitle = 0x00;
        private const byte ReadRomEepromTitle = 0x03;
        private const byte ReadRomEepromAnswer = 0xFD;
        private const byte ClearFaultCodesTitle = 0x05;
        private const byte EndCommunicationTitle = 0x06;
        private const byte ReadFaultCodesTitle = 0x07;
        private const byte SoftwareCodingTitle = 0x10;
        private const byte ReadEepromTitle = 0x19;
        private const byte FaultCodesAnswer = 0xFC;

        /// <summary>The counter of the last block sent or received; the unit's first block is 1.</summary>
        private byte _blockCounter;

        public KW1281Connection(IKwpCommon kwpCommon)
        {
            KwpCommon = kwpCommon;
        }

        public IKwpCommon KwpCommon { get; }

        /// <summary>
        /// Reads the identification blocks the unit sends after wake-up, answering each with ACK,
        /// until the unit sends ACK.
        /// </summary>
        public ControllerInfo ReadEcuInfo() => new(ReceiveIdentification(int.MaxValue));

        /// <summary>
        /// As ReadEcuInfo, but stops after count blocks when the ACK has not come; the last block
        /// is then answered by the next block sent, such as KeepAlive's ACK.
        /// </summary>
        public ControllerInfo ReadEcuInfoCustom(int count) => new(ReceiveIdentification(count));

        public List<ControllerIdent> ReadIdent() => [new ControllerIdent(SendCustom([ReadIdentTitle]))];

        public List<byte> ReadEeprom(ushort address, byte count) =>
            ReadMemory(ReadEepromTitle, ReadEepromResponsePacket.EepromTitle, address, count);

        public List<byte> ReadRomEeprom(ushort address, byte count) =>
            ReadMemory(ReadRomEepromTitle, ReadRomEepromAnswer, address, count);

        public void CustomReset() =>
            throw new NotSupportedException("The pump's custom reset block is not known; nothing calls it.");

        public void SendPacket(List<byte> packetBytes) => SendBlock(packetBytes);

        /// <summary>
        /// Sends a block whose first byte is the title and returns the blocks the unit answers with,
        /// each acknowledged, up to its ACK.
        /// </summary>
        public List<Packet> SendCustom(List<byte> packetCustomBytes)
        {
            SendBlock(packetCustomBytes);
            return ReceiveUntilAck();
        }

        public void KeepAlive()
        {
            SendAck();
            var answer = ReceivePacket();
            if (!answer.IsAck)
                throw new InvalidOperationException($"Keep-alive answered with block 0x{answer.Title:X2} instead of ACK.");
        }

        public List<FaultCode> ReadFaultCodes() => ParseFaultCodes(SendCustom([ReadFaultCodesTitle]));

        /// <summary>The unit answers the clearing with the fault codes left; true when none is.</summary>
        public bool ClearFaultCodes() => ParseFaultCodes(SendCustom([ClearFaultCodesTitle])).Count == 0;

        /// <summary>
        /// Codes the unit anew; it answers with its identification, whose coding block must show
        /// the new values.
        /// </summary>
        public bool SetSoftwareCoding(int controllerAddress, int softwareCoding, int workshopCode)
        {
            int shifted = (softwareCoding << 1) | ((workshopCode >> 16) & 1);
            var answer = SendCustom([SoftwareCodingTitle, (byte)(shifted >> 8), (byte)shifted, (byte)(workshopCode >> 8), (byte)workshopCode]);
            return answer.OfType<CodingWscPacket>().Any(p => p.SoftwareCoding == softwareCoding && p.WorkshopCode == workshopCode);
        }

        /// <summary>Ends the session; the unit does not answer.</summary>
        public void EndCommunication() => SendBlock([EndCommunicationTitle]);

        // ── Blocks ───────────────────────────────────────────────────────────

        private List<Packet> ReceiveIdentification(int maxBlocks)
        {
            var packets = new List<Packet>();
            while (true)
            {
                var packet = ReceivePacket();
                if (packet.IsAck) break;
                packets.Add(packet);
                if (packets.Count == maxBlocks) break;
                SendAck();
            }
            return packets;
        }

        private List<byte> ReadMemory(byte title, byte answerTitle, ushort address, byte count)
        {
            var answer = SendCustom([title, count, (byte)(address >> 8), (byte)address]);
            return answer.FirstOrDefault(p => p.Title == answerTitle)?.Body ?? [];
        }

        /// <summary>Three bytes a code: code high, code low, status. FF FF 88 means none.</summary>
        private static List<FaultCode> ParseFaultCodes(List<Packet> packets)
        {
            var codes = new List<FaultCode>();
            foreach (var packet in packets.Where(p => p.Title == FaultCodesAnswer))
            {
                for (int i = 0; i + 2 < packet.Body.Count; i += 3)
                {
                    var code = new FaultCode((ushort)((packet.Body[i] << 8) | packet.Body[i + 1]), packet.Body[i + 2]);
                    if (code.Code != 0xFFFF || code.Status != 0x88) codes.Add(code);
                }
            }
            return codes;
        }

        private List<Packet> ReceiveUntilAck()
        {
            var packets = new List<Packet>();
            for (var packet = ReceivePacket(); !packet.IsAck; packet = ReceivePacket())
            {
                packets.Add(packet);
                SendAck();
            }
            return packets;
        }

        private void SendAck() => SendBlock([Packet.AckTitle]);

        private void SendBlock(List<byte> titleAndData)
        {
            var block = new List<byte> { (byte)(titleAndData.Count + 2), ++_blockCounter };
            block.AddRange(titleAndData);
            foreach (byte b in block)
            {
                KwpCommon.WriteByte(b);
                KwpCommon.ReadComplement(b);
            }
            KwpCommon.WriteByte(BlockEnd);
        }

        private Packet ReceivePacket()
        {
            byte length = KwpCommon.ReadAndAckByte();
            byte counter = KwpCommon.ReadAndAckByte();
            if (counter != (byte)(_blockCounter + 1))
                throw new InvalidOperationException($"Block counter {counter} where {(byte)(_blockCounter + 1)} was due.");
            _blockCounter = counter;
            byte title = KwpCommon.ReadAndAckByte();
            var body = new List<byte>();
            for (int i = 3; i < length; i++)
                body.Add(KwpCommon.ReadAndAckByte());
            byte end = KwpCommon.ReadByte();
            if (end != BlockEnd)
                throw new InvalidOperationException($"Block ends with 0x{end:X2} instead of 0x{BlockEnd:X2}.");
            return Packet.Create(title, body);
        }
    }
}

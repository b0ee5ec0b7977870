/*
 * CAN bus contract: connect and disconnect with status events, switch the baud rate, manage
 * parameter lists keyed by message ID, and send messages by ID or as raw bytes.
 */
using System;
using System.Collections.Generic;
using Peak.Can.Basic;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services;

public interface ICanService
{
    event Action<string, bool>? StatusChanged;

    TPCANStatus CurrentStatus { get; }
    bool IsConnected { get; }

    bool Connect();
    void Disconnect();
    void SwitchBaudrate(TPCANBaudrate newBaudrate, uint baudrateMessageId);
    /// <summary>
    /// SetParameters takes a whole dictionary, while Add and Remove take partial ones keyed the
    /// same way.
    /// </summary>
    void SetParameters(Dictionary<uint, List<CanBusParameter>> parameters);
    void AddParameters(Dictionary<uint, List<CanBusParameter>> parameters);
    void RemoveParameters(Dictionary<uint, List<CanBusParameter>> parameters);
    void SendMessageById(uint messageId);
    void SendRawMessage(uint messageId, byte[] data);
}

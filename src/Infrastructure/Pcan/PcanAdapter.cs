using System.Text;
using Peak.Can.Basic;
using ZALVOLIX.Models;
using ZALVOLIX.Services;
using TPCANHandle = System.UInt16;

namespace ZALVOLIX.Infrastructure.Pcan;

/// <summary>
/// Thin wrapper around the PCAN-Basic of PEAK-System.  This adapter owns the
/// CAN hardware connection: it can connect/disconnect, switch baud rate and
/// read CAN bus messages, decoding them into a user-defined list of
/// parameters.
///
/// Every received value is written to the matching parameter's
/// <c>Value</c>, smoothed, and the parameter is flagged with
/// <c>NeedsUpdate</c>.
/// </summary>
public sealed class PcanAdapter : ICanService, IDisposable
{
    // =========================================================================
    //  Constants
    // =========================================================================

    /// <summary>
    /// OEM distributor code; forms the high half of the OEM legitimation key.
    /// </summary>
    private const ulong OemDistributorCode = 20120378UL;

    /// <summary>
    /// OEM identifier; forms the low half of the OEM legitimation key.
    /// </summary>
    private const ulong OemId = 21200UL;

    /// <summary>PCAN parameter that receives the OEM legitimation key.</summary>
    private const TPCANParameter OemAuthorizationParameter = (TPCANParameter)0x80;

    private const string LogId = "PcanAdapter";

    // =========================================================================
    //  Fields
    // =========================================================================

    private readonly TPCANHandle _channel;
    private TPCANBaudrate _baudrate;
    private readonly IAppLogger _log;

    // Background read thread
    private Thread? _readThread;
    /// <summary>
    /// Created anew by each StartReadThread, which disposes the one before. It stays null until the
    /// first successful Connect, which is why Dispose uses a null-conditional call.
    /// </summary>
    private AutoResetEvent _receiveEvent = null!;
    /// <summary>
    /// Starts true so IsConnected reports false before any Connect. Every stop path sets it, and
    /// the read loop checks it between reads, together with whether a later Connect has replaced
    /// its thread.
    /// </summary>
    private volatile bool _stopRead = true;

    // Parameter map: CAN ID → list of parameters whose packet lives at that ID.
    private Dictionary<uint, List<CanBusParameter>> _parameterMap = new();
    /// <summary>
    /// Guards swapping the map reference, the Add/Remove edits and the readers' lookups. Readers
    /// look up their ID under the lock and then iterate the found list outside it.
    /// </summary>
    private readonly object _mapLock = new();

    // =========================================================================
    //  Events
    // =========================================================================

    /// <summary>
    /// Raised when the CAN hardware status changes.
    /// *Bool* is <c>true</c> when healthy (<c>PCAN_ERROR_OK</c>), <c>false</c>
    /// otherwise.
    /// </summary>
    public event Action<string, bool>? StatusChanged;

    // =========================================================================
    //  Connection state
    // =========================================================================

    /// <summary>
    /// <c>true</c> while the read thread is running (<c>_stopRead</c> is
    /// <c>false</c>).
    /// </summary>
    public bool IsConnected => !_stopRead;

    // =========================================================================
    //  Status
    // =========================================================================

    /// <summary>
    /// Current hardware status.  <c>PCAN_ERROR_OK</c> when the last operation
    /// succeeded.
    /// </summary>
    public TPCANStatus CurrentStatus { get; private set; } = TPCANStatus.PCAN_ERROR_OK;

    // =========================================================================
    //  Constructor
    // =========================================================================

    /// <summary>
    /// Creates a new PCAN adapter.
    /// </summary>
    /// <param name="channel">
    ///     The PCAN hardware channel, e.g. <c>PCANBasic.USB1</c>.
    /// </param>
    /// <param name="baudrate">
    ///     Initial baud rate, e.g. <c>TPCANBaudrate.PCAN_BAUD_500K</c>.
    /// </param>
    /// <param name="logger">
    ///     The application file log. The adapter's own failures go here (via
    ///     <see cref="IAppLogger"/>).
    /// </param>
    public PcanAdapter(TPCANHandle channel, TPCANBaudrate baudrate, IAppLogger logger)
    {
        _channel  = channel;
        _baudrate = baudrate;
        _log      = logger;
    }

    // =========================================================================
    //  Public API — connect / disconnect
    // =========================================================================

    /// <summary>
    /// Initializes the PCAN channel and starts the background read thread.
    /// </summary>
    /// <returns><c>true</c> on success.</returns>
    public bool Connect()
    {
        try
        {
            // 1. Determine starting state
            CurrentStatus = PCANBasic.GetStatus(_channel);

            // 2. Initialize if not already up
            if (CurrentStatus is TPCANStatus.PCAN_ERROR_INITIALIZE
                             or TPCANStatus.PCAN_ERROR_BUSPASSIVE)
            {
                // Only an uninitialized or bus-passive channel is initialized. Any other GetStatus
                // result goes unchanged into the checks below.
                CurrentStatus = PCANBasic.Initialize(_channel, _baudrate);
                EmitStatusChanged(CurrentStatus);
            }

            // NETINUSE can come from GetStatus or from Initialize. It is tested before the generic
            // check so it gets its own log line.
            if (CurrentStatus == TPCANStatus.PCAN_ERROR_NETINUSE)
            {
                // Another process already owns the channel — treat as a hard
                // failure.
                _log.Error(LogId, "CAN channel is already in use by another application.");
                EmitStatusChanged(CurrentStatus);
                return false;
            }

            // Any other non-OK status, including one left over from GetStatus, ends the connect
            // without starting the read thread.
            if (CurrentStatus != TPCANStatus.PCAN_ERROR_OK)
            {
                LogPcanError("Connect: initialization failed");
                EmitStatusChanged(CurrentStatus);
                return false;
            }

            // 3. OEM legitimation: distributor code in the high 32 bits,
            //    OEM id in the low 32 bits.
            ulong oemKey = (OemDistributorCode << 32) | OemId;
            // The key is sent only once the channel is up. On failure the channel is released
            // again, so a later Connect starts from an uninitialized channel.
            CurrentStatus = PCANBasic.SetValue(_channel, OemAuthorizationParameter, ref oemKey, sizeof(ulong));
            if (CurrentStatus != TPCANStatus.PCAN_ERROR_OK)
            {
                _log.Error(LogId, "OEM legitimation failed — adapter has no OEM token.");
                PCANBasic.Uninitialize(_channel);
                EmitStatusChanged(CurrentStatus);
                return false;
            }

            // Only reached with an OK status after legitimation; IsConnected turns true here.
            StartReadThread();
            return true;
        }
        catch (Exception ex)
        {
            // No StatusChanged event is raised on this path, and CurrentStatus keeps whatever the
            // last PCAN call set.
            _log.Error(LogId, $"Connect exception: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Stops the read thread and releases the CAN channel.
    /// </summary>
    public void Disconnect()
    {
        // The read thread is not joined. It leaves its loop at its next check of the flag.
        _stopRead = true;
        PCANBasic.Uninitialize(_channel);
    }

    /// <summary>
    /// Switches to a new baud rate.
    ///
    /// Switching baud rates requires sending a special message first,
    /// waiting, then reinitializing.
    /// </summary>
    /// <param name="newBaudrate">The new baud rate.</param>
    /// <param name="baudrateMessageId">
    ///     CAN identifier for the baud-rate switch message.
    /// </param>
    public void SwitchBaudrate(TPCANBaudrate newBaudrate, uint baudrateMessageId)
    {
        // Step 1: notify ECU of the coming switch
        SendMessageById(baudrateMessageId);

        // Step 2: stop current session
        _stopRead = true;
        // Pause between stopping reads and releasing the channel. The read loop sleeps 2 ms per
        // pass, so it sees the stop flag well within this time.
        Thread.Sleep(250);

        // Step 3: reconfigure channel
        _baudrate = newBaudrate;
        // After Uninitialize and Reset, Connect finds the channel uninitialized and initializes it
        // with the new baud rate.
        PCANBasic.Uninitialize(_channel);
        PCANBasic.Reset(_channel);

        // Step 4: re-init (full sequence including OEM legitimation and read thread)
        Connect();
    }

    // =========================================================================
    //  Public API — parameter management
    // =========================================================================

    /// <summary>
    /// Replaces the parameter map.  The outer dictionary key is the CAN
    /// message identifier; the list contains every parameter that lives in
    /// that message.  Parameters not present in any message will not be
    /// picked up — this is correct behavior.
    ///
    /// Purely in-memory: swaps the map under the lock. No hardware traffic.
    /// </summary>
    public void SetParameters(Dictionary<uint, List<CanBusParameter>> parameters)
    {
        // The caller's dictionary becomes the live map itself. AddParameters and RemoveParameters
        // then edit that same instance.
        lock (_mapLock)
        {
            _parameterMap = parameters;
        }
    }

    /// <summary>
    /// Adds message buckets that the adapter is not already reading.
    /// Existing IDs are not overwritten.  In-memory only — no bus traffic.
    /// </summary>
    public void AddParameters(Dictionary<uint, List<CanBusParameter>> parameters)
    {
        lock (_mapLock)
        {
            foreach (var kvp in parameters)
            {
                // The first registration of an ID wins. A duplicate key keeps the existing list
                // and drops the new one.
                if (!_parameterMap.ContainsKey(kvp.Key))
                    _parameterMap.Add(kvp.Key, kvp.Value);
            }
        }
    }

    /// <summary>
    /// Removes message buckets. IDs not present are silently ignored.
    /// In-memory only — no bus traffic.
    /// </summary>
    public void RemoveParameters(Dictionary<uint, List<CanBusParameter>> parameters)
    {
        lock (_mapLock)
        {
            // Only the keys are used; the lists passed in are ignored.
            foreach (var kvp in parameters)
                _parameterMap.Remove(kvp.Key);
        }
    }

    // =========================================================================
    //  Message I/O
    // =========================================================================

    /// <summary>
    /// Sends a single CAN message by ID.
    ///
    /// Finds all parameters registered under that ID, packs their current
    /// values into a single 8-byte payload (HIGH byte at <c>ByteH</c>, LOW
    /// byte at <c>ByteL</c>), and sends it — bytes the message does not
    /// assign are 0x00.
    /// </summary>
    /// <param name="messageId">CAN identifier.</param>
    public void SendMessageById(uint messageId)
    {
        List<CanBusParameter>? entry;
        // Look the ID up under the lock, so a concurrent SetParameters, AddParameters or
        // RemoveParameters cannot change the map mid-lookup.
        lock (_mapLock) { _parameterMap.TryGetValue(messageId, out entry); }

        // An unknown or empty ID sends nothing at all. This also means SwitchBaudrate sends no
        // notice when its message ID is not registered.
        if (entry is null || entry.Count == 0) return;

        var msg = new TPCANMsg
        {
            ID      = messageId,
            LEN     = 8,
            MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
            DATA    = new byte[8],
        };

        foreach (var p in entry)
        {
            // Receive parameters can share the ID's list but are never packed into the payload.
            if (p.IsReceive) continue;
            // Only the low 16 bits reach the bus. For example, 0x1234 puts 0x12 at ByteH and 0x34
            // at ByteL. If two parameters share a byte, the later one in the list wins.
            uint v = (uint)p.GetTransmitValue();
            msg.DATA[p.ByteH] = (byte)((v & 0xFF00) >> 8);
            msg.DATA[p.ByteL] =  (byte)(v & 0x00FF);
        }

        // A failed write replaces CurrentStatus as well as being logged.
        CurrentStatus = PCANBasic.Write(_channel, ref msg);
        if (CurrentStatus != TPCANStatus.PCAN_ERROR_OK)
            _log.Warning(LogId, $"SendMessageById({messageId:X}): {CurrentStatus}");
    }

    /// <summary>
    /// Sends a standard CAN frame with the given 8-byte payload as-is.
    /// </summary>
    /// <param name="messageId">CAN identifier.</param>
    /// <param name="data">Payload; must be exactly 8 bytes.</param>
    public void SendRawMessage(uint messageId, byte[] data)
    {
        // LEN is fixed at 8 and the array goes into the frame as-is, so any other length is
        // rejected up front.
        if (data.Length != 8)
            throw new ArgumentException("CAN standard frame payload must be exactly 8 bytes.", nameof(data));

        var msg = new TPCANMsg
        {
            ID      = messageId,
            LEN     = 8,
            MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
            DATA    = data,
        };

        CurrentStatus = PCANBasic.Write(_channel, ref msg);
        if (CurrentStatus != TPCANStatus.PCAN_ERROR_OK)
            _log.Warning(LogId, $"SendRawMessage({messageId:X}): {CurrentStatus}");
    }

    // =========================================================================
    //  Background read thread
    // =========================================================================

    private void StartReadThread()
    {
        // Cleared before the thread starts so its loop does not exit immediately.
        _stopRead    = false;
        _receiveEvent?.Dispose();
        _receiveEvent = new AutoResetEvent(false);
        // Background thread, so it does not keep the process alive on exit. A thread left from an
        // earlier Connect sees that it is no longer _readThread and leaves its loop.
        _readThread   = new Thread(ReadThreadEntry)
        {
            IsBackground = true,
            Name         = "CAN-Read",
        };
        _readThread.Start();
    }

    /// <summary>
    /// Binds the receive event to the channel, then runs the read loop.
    /// Each received frame that matches a known message ID is decoded into
    /// its parameters.
    /// </summary>
    private void ReadThreadEntry()
    {
        // The event is bound from the read thread itself, after Connect has already returned true.
        uint handle = Convert.ToUInt32(_receiveEvent.SafeWaitHandle.DangerousGetHandle().ToInt32());
        var status = PCANBasic.SetValue(_channel, TPCANParameter.PCAN_RECEIVE_EVENT, ref handle, sizeof(uint));
        if (status != TPCANStatus.PCAN_ERROR_OK)
        {
            _log.Error(LogId, $"Failed to bind receive event: {status}");
            // When binding fails, this thread reads no frames.
            return;
        }

        DrainMessageQueue();
    }

    /// <summary>
    /// Read thread loop: drains the PCAN hardware queue, then sleeps 2 ms,
    /// until the adapter is stopped or an illegal operation is reported.
    /// </summary>
    private void DrainMessageQueue()
    {
        while (!_stopRead && _readThread == Thread.CurrentThread)
        {
            var status = ReadOnce();
            // ILLOPERATION ends the loop for good and makes IsConnected false. Other errors are
            // reported and polling goes on.
            if (status == TPCANStatus.PCAN_ERROR_ILLOPERATION)
            {
                _log.Error(LogId, "Read thread: illegal operation — stopping.");
                _stopRead = true;
                return;
            }
            // QRCVEMPTY is the normal idle result and is not reported.
            if (status != TPCANStatus.PCAN_ERROR_QRCVEMPTY && status != TPCANStatus.PCAN_ERROR_OK)
            {
                _log.Warning(LogId, $"DrainMessageQueue: {status}");
                EmitStatusChanged(status);
            }
            // Limits polling to about one pass every 2 ms plus scheduler delay.
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Reads frames from the PCAN hardware queue and decodes each, until the
    /// queue is empty, the bus reports BUSHEAVY, an illegal operation is
    /// reported or the adapter is stopped.
    /// </summary>
    /// <returns>The status of the last read.</returns>
    private TPCANStatus ReadOnce()
    {
        TPCANStatus status;
        do
        {
            // Frames are decoded for every status except QRCVEMPTY. DecodeFrame drops frames whose
            // ID is 0.
            status = PCANBasic.Read(_channel, out var frame);
            if (status != TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                DecodeFrame(frame);

            if (status != TPCANStatus.PCAN_ERROR_QRCVEMPTY && status != TPCANStatus.PCAN_ERROR_OK)
            {
                _log.Warning(LogId, $"ReadOnce: {status}");
                EmitStatusChanged(status);
            }
        } while (status != TPCANStatus.PCAN_ERROR_QRCVEMPTY
                 && status != TPCANStatus.PCAN_ERROR_BUSHEAVY
                 && status != TPCANStatus.PCAN_ERROR_ILLOPERATION
                 && !_stopRead && _readThread == Thread.CurrentThread);

        // BUSHEAVY ends the burst early, so the outer loop reports it and sleeps before reading
        // again.
        return status;
    }

    /// <summary>
    /// Decodes one CAN message into all receive parameters registered for
    /// its ID, smooths each value and flags the parameter for update.
    /// </summary>
    /// <remarks>
    /// A slice spanning more than two bytes reads three bytes starting at
    /// ByteL: (data[ByteL+2] &lt;&lt; 16) | (data[ByteL+1] &lt;&lt; 8) | data[ByteL].
    /// </remarks>
    private void DecodeFrame(TPCANMsg frame)
    {
        if (frame.ID == 0) return; // ignore invalid frames

        List<CanBusParameter>? entries;
        // Same pattern as sending: look the ID up under the lock, then read its list outside it.
        lock (_mapLock) { _parameterMap.TryGetValue(frame.ID, out entries); }

        if (entries is null)
        {
            return; // not a frame we observe
        }

        var data = frame.DATA;

        foreach (var param in entries)
        {
            if (!param.IsReceive) continue;

            // The previous value is the base for the BenchRPM hold, the spike check and the
            // smoothing below.
            double oldValue = param.Value;

            // Names are matched as exact, case-sensitive strings. Temperatures skip the infinity
            // guard, and only type 2 goes through the transform.
            if (param.Name == BenchParameterNames.Temp || param.Name == PumpParameterNames.Temp)
            {
                param.Value = DecodeTempValue(data, param);
            }
            else if (param.Name == PumpParameterNames.Rpm)
            {
                param.Value = DecodeRpmValue(data, param);
                // The raw decode is stored first and then replaced by the transform result, the
                // same order the slices below use.
                param.Value = param.GetTransformResult();
            }
            else
            {
                // Standard byte/16-bit/24-bit slices.
                int span = Math.Abs(param.ByteH - param.ByteL);
                // Span is an absolute difference, so ByteH may sit above or below ByteL. With span
                // 1, bytes 0x01 and 0x2C give 300. Span 2 or more ignores ByteH and needs ByteL at
                // most 5.
                if (span == 0) param.Value = data[param.ByteL];
                else if (span == 1) param.Value = (data[param.ByteH] << 8) | data[param.ByteL];
                else param.Value = (data[param.ByteL + 2] << 16) | (data[param.ByteL + 1] << 8) | data[param.ByteL];

                param.Value = param.GetTransformResult();
                // Guard against an infinite transform result reaching the
                // pass filter.
                if (double.IsInfinity(param.Value)) param.Value = 0;
            }

            // A BenchRPM reading of 1 keeps the previous value.
            if (param.Name == BenchParameterNames.BenchRpm && param.Value == 1)
            {
                // Skips smoothing and NeedsUpdate for BenchRPM only; the later parameters in this
                // list are still decoded from this frame.
                param.Value = oldValue;
                continue;
            }

            // Suppress single-frame QDelivery spikes of more than 100x the
            // previous value.
            if (param.Name == BenchParameterNames.QDelivery
                && oldValue > 0.1
                && param.Value > oldValue * 100)
            {
                _log.Warning(LogId,
                    $"QDelivery spike suppressed: prev={oldValue:F3}, new={param.Value:F3}");
                // Example: prev 0.5 and new 60 exceed 50, so 0.5 is kept. A previous value at or
                // below 0.1 is never checked, so a rise from zero passes.
                param.Value = oldValue;
            }

            // Alpha 1 takes the fresh value and 0 keeps the old one. For example, prev 10, new 20
            // and alpha 0.25 give 12.5.
            param.Value = PassFilterUpdate(oldValue, param.Value, param.Alpha);
            // Set on every decoded frame, even when the smoothed value did not change.
            param.NeedsUpdate = true;
        }
    }

    /// <summary>
    /// Decodes temperature-type parameters from a raw CAN frame into degrees
    /// Celsius.
    ///
    ///   Type 0: nibble-coded value from ByteH/ByteL, offset −272, low nibble of ByteL in 1/16 steps
    ///   Type 1: nibble-coded value from ByteH, offset −55, high nibble of ByteL in 1/16 steps
    ///   Type 2: 16-bit value through the parameter's transform, minus 273.15
    /// </summary>
    private double DecodeTempValue(byte[] data, CanBusParameter param)
    {
        switch (param.Type)
        {
            case 0:
            {
                // This equals ((ByteH << 8) | ByteL) / 16 − 272. For example, 0x11 and 0x28 give
                // 4392 / 16 − 272 = 2.5 °C.
                double t = -256
                    + 256 * ((data[param.ByteH] & 0xF0) >> 4)
                    - 16
                    + 16 * (data[param.ByteH] & 0x0F)
                    + ((data[param.ByteL] & 0xF0) >> 4);
                t += (data[param.ByteL] & 0x0F) * 0.0625;
                return t;
            }

            case 1:
            {
                // This equals ByteH − 55 plus ByteL's high nibble in sixteenths; ByteL's low
                // nibble is ignored. For example, 0x50 and 0x80 give 25.5 °C.
                double t = -54
                    + 16 * ((data[param.ByteH] & 0xF0) >> 4)
                    - 1
                    + (data[param.ByteH] & 0x0F);
                t += ((data[param.ByteL] & 0xF0) >> 4) * 0.0625;
                return t;
            }

            case 2:
            {
                // The raw value is written into Value before the transform. The caller then
                // overwrites Value with the returned Celsius result.
                param.Value = (data[param.ByteH] << 8) | data[param.ByteL];
                return param.GetTransformResult() - 273.15;
            }

            default:
                // An unknown type reads as 0 °C and is then smoothed like a real reading.
                return 0;
        }
    }

    /// <summary>
    /// Decodes the engine RPM parameter from a raw CAN frame:
    ///
    ///   Type 0/1: (ByteH &lt;&lt; 4) | (ByteL &gt;&gt; 4)
    ///   Type 2:   ((ByteH &amp; 0x0F) &lt;&lt; 8) | ByteL
    /// </summary>
    private static double DecodeRpmValue(byte[] data, CanBusParameter param)
    {
        // Both forms give a 12-bit result from 0 to 4095. For example, type 0/1 turns 0x2E, 0xE0
        // into 750, and type 2 turns 0x02, 0xEE into 750.
        return param.Type switch
        {
            0 or 1 => (data[param.ByteH] << 4) | (data[param.ByteL] >> 4),
            2 => ((data[param.ByteH] & 0x0F) << 8) | data[param.ByteL],
            _ => 0,
        };
    }

    /// <summary>
    /// Exponential smoothing: moves the previous value towards the fresh
    /// decode by <paramref name="alpha"/>, rounded to 4 decimals.
    /// </summary>
    private static double PassFilterUpdate(double prev, double value, double alpha)
        => Math.Round(prev + alpha * (value - prev), 4);

    // =========================================================================
    //  Event emission
    // =========================================================================

    private void EmitStatusChanged(TPCANStatus status)
    {
        string name   = status.ToString();
        string prefix = "PCAN_ERROR_";
        // For example, PCAN_ERROR_BUSHEAVY is reported as "BUSHEAVY".
        string clean  = name.StartsWith(prefix, StringComparison.Ordinal)
            ? name[prefix.Length..]
            : name;

        bool ok = status == TPCANStatus.PCAN_ERROR_OK;
        // Raised on whichever thread reports the status, including the read thread, so WPF
        // subscribers must marshal to the UI thread.
        StatusChanged?.Invoke(clean, ok);
    }

    // =========================================================================
    //  Helpers
    // =========================================================================

    private void LogPcanError(string context)
    {
        var sb = new StringBuilder(256);
        // Reads the text for CurrentStatus, so this must run right after the failing call has set
        // it.
        PCANBasic.GetErrorText(CurrentStatus, 0, sb);
        _log.Error(LogId, $"{context}: {CurrentStatus} — {sb}");
    }

    // =========================================================================
    //  IDisposable
    // =========================================================================

    /// <summary>
    /// Stops the read thread and releases the CAN channel.  Safe to call
    /// multiple times.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        // The null-conditional covers disposal before any Connect, when the event was never
        // created.
        _receiveEvent?.Dispose();
    }
}

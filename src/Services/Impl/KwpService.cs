/*
 * Runs KW1281 diagnostic sessions with a pump ECU over an FTDI K-Line adapter: it reads
 * identification, fault codes and the DFI calibration byte, clears fault codes, and writes DFI.
 * Each public operation opens its own FtdiInterface inside a thread-pool task, wakes the ECU,
 * builds a KW1281Connection and reads ECU info first. It then sends commands with KeepAlive calls
 * between them, calls EndCommunication, and disposes the interface in finally. No connection or
 * session state is kept between calls; only the logger and the event handlers are shared. Failures
 * inside a session become result text or a ConnectError entry, and progress is reported through
 * ProgressChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZALVOLIX.Infrastructure.Kwp;
using ZALVOLIX.Infrastructure.Kwp.Packets;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services.Impl;

/// <summary>
/// KW1281 service implementation.
/// </summary>
public sealed class KwpService : IKwpService
{
    private const byte EcuInitAddress = 0xF1;  // ECU bus address for KW1281 init
    /// <summary>
    /// Passed to every FtdiInterface opened in this class.
    /// </summary>
    private const int KLineBaudRate = 9600;

    /// <summary>
    /// The arguments are a percent value and a status message. Handlers run on the thread-pool
    /// thread that carries out the session, not on the caller's thread.
    /// </summary>
    public event Action<int, string>? ProgressChanged;

    /// <summary>Raised to request a pump disconnect after a DFI write.</summary>
    public event Action? PumpDisconnectRequested;

    /// <summary>Raised to request a pump reconnect (called with 1s delay after disconnect).</summary>
    public event Action? PumpReconnectRequested;

    public KwpService(IAppLogger logger)
    {
        _log = logger;
    }
    private readonly IAppLogger _log;
    /// <summary>
    /// Source tag passed with every log entry written by this class.
    /// </summary>
    private const string LogId = "KwpService";

    // ── Public API ────────────────────────────────────────────────────────────

    public async Task<Dictionary<string, string>> ReadAllInfoAsync(string port, int pumpVersion, CancellationToken ct = default)
    {
        // If ct is already cancelled, the task never starts and the await throws. Once running,
        // ReadAllInfo checks ct only at its explicit checkpoints and reports cancellation through
        // ConnectError.
        return await Task.Run(() => ReadAllInfo(port, pumpVersion, ct), ct);
    }

    private Dictionary<string, string> ReadAllInfo(string port, int pumpVersion, CancellationToken ct)
    {
        // Result stays "0" unless the whole session closes normally. On failure, ConnectError
        // holds the reason, and any keys filled before the failure stay in the dictionary.
        var result = new Dictionary<string, string> { [KlineKeys.Result] = "0" };
        FtdiInterface? kline = null;

        try
        {
            Report(10, "Connecting to K-Line interface...");
            kline = new FtdiInterface(port, KLineBaudRate);
            ct.ThrowIfCancellationRequested();

            var kwpCommon = new KwpCommon(kline);
            kwpCommon.WakeUp(EcuInitAddress, false);

            var kwp = new KW1281Connection(kwpCommon);
            Report(20, "Connected. Reading ECU identification...");

            // Read ECU info
            var ecuInfo = pumpVersion == 2 ? kwp.ReadEcuInfoCustom(5) : kwp.ReadEcuInfo();
            var info = ecuInfo.Text;

            // The ECU text is split by fixed columns: 0-11, 12-21 and 22-31. Columns 32-41 and
            // 42-51 are read only when the text is longer than 40 and 50 characters. A
            // 45-character text yields SwVersion2 and no PumpControl key, and a 41-character text
            // gives a 9-character SwVersion2.
            result[KlineKeys.ModelReference] = SafeSubstring(info, 0, 12).Trim();
            result[KlineKeys.DataRecord] = SafeSubstring(info, 12, 10).Trim();
            result[KlineKeys.SwVersion1] = SafeSubstring(info, 22, 10).Trim();
            if (info.Length > 40) result[KlineKeys.SwVersion2] = SafeSubstring(info, 32, 10).Trim();
            if (info.Length > 50) result[KlineKeys.PumpControl] = SafeSubstring(info, 42, 10).Trim();

            kwp.KeepAlive();

            // Read fault codes
            Report(30, "Reading fault codes...");
            var codes = kwp.ReadFaultCodes();
            // Fault codes are joined one per line. An empty list stores KlineKeys.NoErrors, so the
            // key is always set once this point is reached.
            result[KlineKeys.Errors] = codes.Count > 0 ? string.Join(Environment.NewLine, codes) : KlineKeys.NoErrors;
            ct.ThrowIfCancellationRequested();

            // Version 2 pre-read
            if (pumpVersion == 2)
                kwp.SendCustom([24, 0, 1, 83, 114]);

            // Read DFI
            Report(40, "Reading DFI calibration value...");
            kwp.KeepAlive();
            // The same two commands, with a KeepAlive between them, read DFI here, in ReadDfiAsync
            // and in the write verification. The value is taken from the packets returned by the
            // second command.
            kwp.SendCustom([24, 0, 3, 255, 255]);
            kwp.KeepAlive();
            var dfiPackets = kwp.SendCustom([25, 2, 0, 68]);
            double dfiValue = 0.0;
            foreach (var p in dfiPackets)
            {
                if (p is ReadEepromResponsePacket resp && resp.Body.Count > 0)
                {
                    // The first body byte is read as signed and scaled by 3/256. For example, 0x10
                    // gives 16*3/256 = 0.1875, and 0xF0 gives -16*3/256 = -0.1875. If no EEPROM
                    // response with a body arrives, the value stays 0.0.
                    dfiValue = (sbyte)resp.Body[0] * 3.0 / 256.0;
                    break;
                }
            }
            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale.
            result[KlineKeys.Dfi] = dfiValue.ToString(CultureInfo.InvariantCulture);

            // Read customer change index
            kwp.KeepAlive();
            // Versions other than 0, 1 and 2 send nothing here but still go on to the reads below.
            switch (pumpVersion)
            {
                case 0: kwp.SendCustom([24, 0, 0, 130, 51]); break;
                case 1: kwp.SendCustom([24, 0, 1, 114, 83]); break;
                case 2: kwp.SendCustom([24, 0, 1, 83, 114]); break;
            }

            Report(60, "Reading customer change index...");
            kwp.KeepAlive();

            // This address is derived from device data and can be 0 if the reply is too short.
            // Address 0 is treated as "not found" and yields an empty model index.
            ushort custAddr = ReadCustomerChangeAddress(kwp, pumpVersion);
            string modelIndex = custAddr != 0 ? ReadRomString(kwp, custAddr, 6) : string.Empty;

            // Read pump ident
            Report(80, "Reading pump identifier...");
            kwp.KeepAlive();
            ushort identAddr = ReadIdentAddress(kwp);
            // ReadIdentAddress uses the reply to [1, 2, 0, 198] for every pump version. A zero
            // address leaves PumpId empty.
            string pumpID = identAddr != 0 ? ReadRomString(kwp, identAddr, 10) : string.Empty;

            // Read serial number
            Report(90, "Reading serial number...");
            kwp.KeepAlive();
            // Yields an empty string when no EEPROM response packet comes back.
            string serial = ReadEepromString(kwp, [25, 6, 0, 128]);

            // These three keys are written only after all three reads finish, so a failure during
            // any of them leaves none of them in the result.
            result[KlineKeys.PumpId] = pumpID;
            result[KlineKeys.SerialNumber] = serial;
            result[KlineKeys.ModelIndex] = modelIndex;

            // Close session
            Report(95, "Enabling signal and closing session...");
            kwp.KeepAlive();
            kwp.SendCustom([0]);

            if (pumpVersion != 2)
            {
                kwp.SendCustom([0x02, 0x88, 0x01, 0x04, 0x06, 0x01]);
            }
            else
            {
                kwp.SendCustom([2, 85, 1, 4, 6, 1]);
                kwp.SendCustom([1, 2, 0, 198]);
                for (int i = 0; i < 10; i++) kwp.KeepAlive();
            }

            kwp.KeepAlive();
            kwp.EndCommunication();

            result[KlineKeys.Result] = "1";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as text rather than rethrown, so the caller still receives
            // a dictionary, with Result "0".
            result[KlineKeys.ConnectError] = "Cancelled";
        }
        catch (Exception ex)
        {
            result[KlineKeys.ConnectError] = ex.Message;
            _log.Error(LogId, $"ReadAllInfo exception: {ex}");
        }
        finally
        {
            // Runs after success, failure or cancellation, which releases the port for the next
            // operation.
            kline?.Dispose();
        }

        return result;
    }

    public async Task<string> ReadFaultCodesAsync(string port, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            FtdiInterface? kline = null;
            try
            {
                Report(25, "Connecting...");
                kline = new FtdiInterface(port, KLineBaudRate);
                var kwpCommon = new KwpCommon(kline);
                kwpCommon.WakeUp(EcuInitAddress, false);
                var kwp = new KW1281Connection(kwpCommon);

                kwp.ReadEcuInfo();  // version 1 init
                kwp.KeepAlive();

                Report(75, "Reading fault codes...");
                var codes = kwp.ReadFaultCodes();

                kwp.KeepAlive();
                kwp.EndCommunication();

                Report(100, "Done.");
                return codes.Count > 0 ? string.Join(Environment.NewLine, codes) : KlineKeys.NoErrors;
            }
            catch (Exception ex)
            {
                _log.Error(LogId, $"ReadFaultCodes: {ex.Message}");
                // Every exception, including a failed port open, becomes text starting "Error:".
                // Callers have to check that prefix before treating the string as fault codes.
                return $"Error: {ex.Message}";
            }
            finally
            {
                kline?.Dispose();
            }
        }, ct);
    }

    public async Task<string> ClearFaultCodesAsync(string port, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            FtdiInterface? kline = null;
            try
            {
                Report(25, "Connecting...");
                kline = new FtdiInterface(port, KLineBaudRate);
                var kwpCommon = new KwpCommon(kline);
                kwpCommon.WakeUp(EcuInitAddress, false);
                var kwp = new KW1281Connection(kwpCommon);

                kwp.ReadEcuInfo();  // version 1 init
                kwp.KeepAlive();

                Report(60, "Clearing fault codes...");
                kwp.ClearFaultCodes();
                kwp.KeepAlive();

                // Verify cleared
                var codes = kwp.ReadFaultCodes();
                kwp.KeepAlive();
                kwp.EndCommunication();

                Report(100, "Done.");
                // These are the codes read back after clearing, so a non-empty result means some
                // codes remained or came back.
                return codes.Count > 0 ? string.Join(Environment.NewLine, codes) : KlineKeys.NoErrors;
            }
            catch (Exception ex)
            {
                _log.Error(LogId, $"ClearFaultCodes: {ex.Message}");
                return $"Error: {ex.Message}";
            }
            finally
            {
                kline?.Dispose();
            }
        }, ct);
    }

    public async Task<string> ReadDfiAsync(string port, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            FtdiInterface? kline = null;
            try
            {
                Report(15, "Connecting...");
                kline = new FtdiInterface(port, KLineBaudRate);
                var kwpCommon = new KwpCommon(kline);
                kwpCommon.WakeUp(EcuInitAddress, false);
                var kwp = new KW1281Connection(kwpCommon);

                // Read ECU info first
                Report(45, "Reading ECU info...");
                kwp.ReadEcuInfo();
                kwp.KeepAlive();

                kwp.SendCustom([24, 0, 3, 255, 255]);
                kwp.KeepAlive();
                var packets = kwp.SendCustom([25, 2, 0, 68]);
                // Stays 0.0 when no EEPROM response with a body arrives, which looks the same as a
                // stored zero byte.
                double dfi = 0.0;
                foreach (var p in packets)
                {
                    if (p is ReadEepromResponsePacket resp && resp.Body.Count > 0)
                    {
                        dfi = (sbyte)resp.Body[0] * 3.0 / 256.0;
                        break;
                    }
                }

                Report(95, "Closing session...");
                kwp.KeepAlive();
                kwp.EndCommunication();
                Report(100, "Done.");
                // The invariant-culture string uses '.' as the decimal point. Errors are returned
                // as text starting "Error:", which no caller takes for a reading.
                return dfi.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                _log.Error(LogId, $"ReadDfi: {ex.Message}");
                return $"Error: {ex.Message}";
            }
            finally
            {
                kline?.Dispose();
            }
        }, ct);
    }

    public async Task<string> WriteDfiAsync(string port, float dfi, int version, CancellationToken ct = default)
    {
        return await Task.Run(() => WriteDfiInternal(port, dfi, version, closeSession: true), ct);
    }

    public async Task<string> WriteDfiAndRestartAsync(string port, float dfi, int version, CancellationToken ct = default)
    {
        // WriteDfiInternal never throws and returns error text on failure. The disconnect and
        // reconnect events below therefore fire even when the write failed.
        var result = await Task.Run(() => WriteDfiInternal(port, dfi, version, closeSession: true), ct);

        // Request pump disconnect, then reconnect after a short delay
        PumpDisconnectRequested?.Invoke();
        // If ct is cancelled during this pause, Task.Delay throws and the reconnect event is not
        // raised after the disconnect.
        await Task.Delay(1000, ct);
        PumpReconnectRequested?.Invoke();

        return result;
    }

    /// <summary>
    /// Auto-detect K-Line interface.
    /// Uses FTDI device enumeration and returns the first device's serial number.
    /// </summary>
    public string? DetectKLinePort()
    {
        try
        {
            uint count = FtdiInterface.GetDevicesCount();
            _log.Info(LogId, $"FTDI device count: {count}");
            if (count == 0) return null;

            var devices = new FT_DEVICE_INFO_NODE[count];
            FtdiInterface.GetDeviceList(devices);
            // Only the first enumerated device is used. With several adapters attached, the choice
            // follows the driver's enumeration order.
            string serial = devices[0].SerialNumber!;
            _log.Info(LogId, $"Selected FTDI device: Serial={serial}, Desc={devices[0].Description}");
            return serial;
        }
        catch (Exception ex)
        {
            _log.Warning(LogId, $"DetectKLinePort: {ex.Message}");
        }

        // Null covers both "no device" and an enumeration error; only the log tells them apart.
        return null;
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private string WriteDfiInternal(string port, float dfi, int version, bool closeSession)
    {
        // Runs one whole session: init, the authentication command chosen by version, an encoded
        // write, then a read-back. The interface is disposed on every path.
        FtdiInterface? kline = null;
        double dfiValueResult = 0.0;

        try
        {
            Report(10, "Connecting...");
            kline = new FtdiInterface(port, KLineBaudRate);
            var kwpCommon = new KwpCommon(kline);
            kwpCommon.WakeUp(EcuInitAddress, false);
            var kwp = new KW1281Connection(kwpCommon);

            // Read ECU info first
            Report(30, "Reading ECU info...");
            kwp.ReadEcuInfo();
            kwp.KeepAlive();

            // Authenticate to unlock EEPROM write access, then write the DFI value.
            List<byte> authBytes = version switch
            {
                1  => [24, 0, 3, 47, 255, 48, 53, 48, 48, 48, 49, 28, 9, 4],   // "050001" auth
                2 or 3 => [24, 0, 3, 255, 242, 75, 72, 84, 67, 65, 56, 71, 48, 69],    // "KHTCA8G0E"
                _  => [24, 0, 3, 47, 255, 75, 72, 84, 67, 65, 56, 71, 48, 69],         // "KHTCA8G0E" legacy
            };

            // Version 1 and versions 2 or 3 each have their own authentication command. Any other
            // version, including 0, gets the last entry.
            Report(50, "Authenticating and writing DFI...");
            kwp.SendCustom(authBytes);
            kwp.KeepAlive();

            // Encode DFI and complement
            sbyte dfiSbyte = (sbyte)(dfi * 256.0f / 3.0f);
            // The cast truncates toward zero. For dfi 0.5, 0.5*256/3 = 42.67 is stored as 42 and
            // reads back as 42*3/256 ≈ 0.492. A zero result, from any |dfi| below 3/256 ≈ 0.0117,
            // is raised to 1, so a DFI of zero is written as about 0.0117. Only values from about
            // -1.5 to 1.488 fit in the sbyte range.
            if (dfiSbyte == 0) dfiSbyte = 1;
            // The second byte is the two's-complement negation of the first, so the pair sums to 0
            // mod 256. For example, 42 (0x2A) pairs with 214 (0xD6), and -5 (0xFB) pairs with 5.
            byte dfiCopy = (byte)(0 - (byte)dfiSbyte);

            // Write
            kwp.SendCustom([26, 2, 0, 68, (byte)dfiSbyte, dfiCopy, 3]);
            kwp.KeepAlive();

            // Verify write — read EEPROM at 0x44 to confirm DFI was programmed
            Report(60, "Verifying write...");
            kwp.SendCustom([24, 0, 3, 255, 255]);
            kwp.KeepAlive();
            // The result string comes from this read-back, not from the requested value. It
            // returns "0" if no EEPROM response packet arrives, and error text if the session
            // fails.
            var readBack = kwp.SendCustom([25, 2, 0, 68]);
            foreach (var p in readBack)
            {
                if (p is ReadEepromResponsePacket resp && resp.Body.Count > 0)
                {
                    dfiValueResult = (sbyte)resp.Body[0] * 3.0 / 256.0;
                    break;
                }
            }

            Report(70, "Closing session...");
            kwp.KeepAlive();
            // When closeSession is false, EndCommunication is skipped and only disposing the
            // interface in finally ends the link.
            if (closeSession)
                kwp.EndCommunication();
        }
        catch (Exception ex)
        {
            _log.Error(LogId, $"WriteDfi: {ex.Message}");
            return $"Error: {ex.Message}";
        }
        finally
        {
            kline?.Dispose();
        }
        return dfiValueResult.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For version 2, the first reply packet with at least two body bytes is read as a
    /// little-endian word, and 29 is subtracted: bytes 0x34, 0x12 give 0x1234 - 29 = 0x1217. Other
    /// versions read two bytes at ROM 0x9FFE and add 3. Zero is returned when no usable reply
    /// arrives.
    /// </summary>
    private ushort ReadCustomerChangeAddress(KW1281Connection kwp, int pumpVersion)
    {
        if (pumpVersion == 2)
        {
            var packets = kwp.SendCustom([1, 2, 0, 198]);
            foreach (var p in packets)
            {
                if (p.Body.Count > 1)
                    return (ushort)((p.Body[1] << 8 | p.Body[0]) - 29);
            }
            return 0;
        }
        else
        {
            var bytes = kwp.ReadRomEeprom(0x9FFE, 2);
            if (bytes == null || bytes.Count < 2) return 0;
            return (ushort)((bytes[1] << 8 | bytes[0]) + 3);
        }
    }

    /// <summary>
    /// Reads the same reply as the version 2 customer-index lookup but subtracts 10, so 0x1234
    /// becomes 0x122A. The first packet of any type with two body bytes is used, not only EEPROM
    /// responses.
    /// </summary>
    private ushort ReadIdentAddress(KW1281Connection kwp)
    {
        var packets = kwp.SendCustom([1, 2, 0, 198]);
        foreach (var p in packets)
        {
            if (p.Body.Count > 1)
                return (ushort)((p.Body[1] << 8 | p.Body[0]) - 10);
        }
        return 0;
    }

    /// <summary>
    /// Each byte becomes the char with the same code, so 0x41 becomes 'A'. Nothing is trimmed, so
    /// padding bytes stay in the string.
    /// </summary>
    private string ReadRomString(KW1281Connection kwp, ushort address, byte count)
    {
        var bytes = kwp.ReadRomEeprom(address, count);
        if (bytes == null || bytes.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        foreach (byte b in bytes)
            sb.Append(Convert.ToChar(b));
        return sb.ToString();
    }

    /// <summary>
    /// Only the first ReadEepromResponsePacket is decoded, even if its body is empty. Other packet
    /// types are skipped, and when no EEPROM packet arrives the result is an empty string.
    /// </summary>
    private string ReadEepromString(KW1281Connection kwp, List<byte> command)
    {
        var packets = kwp.SendCustom(command);
        foreach (var p in packets)
        {
            if (p is ReadEepromResponsePacket)
            {
                var sb = new System.Text.StringBuilder();
                foreach (byte b in p.Body)
                    sb.Append(Convert.ToChar(b));
                return sb.ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Clamps instead of throwing. For "ABCDE", start 3 with length 10 gives "DE", and start 5
    /// gives an empty string.
    /// </summary>
    private static string SafeSubstring(string s, int start, int length)
    {
        if (s.Length <= start) return string.Empty;
        int available = Math.Min(length, s.Length - start);
        return s.Substring(start, available);
    }

    private void Report(int percent, string message) =>
        ProgressChanged?.Invoke(percent, message);
}

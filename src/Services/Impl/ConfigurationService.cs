/*
 * Keeps the application's settings, bench layout, client list, sensors, alarms and pump status
 * definitions in XML files under one per-user folder. Settings, Bench and Clients load lazily on
 * first access into cached objects, and the Save methods write those objects back, so edits made
 * through them persist only when the matching Save runs. Loading Settings also pulls in sensors,
 * alarms and, if not yet read, clients. Pump ids and definitions are read fresh from pumps.xml or,
 * failing that, config.xml on every call, while pump status definitions are cached per id after a
 * successful read. Errors inside the parse and save steps are logged and swallowed, so callers see
 * defaults, null or empty results instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using ZALVOLIX.Models;

namespace ZALVOLIX.Services.Impl;

public sealed class ConfigurationService : IConfigurationService
{
    private readonly IAppLogger _log;
    private const string LogId = nameof(ConfigurationService);

    // Config folder under ~/.ZALVOLIX/config/
    private static readonly string ConfigFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ZALVOLIX", "config");
    /// <summary>
    /// Each path is rebuilt from the static folder on every access, and all seven files share that
    /// one folder.
    /// </summary>
    private string ConfigXml   => Path.Combine(ConfigFolder, "config.xml");
    private string PumpsXml    => Path.Combine(ConfigFolder, "pumps.xml");
    private string BenchXml    => Path.Combine(ConfigFolder, "bench.xml");
    private string SensorsXml  => Path.Combine(ConfigFolder, "sensors.xml");
    private string ClientsXml  => Path.Combine(ConfigFolder, "clients.xml");
    private string AlarmsXml   => Path.Combine(ConfigFolder, "alarms.xml");
    private string StatusXml   => Path.Combine(ConfigFolder, "status.xml");

    /// <summary>
    /// Null until first read through its property; the loaders fill it, and later saves serialize
    /// whatever the cached object then holds.
    /// </summary>
    private AppSettings? _settings;
    private BenchConfiguration? _bench;
    /// <summary>
    /// The sorted dictionary keeps client names in key order, so clients.xml is written in that
    /// order; the key is the client name and the value its contact text.
    /// </summary>
    private SortedDictionary<string, string>? _clients;

    // Cache statusów (status.xml)
    private readonly Dictionary<int, PumpStatusDefinition> _statusCache = new();

    public ConfigurationService(IAppLogger logger)
    {
        _log = logger;
        // Creating the folder here lets later Save calls write files without checking for it; an
        // existing folder is left as it is.
        Directory.CreateDirectory(ConfigFolder);
    }

    // ----------------------------------------------------------------
    // Settings

    public AppSettings Settings
    {
        // The first read triggers LoadSettings, which assigns _settings before any parsing, so the
        // value returned is non-null after the call.
        get { if (_settings is null) LoadSettings(); return _settings!; }
    }

    /// <summary>
    /// Writes every setting to config.xml, then sensors and clients to their own files. Element
    /// names here must match those read in LoadSettings: a renamed element is skipped on load and
    /// the value falls back to its default.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            // XElement formats numbers and booleans with XmlConvert, independent of culture, e.g.
            // 0.5 as "0.5" and true as "true", which TryDouble's invariant parse and bool.TryParse
            // read back.
            var root = new XElement("Config",
                new XElement("TMax", Settings.TempMax),
                new XElement("TMin", Settings.TempMin),
                new XElement("RefreshBenchInterface", Settings.RefreshBenchInterfaceMs),
                new XElement("RefreshWhileReading", Settings.RefreshWhileReadingMs),
                new XElement("RefreshCanBusRead", Settings.RefreshCanBusReadMs),
                new XElement("RefreshPumpRequest", Settings.RefreshPumpRequestMs),
                new XElement("RefreshPumpParams", Settings.RefreshPumpParamsMs),
                new XElement("BlinkInterval", Settings.BlinkIntervalMs),
                new XElement("FlasherInterval", Settings.FlasherIntervalMs),
                new XElement("PidP", Settings.PidP),
                new XElement("PidI", Settings.PidI),
                new XElement("PidD", Settings.PidD),
                new XElement("PidMs", Settings.PidLoopMs),
                new XElement("SecurityRpm", Settings.SecurityRpmLimit),
                new XElement("MaxPressure", Settings.MaxPressureBar),
                new XElement("ToleranceUp", Settings.ToleranceUpExtension),
                new XElement("TolerancePfp", Settings.TolerancePfpExtension),
                new XElement("EncoderResolution", Settings.EncoderResolution),
                new XElement("VoltageForMaxRpm", Settings.VoltageForMaxRpm),
                new XElement("MaxRpm", Settings.MaxRpm),
                new XElement("RightRelayValue", Settings.RightRelayValue),
                new XElement("DefaultIgnoreTin", Settings.DefaultIgnoreTin),
                new XElement("LastRotationDir", Settings.LastRotationDirection),
                new XElement("DaysKeepLogs", Settings.DaysKeepLogs),
                new XElement("CompanyName", Settings.CompanyName),
                new XElement("CompanyInfo", Settings.CompanyInfo),
                new XElement("ReportLogoPath", Settings.ReportLogoPath),
                new XElement("KLinePort", Settings.KLinePort),
                new XElement("Language", Settings.Language),
                new XElement("Relations", RpmVoltageRelation.Serialise(Settings.Relations)));

            // config.xml is written first, and if that fails the catch skips sensors and clients
            // too. SaveSensors and SaveClients catch their own errors, so the success message is
            // logged even when one of them failed.
            new XDocument(root).Save(ConfigXml);
            SaveSensors();
            SaveClients();
            _log.Info(LogId, "Settings saved.");
        }
        catch (Exception ex) { _log.Error(LogId, "SaveSettings failed: " + ex.Message); }
    }

    // ----------------------------------------------------------------
    // Bench

    public BenchConfiguration Bench
    {
        // Lazy load as with Settings; LoadBench assigns _bench before parsing.
        get { if (_bench is null) LoadBench(); return _bench!; }
    }

    public void SaveBench()
    {
        try
        {
            // Each parameter becomes a top-level element named after the parameter, and relays go
            // under one Reles element. LoadBench reads this same shape, treating every top-level
            // element other than Reles as a parameter.
            var root = new XElement("Bench");
            foreach (var p in Bench.ParametersByName.Values)
                root.Add(p.ToXml());
            var reles = new XElement("Reles");
            foreach (var r in Bench.Relays.Values)
                reles.Add(r.ToXml());
            root.Add(reles);
            new XDocument(root).Save(BenchXml);
            _log.Info(LogId, "Bench configuration saved.");
        }
        catch (Exception ex) { _log.Error(LogId, "SaveBench failed: " + ex.Message); }
    }

    // ----------------------------------------------------------------
    // Pumps

    public IReadOnlyList<string> GetPumpIds()
    {
        var result = new List<string>();
        // pumps.xml is preferred and config.xml is the fallback; with neither present an empty
        // list is returned without logging.
        string? path = File.Exists(PumpsXml) ? PumpsXml
                    : File.Exists(ConfigXml) ? ConfigXml
                    : null;
        if (path is null) return result;
        try
        {
            var doc = XDocument.Load(path);
            // Collects every PumpID element at any depth in document order, duplicates included; a
            // load error is logged and leaves the list empty.
            foreach (var el in doc.Descendants("PumpID"))
                result.Add(el.Value);
        }
        catch (Exception ex) { _log.Error(LogId, "GetPumpIds failed: " + ex.Message); }
        return result;
    }

    public PumpDefinition? LoadPump(string pumpId)
    {
        // Same file choice as GetPumpIds; the file is reloaded on every call and nothing is
        // cached.
        string? path = File.Exists(PumpsXml) ? PumpsXml
                    : File.Exists(ConfigXml) ? ConfigXml
                    : null;
        if (path is null) return null;
        try
        {
            var doc = XDocument.Load(path);
            // Only Pump elements directly under Config/Pumps are searched, matched by their id
            // attribute; a root with any other name, or no match, gives null. With duplicate ids
            // the first in document order wins.
            var xpump = doc.Root is not null && doc.Root.Name == "Config"
                ? doc.Root.Elements("Pumps").Elements("Pump")
                      .FirstOrDefault(e => e.Attribute("id")?.Value == pumpId)
                : null;
            if (xpump is null) return null;
            // Parse errors, such as a non-numeric unlock value, land in the catch, which logs and
            // returns null.
            return ParsePumpElement(xpump);
        }
        catch (Exception ex) { _log.Error(LogId, $"LoadPump({pumpId}) failed: {ex.Message}"); return null; }
    }

    public void SavePump(PumpDefinition pump)
    {
        _log.Info(LogId, $"SavePump({pump.Id}) — not yet implemented.");
    }

    // ----------------------------------------------------------------
    // Clients & Sensors & Alarms

    public SortedDictionary<string, string> Clients
    {
        // Runs LoadClients only while nothing is cached, so edits made through this dictionary
        // survive until SaveClients writes them.
        get { if (_clients is null) LoadClients(); return _clients!; }
    }

    public void SaveClients()
    {
        try
        {
            var root = new XElement("Clients");
            // Iterates in sorted key order; a client stored under the empty key is written back
            // with an empty name attribute.
            foreach (var kvp in Clients)
                root.Add(new XElement("client",
                    new XAttribute("name", kvp.Key),
                    new XAttribute("contact", kvp.Value)));
            new XDocument(root).Save(ClientsXml);
        }
        catch (Exception ex) { _log.Error(LogId, "SaveClients failed: " + ex.Message); }
    }

    public void SaveSensors()
    {
        try
        {
            var root = new XElement("Sensors");
            // Reads through Settings, so saving sensors before any settings access first loads
            // config.xml and the other files.
            foreach (var sc in Settings.Sensors.Values)
                root.Add(sc.ToXml());
            new XDocument(root).Save(SensorsXml);
        }
        catch (Exception ex) { _log.Error(LogId, "SaveSensors failed: " + ex.Message); }
    }

    // ----------------------------------------------------------------
    // Pump status (status.xml)

    public PumpStatusDefinition? LoadPumpStatus(int statusId)
    {
        // Only successful lookups are cached, so a missing file or id is searched again on each
        // call. Cached entries are never dropped, so later edits to status.xml are not seen for
        // ids already read.
        if (_statusCache.TryGetValue(statusId, out var cached)) return cached;

        try
        {
            if (!File.Exists(StatusXml))
            {
                _log.Error(LogId, $"LoadPumpStatus: {StatusXml} not found.");
                return null;
            }

            var doc = XDocument.Load(StatusXml);
            if (doc.Root is null) return null;

            XElement? el = null;
            foreach (var candidate in doc.Root.Descendants("PumpStatus"))
            {
                // Compares the attribute text with the number's string form, so an attribute
                // written as "05" does not match id 5; the first matching element wins.
                if (candidate.Attribute("StatusID")?.Value == statusId.ToString())
                { el = candidate; break; }
            }

            if (el is null)
            {
                _log.Error(LogId, $"LoadPumpStatus: StatusID={statusId} not found in status.xml.");
                return null;
            }

            var def = new PumpStatusDefinition
            {
                Id   = statusId,
                Name = el.Attribute("name")?.Value ?? "-"
            };

            foreach (var stateEl in el.Elements("State"))
            {
                // A missing bit attribute yields bit 0, while a non-numeric one throws into the
                // catch, so the whole status is reported as failed and not cached. Enabled is true
                // only for the text "true" in any letter case.
                var bit = new StatusBit
                {
                    Bit     = int.Parse(stateEl.Attribute("bit")?.Value ?? "0"),
                    Enabled = string.Equals(stateEl.Attribute("enabled")?.Value, "true",
                                            StringComparison.OrdinalIgnoreCase)
                };
                foreach (var sv in stateEl.Elements("StateValue"))
                {
                    // A missing value gives state 0 and a missing color gives the default text;
                    // the description is the element's inner text with surrounding whitespace
                    // trimmed.
                    bit.Values.Add(new StatusBitValue
                    {
                        State       = int.Parse(sv.Attribute("value")?.Value ?? "0"),
                        Color       = sv.Attribute("color")?.Value ?? "26C200",
                        Description = sv.Value.Trim()
                    });
                }
                def.Bits.Add(bit);
            }

            _statusCache[statusId] = def;
            return def;
        }
        catch (Exception ex)
        {
            _log.Error(LogId, $"LoadPumpStatus({statusId}) failed: {ex.Message}");
            return null;
        }
    }

    // ----------------------------------------------------------------
    // Private loaders

    private void LoadSettings()
    {
        // _settings is assigned before any parsing, so a missing, empty or malformed config.xml
        // still leaves Settings non-null with defaults. Without config.xml an empty root is read,
        // so every value keeps its default and the three loaders at the end still run.
        _settings = new AppSettings();

        try
        {
            var root = File.Exists(ConfigXml) ? XDocument.Load(ConfigXml).Root! : new XElement("Config");

            // Each Try helper assigns only when the element exists and parses, and swallows its
            // own errors, so one bad value leaves just that field at its default while the rest
            // still load.
            TryInt    (root, "TMax",                  v => _settings.TempMax                 = v);
            TryInt    (root, "TMin",                  v => _settings.TempMin                 = v);
            TryInt    (root, "RefreshBenchInterface", v => _settings.RefreshBenchInterfaceMs = v);
            TryInt    (root, "RefreshWhileReading",   v => _settings.RefreshWhileReadingMs   = v);
            TryInt    (root, "RefreshCanBusRead",     v => _settings.RefreshCanBusReadMs     = v);
            TryInt    (root, "RefreshPumpRequest",    v => _settings.RefreshPumpRequestMs    = v);
            TryInt    (root, "RefreshPumpParams",     v => _settings.RefreshPumpParamsMs     = v);
            TryInt    (root, "BlinkInterval",         v => _settings.BlinkIntervalMs         = v);
            TryInt    (root, "FlasherInterval",       v => _settings.FlasherIntervalMs       = v);
            TryDouble (root, "PidP",                  v => _settings.PidP                   = v);
            TryDouble (root, "PidI",                  v => _settings.PidI                   = v);
            TryDouble (root, "PidD",                  v => _settings.PidD                   = v);
            TryInt    (root, "PidMs",                 v => _settings.PidLoopMs              = v);
            TryInt    (root, "SecurityRpm",           v => _settings.SecurityRpmLimit       = v);
            TryInt    (root, "MaxPressure",           v => _settings.MaxPressureBar         = v);
            TryDouble (root, "ToleranceUp",           v => _settings.ToleranceUpExtension   = v);
            TryDouble (root, "TolerancePfp",          v => _settings.TolerancePfpExtension  = v);
            TryInt    (root, "EncoderResolution",     v => _settings.EncoderResolution      = v);
            TryDouble (root, "VoltageForMaxRpm",      v => _settings.VoltageForMaxRpm       = v);
            TryInt    (root, "MaxRpm",                v => _settings.MaxRpm                 = v);
            TryBool   (root, "RightRelayValue",       v => _settings.RightRelayValue        = v);
            TryBool   (root, "DefaultIgnoreTin",      v => _settings.DefaultIgnoreTin       = v);
            // In an unchecked context the int is cast to short with wrap-around, e.g. 70000
            // becomes 4464.
            TryInt    (root, "LastRotationDir",       v => _settings.LastRotationDirection  = (short)v);
            TryInt    (root, "DaysKeepLogs",          v => _settings.DaysKeepLogs           = v);
            TryString (root, "CompanyName",           v => _settings.CompanyName            = v);
            TryString (root, "CompanyInfo",           v => _settings.CompanyInfo            = v);
            TryString (root, "ReportLogoPath",        v => _settings.ReportLogoPath         = v);
            TryString (root, "KLinePort",             v => _settings.KLinePort              = v);
            TryString (root, "Language",              v => _settings.Language               = v);
            // An exception from Deserialise is caught inside TryString, leaving Relations at its
            // default.
            TryString (root, "Relations",             v => _settings.Relations              = RpmVoltageRelation.Deserialise(v));
        }
        catch (Exception ex) { _log.Error(LogId, "LoadSettings failed: " + ex.Message); }

        // These run after the main parse even if it threw, so sensors, clients and alarms come
        // from their own files regardless of a bad config.xml. Clients already read through the
        // Clients property are kept with their unsaved changes.
        LoadSensors();
        if (_clients is null) LoadClients();
        // Alarms are appended to the AppSettings created at the top of this method, so a reload
        // starts from an empty list.
        LoadAlarms();
    }

    private void LoadBench()
    {
        // Assigning _bench before parsing keeps Bench non-null and, if parsing fails part way,
        // keeps the parameters and relays read before the error.
        _bench = new BenchConfiguration();
        // bench.xml wins when present; otherwise the built-in layout is parsed, and it reaches
        // disk only when SaveBench runs.
        string xml = File.Exists(BenchXml) ? File.ReadAllText(BenchXml) : DefaultBenchXml();

        try
        {
            var doc = XDocument.Parse(xml);
            foreach (var xel in doc.Root!.Elements())
            {
                if (xel.Name.LocalName == "Reles")
                {
                    foreach (var xr in xel.Elements("Rele"))
                        ParseRelayElement(xr);
                }
                else
                {
                    var p = ParseParamElement(xel);
                    // ParametersByName keeps the last parameter of a given name, while
                    // ParametersById gathers every parameter sharing a message id, so several
                    // values can be decoded from one message; in the built-in layout BenchTemp,
                    // T-in, T-out and T4 all share id E.
                    _bench.ParametersByName[p.Name] = p;
                    // register by message id
                    if (!_bench.ParametersById.TryGetValue(p.MessageId, out var list))
                    {
                        list = new List<CanBusParameter>();
                        _bench.ParametersById[p.MessageId] = list;
                    }
                    list.Add(p);
                }
            }
        }
        catch (Exception ex) { _log.Error(LogId, "LoadBench failed: " + ex.Message); }
    }

    private void LoadSensors()
    {
        // Creates settings if none exist yet; LoadSettings itself always assigns them before
        // calling here.
        if (_settings is null) _settings = new AppSettings();
        // The default pressure sensor is added as number 1 only when sensors.xml is absent; a file
        // that exists but fails to parse keeps the sensors read before the error and gets no
        // default.
        if (!File.Exists(SensorsXml))
        {
            _settings.Sensors[1] = SensorConfiguration.DefaultPressureSensor();
            return;
        }
        try
        {
            var doc = XDocument.Load(SensorsXml);
            foreach (var xel in doc.Root!.Elements("sensor"))
            {
                var sc = SensorConfiguration.FromXml(xel);
                // Keyed by each sensor's own number, so a repeated number keeps the last one.
                _settings.Sensors[sc.Number] = sc;
            }
        }
        catch (Exception ex) { _log.Error(LogId, "LoadSensors failed: " + ex.Message); }
    }

    private void LoadClients()
    {
        // Assigned before the file check, so Clients is empty rather than null when clients.xml is
        // absent or unreadable.
        _clients = new SortedDictionary<string, string>();
        if (!File.Exists(ClientsXml)) return;
        try
        {
            var doc = XDocument.Load(ClientsXml);
            foreach (var xel in doc.Root!.Elements("client"))
                _clients[xel.Attribute("name")?.Value ?? ""] = xel.Attribute("contact")?.Value ?? "";
        }
        catch (Exception ex) { _log.Error(LogId, "LoadClients failed: " + ex.Message); }
    }

    private void LoadAlarms()
    {
        if (_settings is null) _settings = new AppSettings();
        if (!File.Exists(AlarmsXml)) return;
        try
        {
            var doc = XDocument.Load(AlarmsXml);
            // Alarms are appended in document order; nothing clears the list here, so this relies
            // on LoadSettings having just created a new AppSettings.
            foreach (var xel in doc.Root!.Elements("Alarm"))
                _settings.Alarms.Add(Alarm.FromXml(xel));
        }
        catch (Exception ex) { _log.Error(LogId, "LoadAlarms failed: " + ex.Message); }
    }

    // ----------------------------------------------------------------
    // Low-level parsers

    private static CanBusParameter ParseParamElement(XElement xe)
    {
        // The parameter name is the element name itself, e.g. a T-in element gives parameter T-in.
        // The id attribute is hexadecimal, so "1A" gives 26 and a missing id gives 0.
        // disableparams defaults to true, and bool.Parse throws on anything but true or false.
        // IsReceive is true unless send is "true".
        var p = new CanBusParameter
        {
            Name             = xe.Name.LocalName,
            MessageId        = Convert.ToUInt32(xe.Attribute("id")?.Value ?? "0", 16),
            ByteH            = ushort.Parse(xe.Attribute("byteh")?.Value ?? "0"),
            ByteL            = ushort.Parse(xe.Attribute("bytel")?.Value ?? "0"),
            Alpha            = double.Parse(xe.Attribute("filter")?.Value ?? "1", CultureInfo.InvariantCulture),
            DisableCalibration = bool.Parse(xe.Attribute("disableparams")?.Value ?? "true"),
            IsReceive        = !string.Equals(xe.Attribute("send")?.Value, "true", StringComparison.OrdinalIgnoreCase)
        };
        // Coefficients are read only when calibration is enabled; absent ones default to 1 for P1
        // and P4 and 0 for the rest. Invariant parsing reads "1E-06" and "0.01" the same under any
        // locale. A disabled parameter gets SetIdentityCalibration instead, ignoring any p
        // attributes.
        if (!p.DisableCalibration)
        {
            p.P1 = double.Parse(xe.Attribute("p1")?.Value ?? "1", CultureInfo.InvariantCulture);
            p.P2 = double.Parse(xe.Attribute("p2")?.Value ?? "0", CultureInfo.InvariantCulture);
            p.P3 = double.Parse(xe.Attribute("p3")?.Value ?? "0", CultureInfo.InvariantCulture);
            p.P4 = double.Parse(xe.Attribute("p4")?.Value ?? "1", CultureInfo.InvariantCulture);
            p.P5 = double.Parse(xe.Attribute("p5")?.Value ?? "0", CultureInfo.InvariantCulture);
            p.P6 = double.Parse(xe.Attribute("p6")?.Value ?? "0", CultureInfo.InvariantCulture);
        }
        else
        {
            p.SetIdentityCalibration();
        }
        return p;
    }

    private void ParseRelayElement(XElement xr)
    {
        // The relay id is hexadecimal like parameter ids. Relays are keyed by name, so a repeated
        // name keeps the last; this needs _bench already assigned, which LoadBench does before
        // parsing.
        var r = new Relay(
            xr.Attribute("name")?.Value ?? "",
            Convert.ToUInt32(xr.Attribute("id")?.Value ?? "0", 16),
            int.Parse(xr.Attribute("bit")?.Value ?? "0"));
        _bench!.Relays[r.Name] = r;
    }

    private static PumpDefinition ParsePumpElement(XElement xpump)
    {
        // Missing text attributes become empty strings, rotation defaults to
        // RotationDirection.RightName, and the two flags are true only for "true" in any letter
        // case. A baudrate of exactly "250" selects 250K; any other value, or none, selects 500K.
        var pump = new PumpDefinition
        {
            Id           = xpump.Attribute("id")?.Value ?? string.Empty,
            Model        = xpump.Attribute("model")?.Value ?? string.Empty,
            EcuText      = xpump.Attribute("text")?.Value ?? string.Empty,
            Chaveta      = xpump.Attribute("chaveta")?.Value ?? string.Empty,
            Rotation     = xpump.Attribute("rotation")?.Value ?? RotationDirection.RightName,
            Info         = xpump.Attribute("info")?.Value ?? string.Empty,
            HasPreInjection = string.Equals(xpump.Attribute("preinjection")?.Value, "true", StringComparison.OrdinalIgnoreCase),
            Is4Cylinder    = string.Equals(xpump.Attribute("cilinders4")?.Value, "true", StringComparison.OrdinalIgnoreCase),
            UnlockType   = int.Parse(xpump.Attribute("unlock")?.Value ?? "0"),
            CanBaudrate  = (xpump.Attribute("baudrate")?.Value == "250")
                               ? Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_250K
                               : Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_500K
        };

        // LockAngle
        var lockAngle = xpump.Attribute("lockangle")?.Value;
        // Commas are turned into dots, so both "12,5" and "12.5" give 12.5; an empty or
        // unparseable value leaves LockAngle untouched.
        if (!string.IsNullOrEmpty(lockAngle) &&
            double.TryParse(lockAngle.Replace(',', '.'),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double la))
        {
            pump.LockAngle = la;
        }

        // Params
        var xparams = xpump.Element("Params");
        if (xparams != null)
        {
            foreach (var xp in xparams.Elements())
            {
                // Pump parameters go through CanBusParameter.FromXml rather than
                // ParseParamElement, and are indexed by name, last one winning, and by message id,
                // all kept, as for the bench.
                var p = CanBusParameter.FromXml(xp);
                pump.ParametersByName[p.Name] = p;
                if (!pump.ParametersById.ContainsKey(p.MessageId))
                    pump.ParametersById[p.MessageId] = new List<CanBusParameter>();
                pump.ParametersById[p.MessageId].Add(p);
            }
            // RPM without send="true" — force receive
            if (pump.ParametersByName.TryGetValue(PumpParameterNames.Rpm, out var rpmParam) && !rpmParam.IsReceive)
            {
                // Only the RPM entry is forced to receive; every other parameter keeps IsReceive
                // as parsed.
                rpmParam.IsReceive = true;
            }
        }

        // Tests
        var xtests = xpump.Element("Tests");
        if (xtests != null)
        {
            // Only elements named by TestDefinition.XmlTest are read. A Wl test is merged into the
            // pump through CombineTestWL instead of being listed, and all other tests are appended
            // in document order.
            foreach (var xt in xtests.Elements(TestDefinition.XmlTest))
            {
                var tdef = TestDefinition.FromXml(xt);
                if (tdef.Name == TestType.Wl) pump.CombineTestWL(tdef);
                else pump.Tests.Add(tdef);
            }
        }

        return pump;
    }

    /// <summary>
    /// Built-in bench layout used when bench.xml is missing. The raw string drops the indentation
    /// in front of its closing quotes from every line, which puts the XML declaration at the very
    /// start, as XDocument.Parse requires. Ids here are hexadecimal like those in any bench file.
    /// </summary>
    private static string DefaultBenchXml() => """
        <?xml version="1.0" encoding="utf-8"?>
        <Bench>
          <RPM id="A" byteh="1" bytel="0" filter="1" disableparams="true" send="true" />
          <Counter id="B" byteh="1" bytel="0" filter="1" disableparams="true" send="true" />
          <BaudRate id="37" byteh="0" bytel="0" filter="1" disableparams="true" send="true" />
          <BenchRPM id="D" byteh="1" bytel="0" filter="1" disableparams="true" />
          <BenchCounter id="D" byteh="3" bytel="2" filter="1" disableparams="true" />
          <BenchTemp id="E" byteh="1" bytel="0" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="10" p5="-20" p6="0" />
          <T-in id="E" byteh="3" bytel="2" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="10" p5="-20" p6="0" />
          <T-out id="E" byteh="5" bytel="4" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="10" p5="-20" p6="0" />
          <T4 id="E" byteh="7" bytel="6" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="10" p5="-20" p6="0" />
          <QDelivery id="8" byteh="5" bytel="3" filter="0.01" disableparams="false" p1="0" p2="2.03" p3="1E-06" p4="0" p5="0" p6="0" />
          <QOver id="8" byteh="2" bytel="0" filter="0.11" disableparams="false" p1="0" p2="0.51" p3="1E-06" p4="0" p5="0" p6="0" />
          <PSGEncoderValue id="32" byteh="4" bytel="5" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="1" p5="0" p6="0" />
          <PSGEncoderWorking id="32" byteh="7" bytel="7" filter="1" disableparams="true" />
          <InyectorEncoderValue id="32" byteh="2" bytel="3" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="1" p5="0" p6="0" />
          <InyectorEncoderWorking id="32" byteh="6" bytel="6" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="1" p5="0" p6="0" />
          <ManualEncoderValue id="32" byteh="0" bytel="1" filter="1" disableparams="false" p1="1" p2="0" p3="0" p4="1" p5="0" p6="0" />
          <EncoderResolution id="33" byteh="6" bytel="7" filter="1" disableparams="true" send="true" />
          <ElectronicMsg id="33" byteh="0" bytel="0" filter="1" disableparams="true" send="true" />
          <Alarms id="8" byteh="7" bytel="6" filter="1" disableparams="true" />
          <Pressure id="D" byteh="4" bytel="5" filter="1" disableparams="true" />
          <AnalogicSensor2 id="D" byteh="6" bytel="7" filter="1" disableparams="true" />
          <Reles>
            <Rele name="Electronic" id="F" bit="0" />
            <Rele name="OilPump" id="F" bit="4" />
            <Rele name="DepositCooler" id="F" bit="8" />
            <Rele name="DepositHeater" id="F" bit="12" />
            <Rele name="Reserve" id="F" bit="16" />
            <Rele name="Counter" id="F" bit="20" />
            <Rele name="Direction" id="F" bit="24" />
            <Rele name="TinCooler" id="F" bit="28" />
            <Rele name="Pulse4Signal" id="F" bit="32" />
            <Rele name="Flasher" id="F" bit="44" />
          </Reles>
        </Bench>
        """;

    // ----------------------------------------------------------------
    // Helpers

    private static void TryInt(XElement root, string name, Action<int> assign)
    {
        try
        {
            // int.TryParse uses the current culture and accepts surrounding whitespace; a missing
            // or bad element assigns nothing. The catch also covers exceptions thrown by the
            // assign callback.
            var el = root.Element(name);
            if (el != null && int.TryParse(el.Value, out int v)) assign(v);
        }
        catch { }
    }

    private static void TryDouble(XElement root, string name, Action<double> assign)
    {
        try
        {
            var el = root.Element(name);
            // Parsed with the invariant culture, so "0.5" works on any locale while "0,5" fails
            // and keeps the default.
            if (el != null && double.TryParse(el.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double v))
                assign(v);
        }
        catch { }
    }

    private static void TryBool(XElement root, string name, Action<bool> assign)
    {
        try
        {
            var el = root.Element(name);
            // bool.TryParse accepts true or false in any letter case, matching what SaveSettings
            // writes.
            if (el != null && bool.TryParse(el.Value, out bool v)) assign(v);
        }
        catch { }
    }

    private static void TryString(XElement root, string name, Action<string> assign)
    {
        try
        {
            var el = root.Element(name);
            // An empty element is still assigned, setting the field to an empty string instead of
            // keeping its default.
            if (el != null) assign(el.Value);
        }
        catch { }
    }
}

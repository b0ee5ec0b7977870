namespace ZALVOLIX.Models;

using System.Collections.Generic;

/// <summary>
/// Represents the settings used by the bench.
/// </summary>
public class AppSettings
{
    /// <summary>Gets or sets the maximum automatic-temperature threshold in C.</summary>
    public int TempMax { get; set; } = 45;
    /// <summary>Gets or sets the minimum automatic-temperature threshold in C.</summary>
    public int TempMin { get; set; } = 35;
    /// <summary>Gets or sets the non-critical bench interface refresh interval in milliseconds.</summary>
    public int RefreshBenchInterfaceMs { get; set; } = 20;
    /// <summary>Gets or sets the UI refresh interval while clearing results in milliseconds.</summary>
    public int RefreshWhileReadingMs { get; set; } = 1500;
    /// <summary>Gets or sets the cyclic CAN read interval in milliseconds.</summary>
    public int RefreshCanBusReadMs { get; set; } = 2;
    /// <summary>Gets or sets the real-time PID request interval in milliseconds.</summary>
    public int RefreshPumpRequestMs { get; set; } = 250;
    /// <summary>Gets or sets the monitor-page parameter refresh interval in milliseconds.</summary>
    public int RefreshPumpParamsMs { get; set; } = 4;
    /// <summary>Gets or sets the alarm blink interval in milliseconds.</summary>
    public int BlinkIntervalMs { get; set; } = 1000;
    /// <summary>Gets or sets the press-alarm flasher interval in milliseconds.</summary>
    public int FlasherIntervalMs { get; set; } = 800;
    /// <summary>Gets or sets the RPM-control proportional gain.</summary>
    public double PidP { get; set; } = 0.1;
    /// <summary>Gets or sets the RPM-control integral gain.</summary>
    public double PidI { get; set; } = 0.1;
    /// <summary>Gets or sets the RPM-control derivative gain.</summary>
    public double PidD { get; set; } = 0.04;
    /// <summary>Gets or sets the RPM-control loop interval in milliseconds.</summary>
    public int PidLoopMs { get; set; } = 250;
    /// <summary>Gets or sets the maximum DC motor RPM reachable by the current hardware.</summary>
    public int SecurityRpmLimit { get; set; } = 2500;
    /// <summary>Gets or sets the maximum pressure-sensor range in bar.</summary>
    public int MaxPressureBar { get; set; } = 26;
    /// <summary>Gets or sets the upper pressure tolerance extension factor.</summary>
    public double ToleranceUpExtension { get; set; } = 0.08;
    /// <summary>Gets or sets the PFP pressure tolerance extension factor.</summary>
    public double TolerancePfpExtension { get; set; } = 0.1;
    /// <summary>Gets or sets the encoder resolution.</summary>
    public int EncoderResolution { get; set; } = 4096;
    /// <summary>Gets or sets the maximum drive voltage.</summary>
    public double VoltageForMaxRpm { get; set; } = 10.0;
    /// <summary>Gets or sets the maximum RPM value.</summary>
    public int MaxRpm { get; set; } = 2500;
    /// <summary>Gets or sets the direction relay activation value.</summary>
    public bool RightRelayValue { get; set; } = true;
    /// <summary>Gets or sets the last rotation direction.</summary>
    public short LastRotationDirection { get; set; } = RotationDirection.Right;
    /// <summary>Gets or sets the default check-before-conditioning value.</summary>
    public bool DefaultIgnoreTin { get; set; } = true;
    /// <summary>Gets or sets how long report logs remain available in the UI.</summary>
    public int DaysKeepLogs { get; set; } = 7;
    /// <summary>Gets or sets the report company name.</summary>
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>Gets or sets the report company information block.</summary>
    public string CompanyInfo { get; set; } = string.Empty;
    /// <summary>Gets or sets the optional report logo path.</summary>
    public string ReportLogoPath { get; set; } = string.Empty;
    /// <summary>Gets or sets the automatically selected K-line serial port.</summary>
    public string KLinePort { get; set; } = string.Empty;
    /// <summary>Gets or sets the UI and report language code.</summary>
    public string Language { get; set; } = "ESP";
    /// <summary>Gets or sets the user-editable RPM-to-voltage exception pairs.</summary>
    public List<RpmVoltageRelation> Relations { get; set; } = [];
    /// <summary>Gets or sets all sensor calibration definitions by sensor number.</summary>
    public Dictionary<int, SensorConfiguration> Sensors { get; set; } = [];
    /// <summary>Gets or sets the shared intelligent-pump alarm links.</summary>
    public List<Alarm> Alarms { get; set; } = [];
    /// <summary>Gets or sets previously used report clients.</summary>
    public SortedDictionary<string, string> Clients { get; set; } = [];
    /// <summary>Gets or sets previously used pump identifiers.</summary>
    public List<string> PumpIds { get; set; } = [];
}

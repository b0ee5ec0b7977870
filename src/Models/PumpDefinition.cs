namespace ZALVOLIX.Models;

using System;
using System.Collections.Generic;
using Peak.Can.Basic;

/// <summary>
/// Represents an Intelligent Pump model and its test definitions.
/// </summary>
public class PumpDefinition
{
    /// <summary>
    /// Gets or sets the short model identifier.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the model name displayed by the bench.
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the nominal serial number.
    /// </summary>
    public string SerialNumber { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the injector text split from the ECU field.
    /// </summary>
    public string Injector { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the tube text split from the ECU field.
    /// </summary>
    public string Tube { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the valve text split from the ECU field.
    /// </summary>
    public string Valve { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the tension text split from the ECU field.
    /// </summary>
    public string Tension { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets free-form properties information.
    /// </summary>
    public string Info { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the original ECU field text.
    /// </summary>
    public string EcuText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the default key order text.
    /// </summary>
    public string Chaveta { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the pump has four cylinders.
    /// </summary>
    public bool Is4Cylinder { get; set; } = true;

    /// <summary>
    /// Gets or sets the movement direction text, usually left or right.
    /// </summary>
    public string Rotation { get; set; } = RotationDirection.RightName;

    /// <summary>
    /// Gets or sets the K-line lock angle in degrees.
    /// </summary>
    public double LockAngle { get; set; }

    /// <summary>
    /// Gets or sets the lock angle adjusted by the selected control unit.
    /// </summary>
    public double LockAngleResult { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether pre-injection is supported.
    /// </summary>
    public bool HasPreInjection { get; set; }

    /// <summary>
    /// Gets or sets the unlock method identifier.
    /// </summary>
    public int UnlockType { get; set; }

    /// <summary>
    /// Gets or sets the Kwp unlock identifier.
    /// </summary>
    public int KwpVersion { get; set; }

    /// <summary>
    /// Gets or sets the CAN channel configured for the pump.
    /// </summary>
    public ushort CanChannel { get; set; } = 81;

    /// <summary>
    /// Gets or sets the CAN bitrate configured for the pump.
    /// </summary>
    public TPCANBaudrate CanBaudrate { get; set; } = TPCANBaudrate.PCAN_BAUD_500K;

    /// <summary>
    /// Gets or sets all model parameters by logical parameter name.
    /// </summary>
    public Dictionary<string, CanBusParameter> ParametersByName { get; set; } = [];

    /// <summary>
    /// Gets or sets all model parameters grouped by CAN message identifier.
    /// </summary>
    public Dictionary<uint, List<CanBusParameter>> ParametersById { get; set; } = [];

    /// <summary>
    /// Gets or sets Kwp pulse values.
    /// </summary>
    public double ValueMe { get; set; }

    /// <summary>
    /// Gets or sets Kwp FBKW values.
    /// </summary>
    public double ValueFbkw { get; set; }

    /// <summary>
    /// Gets or sets Kwp pre-injection values.
    /// </summary>
    public double ValuePreIn { get; set; }

    /// <summary>
    /// Gets or sets the K-line information lookup.
    /// </summary>
    public Dictionary<string, string> KlineInfo { get; set; } = [];

    /// <summary>
    /// Gets or sets the ordered test list.
    /// </summary>
    public List<TestDefinition> Tests { get; set; } = [];
    /// <summary>Merges the separate Fuel Delivery WL test into the normal Fuel Delivery test.</summary>
    internal void CombineTestWL(TestDefinition wlTest)
    {
        // Only the first test named "F" receives the WL phases, and it is renamed to "WL". If
        // there is no "F" test, the WL phases are dropped.
        foreach (var test in Tests)
        {
            if (test.Name != TestType.F) continue;
            // The phase objects are shared with wlTest, not copied, so later changes to either
            // list's phases affect both.
            test.Phases.AddRange(wlTest.Phases);
            test.Name = TestType.Wl;
            break;
        }
    }

    /// <summary>
    /// Splits <see cref="EcuText"/> into injector, tube, valve, and tension fields.
    /// </summary>
    public void ParseEcuText()
    {
        // Null or empty text leaves Injector, Tube, Valve and Tension at their current values.
        if (string.IsNullOrEmpty(EcuText))
        {
            return;
        }

        // If there is no ')', IndexOf returns -1, so injectorEnd is 0. Injector then becomes empty
        // and the whole text is split for the other fields.
        var injectorEnd = EcuText.IndexOf(')') + 1;
        Injector = EcuText[..injectorEnd].Trim();
        // Fields are separated by runs of two spaces. A single space stays inside a field. For
        // example, "INJ (X)  T1  V2  12V" gives Tube "T1", Valve "V2" and Tension "12V".
        var rest = EcuText[injectorEnd..].Split(["  "], StringSplitOptions.RemoveEmptyEntries);
        // When there are fewer fields, the later properties keep their previous values instead of
        // being cleared.
        if (rest.Length > 0) Tube = rest[0].Trim();
        if (rest.Length > 1) Valve = rest[1].Trim();
        if (rest.Length > 2) Tension = rest[2].Trim();
    }
}

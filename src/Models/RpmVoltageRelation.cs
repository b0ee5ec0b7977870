namespace ZALVOLIX.Models;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// One manual DC-motor voltage exception between two RPM anchor points.
/// </summary>
public class RpmVoltageRelation
{
    /// <summary>Voltage in volts emitted when the RPM is reached.</summary>
    public double Voltage { get; set; }

    /// <summary>RPM target associated with the voltage value.</summary>
    public int Rpm { get; set; }

    /// <summary>
    /// The parameter order is voltage first, then rpm. This is the reverse of the serialised
    /// "rpm|voltage" text.
    /// </summary>
    public RpmVoltageRelation(double voltage, int rpm)
    {
        Voltage = voltage;
        Rpm = rpm;
    }

    /// <summary>
    /// Stepped voltage lookup: if the target RPM is exactly a configured anchor,
    /// emit its voltage; otherwise use the voltage of the previous anchor.
    /// </summary>
    public static double VoltageForRpm(int targetRpm, IReadOnlyList<RpmVoltageRelation> table)
    {
        // -1 means no anchor has been passed yet.
        double previous = -1.0;
        // The table must be sorted by ascending Rpm. The scan stops at the first anchor above the
        // target, so an unsorted table gives wrong steps.
        foreach (var entry in table)
        {
            if (entry.Rpm == targetRpm)
            {
                return entry.Voltage;
            }

            if (targetRpm < entry.Rpm)
            {
                // A target below the first anchor gives 0. For example, with 300|0.18 and
                // 600|0.05, rpm 450 gives 0.18 and rpm 100 gives 0.
                return previous < 0.0 ? 0.0 : previous;
            }

            previous = entry.Voltage;
        }

        // A target above every anchor, or an empty table, also gives 0, not the last voltage.
        return 0.0;
    }

    /// <summary>
    /// Serialises the exception table as a string.
    /// Format: <c>rpm|voltage;rpm|voltage;...</c> e.g. <c>300|0.18;600|0.05</c>.
    /// </summary>
    public static string Serialise(IReadOnlyList<RpmVoltageRelation> relations)
    {
        if (relations == null || relations.Count == 0) return string.Empty;
        var parts = new List<string>(relations.Count);
        foreach (var r in relations)
            parts.Add($"{r.Rpm}|{r.Voltage.ToString(CultureInfo.InvariantCulture)}");
        return string.Join(";", parts);
    }

    /// <summary>
    /// Deserialises the exception table from its string form.
    /// </summary>
    public static List<RpmVoltageRelation> Deserialise(string? serialised)
    {
        var list = new List<RpmVoltageRelation>();
        if (string.IsNullOrWhiteSpace(serialised)) return list;
        // Malformed tokens are skipped without an error, so partly corrupt text still yields the
        // valid pairs.
        foreach (var token in serialised.Split(';'))
        {
            var parts = token.Split('|');
            if (parts.Length != 2) continue;
            // The rpm is parsed with the current culture, while the voltage is always parsed as
            // invariant.
            if (!int.TryParse(parts[0], out var rpm)) continue;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var volt)) continue;
            list.Add(new RpmVoltageRelation(volt, rpm));
        }
        return list;
    }
}

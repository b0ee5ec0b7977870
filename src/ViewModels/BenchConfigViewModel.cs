using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALVOLIX.Models;

namespace ZALVOLIX.ViewModels;

/// <summary>
/// Espejo editable de un <see cref="CanBusParameter"/>: todos los campos se editan como
/// texto y se interpretan al volcarlos al parámetro.
/// </summary>
public sealed partial class BenchConfigViewModel : ObservableObject
{
    [ObservableProperty] [NotNull] private string? _name = string.Empty;
    [ObservableProperty] [NotNull] private string? _messageIdHex = string.Empty;
    [ObservableProperty] [NotNull] private string? _byteH = string.Empty;
    [ObservableProperty] [NotNull] private string? _byteL = string.Empty;
    [ObservableProperty] [NotNull] private string? _alpha = string.Empty;
    [ObservableProperty] private bool _formulaEnabled;
    [ObservableProperty] [NotNull] private string? _p1 = string.Empty;
    [ObservableProperty] [NotNull] private string? _p2 = string.Empty;
    [ObservableProperty] [NotNull] private string? _p3 = string.Empty;
    [ObservableProperty] [NotNull] private string? _p4 = string.Empty;
    [ObservableProperty] [NotNull] private string? _p5 = string.Empty;
    [ObservableProperty] [NotNull] private string? _p6 = string.Empty;

    /// <summary>Carga el parámetro en los campos editables.</summary>
    public void LoadParameter(CanBusParameter parameter)
    {
        Name = parameter.Name;
        // Uppercase hex with no prefix, e.g. 291 becomes "123", the form that ApplyToParameter
        // parses back.
        MessageIdHex = parameter.ID.ToString("X");
        ByteH = parameter.ByteH.ToString();
        ByteL = parameter.ByteL.ToString();
        // Alpha and P1 to P6 are written in the invariant culture, the form ApplyToParameter reads.
        Alpha = parameter.Alpha.ToString(CultureInfo.InvariantCulture);
        // The editor shows the positive flag, so the stored value is inverted here and again when
        // applied.
        FormulaEnabled = !parameter.DisableCalibration;
        P1 = parameter.P1.ToString(CultureInfo.InvariantCulture);
        P2 = parameter.P2.ToString(CultureInfo.InvariantCulture);
        P3 = parameter.P3.ToString(CultureInfo.InvariantCulture);
        P4 = parameter.P4.ToString(CultureInfo.InvariantCulture);
        P5 = parameter.P5.ToString(CultureInfo.InvariantCulture);
        P6 = parameter.P6.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Vuelca los campos al parámetro. Devuelve <c>false</c> si algún dato numérico no se
    /// interpreta (MessageId es HEX, el resto números y alfa decimales).
    /// </summary>
    public bool ApplyToParameter(CanBusParameter parameter)
    {
        // HexNumber rejects a "0x" prefix, so only bare digits like "123" parse.
        if (!uint.TryParse(MessageIdHex, NumberStyles.HexNumber, null, out uint id)) return false;
        // ByteH and ByteL are parsed with the current culture, while Alpha and P1 to P6 use the
        // invariant culture.
        if (!ushort.TryParse(ByteH, out ushort byteH)) return false;
        if (!ushort.TryParse(ByteL, out ushort byteL)) return false;
        if (!double.TryParse(Alpha, NumberStyles.Float, CultureInfo.InvariantCulture, out double alpha)) return false;

        // With the formula off, P1 to P6 are not parsed, and the parameter keeps its previous
        // values.
        if (FormulaEnabled)
        {
            if (!TryParseInvariant(P1, out double p1)) return false;
            if (!TryParseInvariant(P2, out double p2)) return false;
            if (!TryParseInvariant(P3, out double p3)) return false;
            if (!TryParseInvariant(P4, out double p4)) return false;
            if (!TryParseInvariant(P5, out double p5)) return false;
            if (!TryParseInvariant(P6, out double p6)) return false;
            parameter.P1 = p1; parameter.P2 = p2; parameter.P3 = p3;
            parameter.P4 = p4; parameter.P5 = p5; parameter.P6 = p6;
        }

        // These fields are written only once every number has parsed, so a false return leaves
        // the parameter unchanged.
        parameter.ID = id;
        parameter.ByteH = byteH;
        parameter.ByteL = byteL;
        parameter.Alpha = alpha;

        parameter.DisableCalibration = !FormulaEnabled;

        return true;
    }

    /// <summary>
    /// Float takes no thousands separator, so a typed decimal comma such as "1,5" is refused rather
    /// than read as 15.
    /// </summary>
    private static bool TryParseInvariant(string? text, out double result)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
}

/*
 * One-way WPF binding converter that turns a color string into a SolidColorBrush and falls back to
 * a transparent brush when the input cannot be used; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZALVOLIX.Converters;

/// <summary>Converts a hex color string (e.g. "#FF0000") to a SolidColorBrush. Returns transparent if invalid.</summary>
[ValueConversion(typeof(string), typeof(SolidColorBrush))]
public sealed class HexColorToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-string, null, empty or whitespace values skip parsing and go straight to the
        // transparent fallback.
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                // ColorConverter.ConvertFromString throws on text it cannot parse, such as
                // "#GG0000"; the catch absorbs that so the binding receives Transparent instead of
                // an exception.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch { /* fall through */ }
        }
        return Brushes.Transparent;
    }

    /// <summary>
    /// Always throws, so any binding using this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

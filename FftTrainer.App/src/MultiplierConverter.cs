using System;
using System.Globalization;
using System.Windows.Data;

namespace FftTrainer.App;

/// <summary>Binds the two fixed display-multiplier radios: the value matches
/// its integer parameter (e.g. a 1.5x project against parameter "15"), and
/// selecting a radio sends only that integer back — the derbiter's
/// quarter-step rule stays enforced downstream.</summary>
public sealed class MultiplierConverter : IValueConverter
{
    /// <summary>
    /// The parameter must be an integer string; a missing or non-numeric one throws. Value 15 with
    /// "15" checks the radio.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int multiplier && multiplier == int.Parse((string?)parameter!, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unchecking sends false; ignoring it keeps the cleared radio from overwriting the value the
    /// newly checked one set.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? int.Parse((string?)parameter!, CultureInfo.InvariantCulture) : Binding.DoNothing;
}

using BrivoTor.Mail.Core.Mail;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Shows a piece of UI when a value has something in it.
///
/// Pass "not" as the parameter to reverse it — shown when empty.
/// </summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var any = value switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            System.Collections.ICollection c => c.Count > 0,
            int i => i > 0,
            _ => true
        };

        if (parameter is "not")
            any = !any;

        return any ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// The folder's name, marked when the folder is ticked — built from
/// (ticked ids, this folder's id, its name), so it re-reads the moment
/// any of them change.
/// </summary>
public sealed class TickedNameConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values is [ IReadOnlySet<long> ticked, long folderId, string name ])
        {
            return ticked.Contains(folderId) ? "Ticked, " + name : name;
        }

        // Until every value has arrived, fall back to the name, or nothing.
        return values.Length == 3 ? values[2]?.ToString() ?? "" : "";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Shows a size as the bytes/KB/MB/GB it is.
/// </summary>
public sealed class ByteSizeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Format(System.Convert.ToDouble(value, culture), culture);

    public static string Format(double bytes, CultureInfo culture)
    {
        string[] units = ["bytes", "KB", "MB", "GB"];

        var unit = 0;
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }

        return unit == 0
            ? $"{bytes:0} {units[0]}"
            : bytes.ToString(bytes < 10 ? "0.#" : "0", culture) + " " + units[unit];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Ties an option to an enum value: checked when the value is the
/// parameter, and picking it sends the parameter back.
/// </summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true && parameter is string name && targetType.IsEnum
            ? Enum.Parse(targetType, name)
            : Binding.DoNothing;
}

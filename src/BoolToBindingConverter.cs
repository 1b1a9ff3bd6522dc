using System;
using System.Globalization;
using System.Windows.Data;

namespace DRABEBEX
{
    /// <summary>Shows an instance binding flag as "Instance" / "Type".</summary>
    internal class BoolToBindingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? "Instance" : "Type";
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !string.Equals(value as string, "Type", StringComparison.OrdinalIgnoreCase);
    }
}

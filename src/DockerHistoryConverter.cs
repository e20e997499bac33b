/*
 * Turns a list of numbers into points for a small chart line, 110 units wide and 27 units high.
 * The values are scaled against their largest value, but never against less than 100. Input that
 * is empty or not a list gives an empty point set.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LorneRo;

internal sealed class DockerHistoryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var points = new PointCollection();
        if (value is not IReadOnlyList<double> values || values.Count == 0)
        {
            return points;
        }

        var maximum = Math.Max(100.0, values.Max());
        for (var index = 0; index < values.Count; index++)
        {
            // Example: with 3 values, x steps by 55. A value equal to the maximum maps to y=1, and
            // zero maps to y=27.
            points.Add(new Point(index * 110.0 / Math.Max(1, values.Count - 1), 27 - Math.Clamp(values[index] / maximum, 0, 1) * 26));
        }

        return points;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

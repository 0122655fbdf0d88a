using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CallAgent.UI.Converters;

/// <summary>
/// تبدیل‌دهنده مقدار بولین به رنگ اصلی یا پس‌زمینه بر اساس وضعیت (IsMe)
/// پارامتر به صورت رنگ اصلی|رنگ پس‌زمینه پاس داده می‌شود
/// </summary>
public class BooleanToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool isMe)
        {
            // The parameter must be exactly "main|background", e.g. "#FF0000|#00000000"; any other
            // shape, or a value that is not a bool, gives Transparent.
            var colors = (parameter as string)?.Split('|');
            if (colors != null && colors.Length == 2)
            {
                // BrushConverter throws on unparseable colour text, so invalid entries fail here
                // rather than becoming Transparent.
                Brush mainBrush = new BrushConverter().ConvertFrom(colors[0]) as Brush ?? Brushes.Transparent;
                Brush bgBrush = new BrushConverter().ConvertFrom(colors[1]) as Brush ?? Brushes.Transparent;
                return isMe ? mainBrush : bgBrush;
            }
        }
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

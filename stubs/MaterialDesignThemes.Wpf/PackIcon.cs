// Stand-in for the MaterialDesignThemes package, which no registry here serves: an icon control
// that holds its kind. It draws no glyph.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(default(PackIconKind)));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}

// The kinds the code and the XAML use.
public enum PackIconKind
{
    AlertOutline,
    Phone,
    PhoneOutgoing,
}

// Stand-in for the MaterialDesignThemes package, which no registry here serves: a host that shows
// one dialog at a time over its content, found by its Identifier, and closes it with
// CloseDialogCommand's parameter as the result of Show.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        nameof(Identifier), typeof(string), typeof(DialogHost), new PropertyMetadata(null));

    private static readonly List<WeakReference<DialogHost>> Hosts = new();

    private readonly Grid _layer = new();
    private readonly ContentControl _dialog = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _overlay;
    private object? _hostContent;
    private TaskCompletionSource<object?>? _result;

    public DialogHost()
    {
        // The overlay is a fixed half-transparent black with the dialog centred. The package's
        // DialogHost builds its overlay from its control template and takes the colour from its
        // OverlayBackground property.
        _overlay = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0, 0, 0)),
            Child = _dialog,
            Visibility = Visibility.Collapsed,
        };
        CommandBindings.Add(new CommandBinding(CloseDialogCommand, (_, e) => Close(e.Parameter)));
        Loaded += (_, _) => { lock (Hosts) Hosts.Add(new WeakReference<DialogHost>(this)); };
        Unloaded += (_, _) => { lock (Hosts) Hosts.RemoveAll(w => !w.TryGetTarget(out var h) || h == this); };
    }

    public string? Identifier
    {
        get => (string?)GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    public static Task<object?> Show(object content, string identifier)
    {
        DialogHost? host = null;
        lock (Hosts)
        {
            foreach (var w in Hosts)
                if (w.TryGetTarget(out var h) && h.Identifier == identifier) { host = h; break; }
        }
        if (host == null)
            throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{identifier}'.");
        return host.Open(content);
    }

    private Task<object?> Open(object content)
    {
        if (_result != null)
            throw new InvalidOperationException("DialogHost is already open.");
        // The host's own content goes under the overlay, so the dialog covers it and takes the input.
        _hostContent = Content;
        Content = null;
        _layer.Children.Clear();
        if (_hostContent is UIElement element) _layer.Children.Add(element);
        else _layer.Children.Add(new ContentPresenter { Content = _hostContent });
        _layer.Children.Add(_overlay);
        Content = _layer;
        _dialog.Content = content;
        _overlay.Visibility = Visibility.Visible;
        _result = new TaskCompletionSource<object?>();
        return _result.Task;
    }

    private void Close(object? parameter)
    {
        if (_result == null) return;
        var result = _result;
        _result = null;
        _dialog.Content = null;
        _overlay.Visibility = Visibility.Collapsed;
        _layer.Children.Clear();
        Content = _hostContent;
        _hostContent = null;
        result.SetResult(parameter);
    }
}

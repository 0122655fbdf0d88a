using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CallAgent.UI.ViewModels;

namespace CallAgent.UI.Views;

public partial class CallView : UserControl {
    public CallView() {
        InitializeComponent();
        Loaded += CallView_Loaded;
    }

    private void CallView_Loaded(object sender, RoutedEventArgs e) {
        // Focus this control so it can receive key events
        Focusable = true;
        // Keyboard focus is taken on Loaded, because before that the control is not in the visual
        // tree and cannot hold focus.
        Keyboard.Focus(this);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);

        // If the focus is on a TextBox other than the dialer box, let it handle its own typing
        if (Keyboard.FocusedElement is TextBox tb && tb.Name != "DialerTextBox") {
            return;
        }

        if (DataContext is CallViewModel vm) {
            string? digit = null;

            // Map keys to numbers
            if (e.Key >= Key.D0 && e.Key <= Key.D9) {
                // Key.D0..D9 are consecutive enum values, so the offset is the digit, e.g. Key.D7
                // - Key.D0 = 7.
                digit = (e.Key - Key.D0).ToString();
            }
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) {
                digit = (e.Key - Key.NumPad0).ToString();
            }
            else if (e.Key == Key.Multiply) {
                digit = "*";
            }
            else if (e.Key == Key.Divide) {
                // The keypad divide key stands for the dialer's "#" key.
                digit = "#";
            }
            else if (e.Key == Key.Back) {
                // CanExecute is checked first so a disabled command is never run from the
                // keyboard.
                if (vm.BackspaceCommand.CanExecute(null)) {
                    vm.BackspaceCommand.Execute(null);
                }
                // Backspace and Enter are marked handled even when the command cannot run, so
                // nothing else reacts to them.
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Enter) {
                if (vm.StartManualCallCommand.CanExecute(null)) {
                    vm.StartManualCallCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }

            if (digit != null) {
                if (vm.AppendNumberCommand.CanExecute(digit)) {
                    vm.AppendNumberCommand.Execute(digit);
                }
                // Unmapped keys stay unhandled and keep bubbling to parent elements.
                e.Handled = true;
            }
        }
    }
}

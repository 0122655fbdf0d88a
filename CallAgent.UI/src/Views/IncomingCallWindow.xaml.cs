/*
 * A floating call window shows the phone number and an optional caller name. It moves from its
 * XAML-defined incoming layout, or from the dialing layout for outgoing calls, to a connected
 * layout with a running mm:ss timer. Its buttons raise OnAnswerClicked, OnRejectClicked or
 * OnHangupClicked so the owner can act on the call. Reject and hang-up then close the window,
 * while answer keeps it open and switches to the connected state. Once connected, _isActive blocks
 * UpdateStatus so the in-call status text stays.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CallAgent.UI.Views;

public partial class IncomingCallWindow : Window {
    /// <summary>
    /// Created once in the constructor with a one-second interval. It only starts in
    /// SetToActiveState and stops in OnClosed.
    /// </summary>
    private DispatcherTimer? _callTimer;
    /// <summary>
    /// Set when the call connects. Each tick shows the time elapsed since then.
    /// </summary>
    private DateTime _startTime;
    /// <summary>
    /// Becomes true on connect and is never reset, so later UpdateStatus calls are ignored.
    /// </summary>
    private bool _isActive = false;

    public event EventHandler? OnAnswerClicked;
    public event EventHandler? OnRejectClicked;
    public event EventHandler? OnHangupClicked;

    public bool? CallResult { get; private set; } = null;

    /// <summary>
    /// The caller name row is shown only when a name is given. Outgoing calls switch to the dialing
    /// layout at once.
    /// </summary>
    public IncomingCallWindow(string phoneNumber, string callerName = "", bool isOutgoing = false) {
        InitializeComponent();
        PhoneNumberText.Text = phoneNumber;
        if (!string.IsNullOrEmpty(callerName)) {
            CallerNameText.Text = callerName;
            CallerNameText.Visibility = Visibility.Visible;
        }
        
        _callTimer = new DispatcherTimer();
        _callTimer.Interval = TimeSpan.FromSeconds(1);
        _callTimer.Tick += CallTimer_Tick;

        if (isOutgoing) {
            SetToOutgoingState();
        }
    }

    /// <summary>
    /// An empty name leaves any earlier name and its visibility unchanged rather than hiding it.
    /// </summary>
    public void UpdatePhoneNumber(string phoneNumber, string callerName = "") {
        PhoneNumberText.Text = phoneNumber;
        if (!string.IsNullOrEmpty(callerName)) {
            CallerNameText.Text = callerName;
            CallerNameText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Ignored once connected, so late status messages cannot overwrite the in-call label.
    /// </summary>
    public void UpdateStatus(string status) {
        if (!_isActive) {
            StatusLabel.Text = status;
        }
    }

    /// <summary>
    /// Shows the same action set as a connected call, but leaves the timer stopped and hidden.
    /// </summary>
    public void SetToOutgoingState() {
        IncomingIcon.Visibility = Visibility.Collapsed;
        ActiveCallIcon.Visibility = Visibility.Visible;
        ActiveCallIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.PhoneOutgoing;
        StatusLabel.Text = "در حال شماره‌گیری...";
        
        IncomingActions.Visibility = Visibility.Collapsed;
        ActiveActions.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The mm format shows only the minutes part. For example, 1:02:05 of call time displays as
    /// 02:05.
    /// </summary>
    private void CallTimer_Tick(object? sender, EventArgs e) {
        var span = DateTime.Now - _startTime;
        TimerLabel.Text = span.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Lets the window be dragged by this border while the left button is held.
    /// </summary>
    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if( e.ChangedButton == MouseButton.Left ) {
            DragMove();
        }
    }

    /// <summary>
    /// Handlers run before the switch, while the window still shows the incoming layout.
    /// </summary>
    private void AnswerButton_Click(object sender, RoutedEventArgs e) {
        OnAnswerClicked?.Invoke(this, EventArgs.Empty);
        
        // The window stays open and switches to the in-call state.
        SetToActiveState();
    }

    public void SetToActiveState() {
        _isActive = true;
        IncomingIcon.Visibility = Visibility.Collapsed;
        ActiveCallIcon.Visibility = Visibility.Visible;
        ActiveCallIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Phone;
        StatusLabel.Text = "در حال مکالمه";
        TimerLabel.Visibility = Visibility.Visible; // Only show timer once connected
        
        IncomingActions.Visibility = Visibility.Collapsed;
        ActiveActions.Visibility = Visibility.Visible;
        
        // Calling this again resets the start time, so the count restarts from zero.
        _startTime = DateTime.Now;
        _callTimer!.Start();
    }

    /// <summary>
    /// Handlers are notified before Close, so the window is still open when they run.
    /// </summary>
    private void RejectButton_Click(object sender, RoutedEventArgs e) {
        OnRejectClicked?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void HangupButton_Click(object sender, RoutedEventArgs e) {
        OnHangupClicked?.Invoke(this, EventArgs.Empty);
        Close();
    }

    /// <summary>
    /// However the window closes, the call timer stops, so it no longer ticks on a closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e) {
        _callTimer?.Stop();
        base.OnClosed(e);
    }
}

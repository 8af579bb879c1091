/*
 * Shows one reused tool window that mirrors the state of CallClient.Current. It offers a dial row
 * when idle, answer and decline while a call rings in, and talk and hang-up while dialing, ringing
 * out or connected. The window subscribes to the client's Changed event and also re-renders every
 * 250 ms, so ring countdowns and the call timer advance between events. Open brings the window
 * forward with keyboard focus in the callsign box, while Ringing shows it without activating it.
 * Both create the instance lazily through Get, and closing the window drops the subscription and
 * clears the static reference, so the next use builds a fresh window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelneRix.Core;
using WelneRix.Live;

namespace WelneRix.Ui;

/// <summary>
/// Calls between pilots by callsign. Dial, answer or decline an incoming call,
/// and hold to talk while a call is up. RX/TX lamps show who is speaking.
/// </summary>
public class CallWindow : Window
{
    /// <summary>
    /// The single live window, cleared by the Closed handler so that Get builds a new one after the
    /// user closes it.
    /// </summary>
    private static CallWindow? _open;

    private static readonly Brush Bg    = new SolidColorBrush(Color.FromRgb(15, 18, 22));
    private static readonly Brush Fg    = new SolidColorBrush(Color.FromRgb(215, 220, 226));
    private static readonly Brush Dim   = new SolidColorBrush(Color.FromRgb(138, 147, 158));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(91, 214, 138));
    private static readonly Brush Red   = new SolidColorBrush(Color.FromRgb(255, 107, 107));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(242, 169, 59));
    private static readonly Brush Off   = new SolidColorBrush(Color.FromRgb(35, 40, 48));
    private static readonly Brush Ink0  = new SolidColorBrush(Color.FromRgb(11, 13, 16));

    private readonly TextBox _to;
    private readonly Button _call, _answer, _deny, _hang, _talk;
    private readonly TextBlock _title, _sub, _status, _hint, _rx, _tx;
    private readonly StackPanel _dialRow, _ringRow, _upRow;
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The state seen by the previous Render, used to spot the first render after a change into
    /// Idle; it is null before the first render.
    /// </summary>
    private CallState? _lastState;

    private CallWindow()
    {
        Title = "SelvoDor calls";
        Width = 400; Height = 300; MinWidth = 340; MinHeight = 260;
        Topmost = true; ShowActivated = false;
        WindowStyle = WindowStyle.ToolWindow;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var wa = SystemParameters.WorkArea;
        // When the work area is shorter than 560, the window sits 20 below its top; otherwise it
        // sits at 560, e.g. a work area from 0 to 1040 gives Top 560 and a bottom edge at 860.
        Left = wa.Right - Width - 24; Top = wa.Top + 60 + 500 > wa.Bottom ? wa.Top + 20 : wa.Top + 560;
        Background = Bg;

        _title = new TextBlock { Foreground = Fg, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(14, 12, 14, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _sub = new TextBlock { Foreground = Dim, FontSize = 12, Margin = new Thickness(14, 2, 14, 8) };

        _to = new TextBox { FontSize = 15, Padding = new Thickness(5, 3, 5, 3), MinWidth = 180, MaxLength = 16, CharacterCasing = CharacterCasing.Upper };
        // Enter dials the same way as the Call button, and the key is marked handled before the
        // dial is awaited.
        _to.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await Dial(); } };

        _call = Btn("Call", Green);
        _call.Click += async (_, _) => await Dial();

        _dialRow = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
        _dialRow.Children.Add(new TextBlock { Text = "Callsign, SelvoDor ID, or airline ops (e.g. SHK OPS)", Foreground = Dim, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
        var dialLine = new DockPanel();
        DockPanel.SetDock(_call, Dock.Right);
        dialLine.Children.Add(_call); dialLine.Children.Add(_to);
        _dialRow.Children.Add(dialLine);

        _answer = Btn("Answer", Green);
        // With no client running, the null-coalesce awaits a completed task, so the click does
        // nothing; Decline and Hang up follow the same pattern.
        _answer.Click += async (_, _) => await (CallClient.Current?.Answer() ?? Task.CompletedTask);
        _deny = Btn("Decline", Red);
        _deny.Click += async (_, _) => await (CallClient.Current?.Deny() ?? Task.CompletedTask);
        _ringRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 0) };
        _ringRow.Children.Add(_answer); _ringRow.Children.Add(_deny);

        _talk = Btn("Hold to talk", Off);
        _talk.MinWidth = 150;
        // Capturing the mouse on press lets the release be seen even if the pointer has left the
        // button, so UiTalk(true) gets its matching UiTalk(false).
        _talk.PreviewMouseLeftButtonDown += (_, e) => { CallClient.Current?.UiTalk(true); _talk.CaptureMouse(); e.Handled = true; };
        _talk.PreviewMouseLeftButtonUp += (_, e) => { CallClient.Current?.UiTalk(false); _talk.ReleaseMouseCapture(); e.Handled = true; };
        // If capture is taken away without a button release, talking is also switched off.
        _talk.LostMouseCapture += (_, _) => CallClient.Current?.UiTalk(false);
        _hang = Btn("Hang up", Red);
        _hang.Click += async (_, _) => await (CallClient.Current?.Hangup() ?? Task.CompletedTask);
        _upRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 0) };
        _upRow.Children.Add(_talk); _upRow.Children.Add(_hang);

        _rx = Lamp("RX"); _tx = Lamp("TX");
        var lamps = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 0) };
        lamps.Children.Add(_tx); lamps.Children.Add(_rx);

        _status = new TextBlock { Foreground = Amber, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 10, 14, 0) };
        _hint = new TextBlock { Foreground = Dim, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 8, 14, 12) };

        var stack = new StackPanel();
        foreach (var u in new UIElement[] { _title, _sub, _dialRow, _ringRow, _upRow, lamps, _status, _hint })
            stack.Children.Add(u);
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The client is captured once so that the Closed handler unsubscribes from the same
        // instance it subscribed to, even if CallClient.Current changes later.
        var cc = CallClient.Current;
        if (cc != null) cc.Changed += OnChanged;
        _tick.Tick += (_, _) => Render();
        _tick.Start();
        Closed += (_, _) =>
        {
            _tick.Stop();
            if (cc != null) cc.Changed -= OnChanged;
            // The static field is cleared only if it still points at this window.
            if (ReferenceEquals(_open, this)) _open = null;
        };
        Render();
    }

    private static Button Btn(string text, Brush bg)
    {
        var b = new Button
        {
            Style = Application.Current?.TryFindResource("Solid") as Style,
            Content = text, MinWidth = 90, Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 0, 12, 0),
            Background = bg, Foreground = bg == Off ? Fg : Ink0,
            BorderThickness = new Thickness(0), FontSize = 13.5, FontWeight = FontWeights.SemiBold,
        };
        return b;
    }

    private static TextBlock Lamp(string text) => new()
    {
        Text = text, Foreground = Dim, Background = Off,
        FontSize = 11, FontWeight = FontWeights.Bold,
        Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0),
    };

    /// <summary>
    /// BeginInvoke queues Render on this window's dispatcher, so the controls are updated on the UI
    /// thread whichever thread raises Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(Render));

    private async Task Dial()
    {
        var cc = CallClient.Current;
        if (cc == null) return;
        await cc.Dial(_to.Text);
    }

    private void Render()
    {
        var cc = CallClient.Current;
        // Without a client only the title changes; the rows keep whatever visibility they had
        // before.
        if (cc == null) { _title.Text = "Calls aren't running"; return; }
        CallState s = cc.State;
        // Seconds spent in the current state, which feeds both the ring countdown and the call
        // timer.
        double el = (DateTime.UtcNow - cc.StateSinceUtc).TotalSeconds;

        _dialRow.Visibility = s == CallState.Idle ? Visibility.Visible : Visibility.Collapsed;
        _call.IsEnabled = cc.Connected;
        _ringRow.Visibility = s == CallState.RingingIn ? Visibility.Visible : Visibility.Collapsed;
        // The up row shows while dialing and ringing out too, so its second button works as Cancel
        // there; the talk button appears only once the call is Up.
        _upRow.Visibility = s is CallState.Dialing or CallState.RingingOut or CallState.Up ? Visibility.Visible : Visibility.Collapsed;
        _talk.Visibility = s == CallState.Up ? Visibility.Visible : Visibility.Collapsed;
        _hang.Content = s == CallState.Up ? "Hang up" : "Cancel";

        switch (s)
        {
            case CallState.Idle:
                _title.Text = "Call";
                _sub.Text = cc.Connected ? $"You're {cc.Me} to others" : cc.Status;
                break;
            case CallState.Dialing:
                _title.Text = "Calling " + cc.Peer + "…";
                _sub.Text = "";
                break;
            case CallState.RingingOut:
                _title.Text = "Calling " + cc.Peer + "…";
                // Remaining ring time, e.g. RingSeconds 30 and el 12.7 give (int)el 12 and "18 s";
                // Math.Max keeps it at 0 once the time has run out.
                _sub.Text = $"Ringing - {Math.Max(0, cc.RingSeconds - (int)el)} s";
                break;
            case CallState.RingingIn:
                _title.Text = cc.Peer + " is calling";
                // PeerSub is shown with a separator only when it is non-empty and differs from
                // Peer.
                _sub.Text = (string.IsNullOrEmpty(cc.PeerSub) || cc.PeerSub == cc.Peer ? "" : cc.PeerSub + "  ·  ") + $"{Math.Max(0, cc.RingSeconds - (int)el)} s";
                break;
            case CallState.Up:
                _title.Text = cc.Peer;
                // The call timer is formatted m:ss, e.g. el 125.4 gives 2:05; minutes keep
                // counting past 59.
                _sub.Text = (string.IsNullOrEmpty(cc.PeerSub) || cc.PeerSub == cc.Peer ? "" : cc.PeerSub + "  ·  ") + $"{(int)el / 60}:{(int)el % 60:00}";
                break;
        }
        // The lamps and the talk button light only while the call is Up, so Talking flags are
        // ignored in every other state.
        bool live = s == CallState.Up;
        _tx.Background = live && cc.Talking ? Red : Off;
        _tx.Foreground = live && cc.Talking ? Ink0 : Dim;
        _rx.Background = live && cc.PeerTalking ? Green : Off;
        _rx.Foreground = live && cc.PeerTalking ? Ink0 : Dim;
        _talk.Background = live && cc.Talking ? Red : Off;
        _talk.Foreground = live && cc.Talking ? Ink0 : Fg;

        _status.Text = cc.Notice;
        _status.Visibility = string.IsNullOrEmpty(cc.Notice) ? Visibility.Collapsed : Visibility.Visible;

        var s1 = Settings.Current.PttBinding1;
        var s2 = Settings.Current.PttBinding2;
        // Empty bindings are dropped and the rest are described and joined, so two bindings read
        // "A or B" and none give an empty string.
        var ways = string.Join(" or ", new[] { s1, s2 }.Where(b => !string.IsNullOrEmpty(b)).Select(Core.PttInput.Describe));
        // The answer hint needs an incoming ring, PttAnswers on and at least one binding;
        // otherwise the text depends only on whether any binding exists.
        _hint.Text = s == CallState.RingingIn && Settings.Current.PttAnswers && ways.Length > 0
            ? $"Press {ways} to answer. Declining stops them calling you for 10 minutes."
            : ways.Length == 0
                ? "No push-to-talk key yet: set one in Settings → Calls (or hold the button while you talk)."
                : $"Push-to-talk: {ways}. Hold it while you talk, like a radio.";

        // Prefill the last one called, almost always who you want.
        if (s == CallState.Idle && _lastState != CallState.Idle && string.IsNullOrEmpty(_to.Text) && !string.IsNullOrEmpty(cc.LastPeer))
            _to.Text = cc.LastPeer;
        // Recorded after every render, so the prefill above fires only on the render that first
        // finds Idle, including the very first render.
        _lastState = s;
    }

    private static CallWindow Get() => _open ??= new CallWindow();

    /// <summary>Open (or bring to front) for typing a callsign and calling.</summary>
    public static void Open()
    {
        var w = Get();
        // ShowActivated matters only when Show is called here; if the window is already visible,
        // Activate brings it forward.
        w.ShowActivated = true;
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        w._to.Focus();
    }

    /// <summary>Pop it (quietly) when someone calls. Doesn't steal the keyboard.</summary>
    public static void Ringing()
    {
        var w = Get();
        w.ShowActivated = false;
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        // Turning Topmost off and on again puts the window back above other topmost windows.
        w.Topmost = false; w.Topmost = true;
        // Renders at once instead of waiting up to 250 ms for the timer.
        w.Render();
    }
}

/*
 * Builds the full ATC window in code and keeps it in step with AtcClient.Current. Render is the
 * only place that reads the client and redraws. It runs after each button action, every 400 ms
 * from a timer, and on the client's Changed event, which is marshalled to the UI thread. The
 * station roster, the heard lines and the quick replies are rebuilt only when a key built from
 * their contents changes, so these frequent calls do little work. The window is a single instance
 * held in _open. Swapping to the compact window hides it rather than closing it, and _open is
 * released only when the window really closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;
using Shape = System.Windows.Shapes.Shape;
using WelneRix.Core;
using WelneRix.Live;

namespace WelneRix.Ui;

/// <summary>
/// The full ATC window over the running <see cref="AtcClient"/>: ATC on or off for this flight,
/// the stations on the roster, the lines heard, a typed reply, the quick replies and
/// push-to-talk. One instance; its titlebar button swaps to the compact window, which remembers
/// the choice (Settings.AtcCompact) for the ATC menu.
/// </summary>
public class AtcWindow : Window
{
    /// <summary>
    /// A frozen brush can't be changed, so one brush can be shared by every control, on any thread.
    /// </summary>
    private static Brush B(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }
    private static readonly Brush Bg = B(11, 13, 16), Card = B(20, 26, 33), Edge = B(35, 40, 48), Fg = B(215, 220, 226),
        Dim = B(138, 147, 158), Faint = B(107, 115, 125), Green = B(91, 214, 138), Red = B(255, 107, 107),
        Amber = B(242, 169, 59), Blue = B(79, 209, 224);

    /// <summary>
    /// The quick replies: a label, what is said, and the flight phases it fits (null: any phase).
    /// The server's own suggestions, when it sends some, come first.
    /// </summary>
    public static readonly (string label, string say, string[]? phases)[] Replies =
    {
        ("Radio check", "radio check", new[] { "Preflight" }),
        ("Request clearance", "request IFR clearance", new[] { "Preflight" }),
        ("Request pushback", "request pushback and start-up", new[] { "Preflight", "Pushback" }),
        ("Request taxi", "request taxi", new[] { "Pushback", "TaxiOut" }),
        ("Ready for departure", "holding short, ready for departure", new[] { "TaxiOut" }),
        ("Request higher", "request higher", new[] { "Climb", "Cruise" }),
        ("Request descent", "request descent", new[] { "Cruise" }),
        ("Request the approach", "request the approach", new[] { "Descent", "Approach" }),
        ("Established", "established on the localizer", new[] { "Approach" }),
        ("Runway vacated", "runway vacated", new[] { "Landed", "TaxiIn" }),
        ("Taxi to the stand", "request taxi to the stand", new[] { "Landed", "TaxiIn" }),
        ("Say again", "say again", null),
        ("Standby", "standby", null),
        ("Unable", "unable", null),
    };

    /// <summary>
    /// Hiding the window doesn't clear this field; only the Closed handler does, so Open reuses a
    /// hidden window.
    /// </summary>
    private static AtcWindow? _open;

    /// <summary>Show the full window, or lift it to the front.</summary>
    public static void Open()
    {
        // The window is created on the first call. Later calls show, restore and activate the same
        // instance.
        _open ??= new AtcWindow();
        if (!_open.IsVisible) _open.Show();
        if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
        _open.Activate();
    }

    /// <summary>Back from the compact window: the full one is the choice again.</summary>
    public static void OpenFull()
    {
        // The choice is saved before the window opens, so the ATC menu picks the full window next
        // time.
        Remember(false);
        Open();
    }

    private static void Remember(bool compact)
    {
        Settings.Current.AtcCompact = compact;
        // If the save fails, the error is ignored and the choice still holds in Settings.Current
        // for this run.
        try { Settings.Current.Save(); } catch { }
    }

    /// <summary>The free-text box, and its hint shown while the box is empty: put both in one Grid.</summary>
    public static TextBox TypeBox(out UIElement hint)
    {
        var box = new TextBox
        {
            FontSize = 14, Padding = new Thickness(8, 7, 8, 7), Background = Card, Foreground = Fg, CaretBrush = Fg,
            BorderBrush = Edge, BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Hit testing is off, so clicks on the hint reach the box underneath. The hint starts
        // visible because the box starts empty.
        var h = new TextBlock
        {
            Text = "Type to ATC…", Foreground = Faint, FontSize = 14, IsHitTestVisible = false,
            Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // Only the text length counts here, so even a single space hides the hint.
        box.TextChanged += (_, _) => h.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        hint = h;
        return box;
    }

    /// <summary>An icon from path data; with no fill it takes the colour of the button it sits in.</summary>
    public static Path IconPath(string data, double size, Brush? fill)
    {
        // Uniform stretch scales the path's own coordinates to size by size without distorting the
        // shape.
        var p = new Path { Data = Geometry.Parse(data), Width = size, Height = size, Stretch = Stretch.Uniform };
        // With no fill, the binding follows the Foreground of the nearest ancestor Control. For
        // example, toCompact has a Dim foreground, so its icon is drawn in Dim.
        if (fill != null) p.Fill = fill;
        else p.SetBinding(Shape.FillProperty, new Binding("Foreground")
            { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        return p;
    }

    private readonly TextBlock _station, _freq, _state, _flag;
    private readonly Button _onOff, _talk, _dispute;
    private readonly StackPanel _stations = new(), _lines = new();
    private readonly ScrollViewer _linesScroll;
    private readonly WrapPanel _quick = new() { Margin = new Thickness(0, 8, 0, 2) };
    private readonly Border _flagBar;
    private readonly TextBox _typed;
    /// <summary>
    /// The timer polls Render alongside the Changed event. The event is hooked only on the client
    /// that exists when the window is built.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// These hold the last drawn keys. A roster key always contains "|", so it never equals the
    /// starting empty string and the first Render fills the roster.
    /// </summary>
    private string _quickKey = "", _stationsKey = "";
    /// <summary>
    /// Starting at -1 makes the first Render draw the lines even when the client has none.
    /// </summary>
    private int _lineCount = -1;

    private AtcWindow()
    {
        Title = "SelvoDor ATC";
        Width = 820; Height = 620; MinWidth = 560; MinHeight = 420;
        Background = Bg;
        Foreground = Fg;
        FontFamily = (Application.Current?.TryFindResource("Poppins") as FontFamily) ?? new FontFamily("Segoe UI");

        // The station to call and its frequency; ATC on/off and the compact window.
        _station = new TextBlock { Foreground = Dim, FontSize = 12, FontWeight = FontWeights.SemiBold };
        _freq = new TextBlock { Foreground = Fg, FontSize = 26, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas") };
        _onOff = Flat("", Card);
        // With no client running, SetOn is skipped. Calling Render straight away shows the new
        // state without waiting for the timer.
        _onOff.Click += (_, _) => { var a = AtcClient.Current; a?.SetOn(!a.On); Render(); };
        var toCompact = Flat(null, Brushes.Transparent);
        toCompact.Foreground = Dim;
        toCompact.Content = IconPath("M19.5,3.09L15,7.59V4H13V11H20V9H16.41L20.91,4.5L19.5,3.09M4,13V15H7.59L3.09,19.5L4.5,20.91L9,16.41V20H11V13H4Z", 15, null);
        toCompact.ToolTip = "The compact window, over the sim";
        // The window is hidden, not closed, so the instance survives for OpenFull. Its timer keeps
        // rendering while it is hidden.
        toCompact.Click += (_, _) => { Remember(true); Hide(); CompactAtcWindow.Open(); };
        var topBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        topBtns.Children.Add(_onOff);
        topBtns.Children.Add(toCompact);
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(topBtns, Dock.Right);
        top.Children.Add(topBtns);
        // This panel is added last, so the DockPanel gives it the width left of the buttons.
        top.Children.Add(new StackPanel { Children = { _station, _freq } });

        // Stations on the left, the lines heard on the right.
        _linesScroll = new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var middle = new Grid();
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        // This star-sized column takes all the width the 240-pixel station column leaves.
        middle.ColumnDefinitions.Add(new ColumnDefinition());
        var stationsBox = Panel("STATIONS", new ScrollViewer { Content = _stations, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        stationsBox.Margin = new Thickness(0, 0, 10, 0);
        var linesBox = Panel("ON FREQUENCY", _linesScroll);
        Grid.SetColumn(linesBox, 1);
        middle.Children.Add(stationsBox);
        middle.Children.Add(linesBox);

        // A line the server flagged, with the pilot's answer to it.
        _flag = new TextBlock { Foreground = Amber, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _dispute = Flat("I did it right", Card);
        // The flag bar hides again only once the next Render finds FlagId null.
        _dispute.Click += (_, _) => { AtcClient.Current?.Dispute(); Render(); };
        var flagRow = new DockPanel();
        DockPanel.SetDock(_dispute, Dock.Right);
        flagRow.Children.Add(_dispute);
        flagRow.Children.Add(_flag);
        _flagBar = new Border { Background = Card, BorderBrush = Amber, BorderThickness = new Thickness(1), Padding = new Thickness(10, 6, 6, 6), Margin = new Thickness(0, 8, 0, 0), Child = flagRow };

        // Typed reply, send, and push-to-talk.
        _typed = TypeBox(out var hint);
        // Enter is marked handled, so the text box does nothing else with it.
        _typed.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Send(); } };
        var send = Flat(null, Blue);
        send.Content = IconPath("M2,21L23,12L2,3V10L17,12L2,14V21Z", 14, Bg);
        send.ToolTip = "Send to ATC (Enter)";
        send.Margin = new Thickness(6, 0, 0, 0);
        send.Click += (_, _) => Send();
        _talk = Flat("HOLD TO TALK", Card);
        _talk.Margin = new Thickness(6, 0, 0, 0);
        // As in the compact window: the capture brings the release here, and losing it ends the talk.
        _talk.PreviewMouseLeftButtonDown += (_, e) => { AtcClient.Current?.UiTalk(true); _talk.CaptureMouse(); e.Handled = true; };
        // Handling the preview events stops the Button from running its own press and click
        // behaviour.
        _talk.PreviewMouseLeftButtonUp += (_, e) => { AtcClient.Current?.UiTalk(false); _talk.ReleaseMouseCapture(); e.Handled = true; };
        // ReleaseMouseCapture in the up handler also raises this event, so a normal release calls
        // UiTalk(false) twice. Losing capture in any other way also ends the transmission here.
        _talk.LostMouseCapture += (_, _) => AtcClient.Current?.UiTalk(false);
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_talk, Dock.Right);
        DockPanel.SetDock(send, Dock.Right);
        // Because _talk is docked first it sits at the far right, with send just to its left. The
        // text grid, added last, fills the rest of the row.
        row.Children.Add(_talk);
        row.Children.Add(send);
        row.Children.Add(new Grid { Children = { _typed, hint } });

        _state = new TextBlock { Foreground = Amber, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var report = Flat("Report this to SelvoDor staff", Brushes.Transparent);
        report.Foreground = Dim;
        report.HorizontalAlignment = HorizontalAlignment.Left;
        report.Padding = new Thickness(0, 6, 0, 0);
        // The report goes to whichever client is current at the click, and no Render follows.
        report.Click += (_, _) => AtcClient.Current?.Report();

        var bottom = new StackPanel { Children = { _flagBar, _quick, row, _state, report } };
        var root = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        // The middle grid is added last, so it fills the space between the top bar and the bottom
        // block.
        root.Children.Add(middle);
        Content = root;

        var live = AtcClient.Current;
        // The client captured here is the one unsubscribed on close, even if AtcClient.Current has
        // changed since.
        if (live != null) live.Changed += OnLiveChanged;
        _tick.Tick += (_, _) => Render();
        _tick.Start();
        Closed += (_, _) =>
        {
            _tick.Stop();
            if (live != null) live.Changed -= OnLiveChanged;
            // The static is cleared only while it still points at this window.
            if (ReferenceEquals(_open, this)) _open = null;
        };
        Render();
    }

    /// <summary>
    /// Builds a captioned card: the caption docks at the top and the body fills the rest.
    /// </summary>
    private static Border Panel(string caption, UIElement body)
    {
        var dock = new DockPanel();
        var head = new TextBlock { Text = caption, Foreground = Faint, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(body);
        return new Border { Background = Card, BorderBrush = Edge, BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Child = dock };
    }

    // The theme's flat button, with this window's own colours.
    private static Button Flat(string? text, Brush bg) => new()
    {
        Style = Application.Current?.TryFindResource("Solid") as Style,
        Content = text, Background = bg, Foreground = Fg,
        FontSize = 12, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0),
        Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand,
    };

    private void Send()
    {
        // An empty or all-blank entry sends nothing and leaves the box as it is.
        var text = (_typed.Text ?? "").Trim();
        if (text.Length == 0) return;
        // With no client, the text is dropped but the box is still cleared.
        AtcClient.Current?.Reply(text);
        _typed.Text = "";
        Render();
    }

    private void Render()
    {
        var a = AtcClient.Current;
        if (a == null)
        {
            _station.Text = "ATC ISN'T RUNNING";
            _freq.Text = "---.---";
            _onOff.Visibility = Visibility.Collapsed;
            return;
        }
        var on = a.On;
        _onOff.Visibility = Visibility.Visible;
        _onOff.Content = on ? "TURN ATC OFF" : "TURN ATC ON FOR THIS FLIGHT";
        // Off takes priority over everything else. With ATC on, a missing station name means
        // waiting; otherwise the header shows CONTACT and the name in capitals.
        _station.Text = !on ? "ATC IS OFF FOR THIS FLIGHT"
            : string.IsNullOrEmpty(a.TuneName) ? "WAITING FOR ATC…"
            : "CONTACT  " + a.TuneName.ToUpperInvariant();
        _freq.Text = string.IsNullOrEmpty(a.TuneFreq) ? "---.---" : a.TuneFreq;
        // The frequencies are compared as plain strings. The frequency turns amber only when there
        // is a target and the radio isn't on it.
        var onIt = !string.IsNullOrEmpty(a.TuneFreq) && a.TuneFreq == a.Radio;
        _freq.Foreground = string.IsNullOrEmpty(a.TuneFreq) || onIt ? Fg : Amber;
        _talk.Background = a.Talking ? Red : Card;
        _talk.Content = a.Talking ? "TX…" : "HOLD TO TALK";
        // When there is a target and the radio isn't on it, the line tells the pilot to retune.
        // For example, TuneFreq 121.800 with Com1 118.700 gives "Set COM1 to 121.800 (it's on
        // 118.700)". Otherwise the client's notice is shown, and nothing is shown when ATC is off.
        _state.Text = !on ? "" : string.IsNullOrEmpty(a.TuneFreq) || onIt ? a.Notice
            : "Set COM1 to " + a.TuneFreq + (string.IsNullOrEmpty(a.Com1) ? "" : " (it's on " + a.Com1 + ")");
        _state.Visibility = _state.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _flagBar.Visibility = a.FlagId != null ? Visibility.Visible : Visibility.Collapsed;
        // The flag text is set even while the bar is hidden.
        _flag.Text = "Flagged: " + a.FlagText;

        // The roster, the tuned one in green; rebuilt only when it or the radio changes.
        var freqs = a.Freqs;
        // The key covers the radio and each station's name, frequency and active flag. A change
        // only to Why or Role leaves the old rows in place.
        var sk = a.Radio + "|" + string.Join("|", freqs.Select(f => f.Name + f.Freq + f.Active));
        if (sk != _stationsKey)
        {
            _stationsKey = sk;
            _stations.Children.Clear();
            // The placeholder appears only when the roster is empty, and the loop below then adds
            // nothing.
            if (freqs.Count == 0) _stations.Children.Add(new TextBlock { Text = "No stations yet.", Foreground = Faint });
            foreach (var f in freqs)
            {
                var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3), ToolTip = string.IsNullOrEmpty(f.Why) ? null : f.Why };
                // Green marks the station whose frequency matches the radio. Active stations get a
                // blue name.
                var fq = new TextBlock { Text = f.Freq, FontFamily = new FontFamily("Consolas"), Foreground = f.Freq == a.Radio ? Green : Fg };
                DockPanel.SetDock(fq, Dock.Right);
                line.Children.Add(fq);
                line.Children.Add(new TextBlock
                {
                    Text = f.Name + (string.IsNullOrEmpty(f.Role) ? "" : "  ·  " + f.Role),
                    Foreground = f.Active ? Blue : Dim, TextTrimming = TextTrimming.CharacterEllipsis,
                });
                _stations.Children.Add(line);
            }
        }

        // The lines heard, newest at the bottom.
        var lines = a.Lines;
        // Only the count is compared, so a line changed in place without changing the count isn't
        // redrawn.
        if (lines.Count != _lineCount)
        {
            _lineCount = lines.Count;
            _lines.Children.Clear();
            foreach (var l in lines)
            {
                // Each line gets a header of sender and local time, such as "TOWER  ·  14:05",
                // followed by the text. The header is blue for the pilot's own lines (Kind "me")
                // and green for all others.
                _lines.Children.Add(new TextBlock
                {
                    Text = l.From.ToUpperInvariant() + "  ·  " + l.At.ToLocalTime().ToString("HH:mm"),
                    Foreground = l.Kind == "me" ? Blue : Green, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0),
                });
                _lines.Children.Add(new TextBlock { Text = l.Text, Foreground = Fg, FontSize = 13.5, TextWrapping = TextWrapping.Wrap });
            }
            // The view jumps to the newest line only after a rebuild.
            _linesScroll.ScrollToEnd();
        }

        // Quick replies: the server's suggestions, else this phase's replies and the ones for any phase.
        var phase = a.Phase ?? "";
        // Server suggestions, when there are any, replace the built-in list rather than adding to
        // it, and they are marked active. Otherwise a missing phase counts as Preflight. For
        // example, phase "Cruise" gives Request higher, Request descent, Say again, Standby and
        // Unable.
        var pairs = a.Suggest.Count > 0
            ? a.Suggest.Select(x => (x.label, x.say, active: true)).ToList()
            : Replies.Where(r => r.phases == null || r.phases.Contains(phase == "" ? "Preflight" : phase))
                .Select(r => (r.label, r.say, active: false)).ToList();
        // The key is built from the spoken texts only, so a changed label with the same text keeps
        // the old button.
        var key = string.Join("|", pairs.Select(p => p.say));
        // This returns from Render, so any step added below it runs only when the quick replies
        // change.
        if (key == _quickKey) return;
        _quickKey = key;
        _quick.Children.Clear();
        foreach (var (label, say, active) in pairs)
        {
            // Active server suggestions get a dark amber background.
            var b = Flat(label, active ? B(42, 33, 16) : Card);
            b.Margin = new Thickness(0, 0, 6, 6);
            b.FontWeight = FontWeights.Normal;
            // Each loop pass has its own say, so every button sends its own text, to whichever
            // client is current at the click.
            b.Click += (_, _) => AtcClient.Current?.Reply(say);
            _quick.Children.Add(b);
        }
    }

    // The live client raises this on its own thread.
    private void OnLiveChanged() => Dispatcher.BeginInvoke(new Action(Render));
}

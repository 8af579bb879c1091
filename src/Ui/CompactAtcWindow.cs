/*
 * Builds and drives a small borderless, always-on-top window that mirrors the shared
 * AtcClient.Current session instead of owning one. A single instance lives in a static field: Open
 * creates it, and the Closed handler clears it. The hide buttons only hide the window, so the
 * instance and its timer survive. The constructor builds the whole visual tree in code, then
 * subscribes to the client's Changed event and starts a 400 ms timer. Both feed Render, which
 * copies client state into the text blocks and rebuilds the quick-reply buttons only when their
 * set changes; Send and those buttons return text through the client's Reply.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WelneRix.Live;

namespace WelneRix.Ui;

/// <summary>
/// The ATC window's compact companion — a small, floating strip that stays on top of the
/// sim (and still shows over FULL-SCREEN flights) so you can read a clearance while you
/// fly: the station, the live frequency, the last call, the quick replies, and the two
/// free-text boxes straight off.
///
/// It is a SINGLETON that reuses the ATC session — it never starts a second radio or a
/// second connection; closing it hides it (ATC keeps running). The full ATC window opens
/// this one from its titlebar, so you can roam between them as the flight goes: the big
/// window while you're sitting, this while you're on the ground with a scenery window up.
/// </summary>
public class CompactAtcWindow : Window
{
    /// <summary>
    /// Freezing makes each brush immutable and usable from any thread, so this static palette is
    /// built once and shared by every instance.
    /// </summary>
    private static Brush B(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }
    private static readonly Brush Bg = B(11, 13, 16), Card = B(20, 26, 33), Edge = B(35, 40, 48), Fg = B(215, 220, 226),
        Dim = B(138, 147, 158), Faint = B(107, 115, 125), Green = B(91, 214, 138), Red = B(255, 107, 107),
        Amber = B(242, 169, 59), Chip = B(20, 26, 33), ChipHover = B(26, 32, 40), Blue = B(79, 209, 224);

    /// <summary>
    /// Holds the instance that Open hands out; it is null until the first Open and is set back to
    /// null on Close, because a closed WPF Window cannot be shown again and must be replaced.
    /// </summary>
    private static CompactAtcWindow? _open;

    /// <summary>Show the compact window, or lift it to the front.</summary>
    public static void Open()
    {
        // The window is created lazily on the first call, and later calls reuse it whether it is
        // visible or hidden.
        _open ??= new CompactAtcWindow();
        if (!_open.IsVisible) _open.Show();
        // The window is un-minimized before Activate so that it comes back on screen in front, not
        // just focused.
        if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
        _open.Activate();
    }

    private readonly TextBlock _station, _freq, _last, _lastFrom, _state;
    private readonly WrapPanel _quick;
    private readonly TextBox _typed;
    private readonly Button _talk;
    private readonly Border _lamp;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI dispatcher, so Render runs there without
    /// marshalling; it refreshes the view alongside the Changed event.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Holds the say texts of the current quick replies joined with "|"; Render compares against it
    /// to skip rebuilding the buttons when the set is unchanged.
    /// </summary>
    private string _quickKey = "";

    /// <summary>
    /// The constructor is private so that Open's static field is the only way to obtain the window.
    /// </summary>
    private CompactAtcWindow()
    {
        Title = "SelvoDor ATC";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        // WPF only allows transparency with WindowStyle.None; together they let the rounded,
        // shadowed card float with no system frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // This places the window 24 px in from the work area's right edge and 80 px below its top;
        // for a work area spanning 0 to 1920, Left = 1920 - 400 - 24 = 1496.
        var wa = SystemParameters.WorkArea;
        Left = wa.Right - Width - 24;
        Top = wa.Top + 80;

        // The font falls back to Segoe UI when there is no Application or when the "Poppins"
        // resource is missing or is not a FontFamily.
        FontFamily = (Application.Current?.TryFindResource("Poppins") as FontFamily) ?? new FontFamily("Segoe UI");

        // Lamp + station + frequency.
        _lamp = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(0), Background = Faint, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        _station = new TextBlock { Foreground = Dim, FontSize = 11, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _freq = new TextBlock { Foreground = Fg, FontSize = 22, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas") };
        var stationBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stationBlock.Children.Add(_station);
        stationBlock.Children.Add(_freq);

        // To the full window / close (hide — ATC keeps running).
        var toFull = IconButton("M10,21V19H6.41L10.91,14.5L9.5,13.09L5,17.59V14H3V21H10M14.5,10.91L19,6.41V10H21V3H14V5H17.59L13.09,9.5L14.5,10.91Z", "Back to the full ATC window");
        // The window hides rather than closes, so a later Open reshows this same instance.
        toFull.Click += (_, _) => { Hide(); AtcWindow.OpenFull(); };
        var close = IconButton("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", "Hide (ATC keeps running - open it again from ATC in the menu)");
        close.Click += (_, _) => Hide();
        var titleBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        titleBtns.Children.Add(toFull);
        titleBtns.Children.Add(close);

        // A Transparent background, unlike a null one, makes the strip's empty space hit-testable,
        // so a press anywhere on it starts a drag.
        var top = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        DockPanel.SetDock(titleBtns, Dock.Right);
        DockPanel.SetDock(_lamp, Dock.Left);
        top.Children.Add(titleBtns);
        top.Children.Add(_lamp);
        top.Children.Add(stationBlock);
        // DragMove throws when the left button is not down; the state check and the empty catch
        // keep a stray press from surfacing as an exception.
        top.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

        // The last call.
        _lastFrom = new TextBlock { Foreground = Faint, FontSize = 10.5, FontWeight = FontWeights.SemiBold };
        // MaxHeight caps a long transmission to a few wrapped lines so that the window height
        // stays small.
        _last = new TextBlock { Foreground = Fg, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), MaxHeight = 62 };
        var lastCall = new Border { Background = Card, CornerRadius = new CornerRadius(0), Padding = new Thickness(10, 7, 10, 8), Margin = new Thickness(0, 10, 0, 8), Child = new StackPanel { Children = { _lastFrom, _last } } };

        // Quick replies.
        _quick = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };

        // Free text + buttons: tall and airy, matching the full screen.
        _typed = AtcWindow.TypeBox(out var hint);
        // Marking Enter as handled stops it from going further once the text has been sent.
        _typed.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Send(); } };
        var send = Flat(null, Blue);
        send.Content = AtcWindow.IconPath("M2,21L23,12L2,3V10L17,12L2,14V21Z", 14, B(11, 13, 16));
        send.ToolTip = "Send to ATC (Enter)";
        send.Margin = new Thickness(6, 0, 0, 0);
        send.Click += (_, _) => Send();
        _talk = Flat("TALK", Chip);
        _talk.Margin = new Thickness(6, 0, 0, 0);
        _talk.ToolTip = "Hold to talk on COM1";
        // Press-and-hold talking: capturing the mouse means the release is still seen if the
        // pointer leaves the button, and LostMouseCapture stops talking if capture is taken away.
        // A normal release can therefore call UiTalk(false) twice.
        _talk.PreviewMouseLeftButtonDown += (_, e) => { AtcClient.Current?.UiTalk(true); _talk.CaptureMouse(); e.Handled = true; };
        _talk.PreviewMouseLeftButtonUp += (_, e) => { AtcClient.Current?.UiTalk(false); _talk.ReleaseMouseCapture(); e.Handled = true; };
        _talk.LostMouseCapture += (_, _) => AtcClient.Current?.UiTalk(false);

        // DockPanel fills with its last child, so the right-docked TALK and send buttons must be
        // added before the text box grid.
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_talk, Dock.Right);
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(_talk);
        row.Children.Add(send);
        // The hint shares the text box's grid cell so that it overlays the box.
        row.Children.Add(new Grid { Children = { _typed, hint } });

        _state = new TextBlock { Foreground = Amber, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

        var stack = new StackPanel();
        foreach (UIElement el in new UIElement[] { top, lastCall, _quick, row, _state })
            stack.Children.Add(el);

        var root = new Border
        {
            Background = Bg,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(14, 10, 10, 12),
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.5 },
            // Room around the card for the shadow (the window itself is transparent).
            Margin = new Thickness(10),
        };
        Content = root;

        // The client is captured once, so the same instance is the one unsubscribed on Close;
        // Render still reads AtcClient.Current afresh on every tick.
        var live = AtcClient.Current;
        if (live != null) live.Changed += OnLiveChanged;
        _tick.Tick += (_, _) => Render();
        _tick.Start();
        Closed += (_, _) =>
        {
            _tick.Stop();
            if (live != null) live.Changed -= OnLiveChanged;
            // The field is cleared only if it still points at this window.
            if (ReferenceEquals(_open, this)) _open = null;
        };

        // An immediate Render fills the view before the first 400 ms tick.
        Render();
    }

    // Same language as the window's own buttons: a flat icon button that doesn't flinch.
    private static Button IconButton(string data, string tip)
    {
        var b = Flat(null, Brushes.Transparent);
        b.Foreground = Dim;
        b.Padding = new Thickness(6);
        b.ToolTip = tip;
        b.Content = AtcWindow.IconPath(data, 15, null);
        return b;
    }

    /// <summary>
    /// Replaces the default button chrome with a square Border whose Background and Padding are
    /// template-bound to the button's own properties, so later changes (such as TALK turning red)
    /// show. Hover only dims opacity to 0.85.
    /// </summary>
    private static Button Flat(string? text, Brush bg)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "b";
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
        t.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
        return new Button
        {
            Template = t,
            Content = text,
            Background = bg,
            Foreground = Fg,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(11, 5, 11, 5),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
        };
    }

    private void Send()
    {
        // Null-safe trim: empty or whitespace-only input sends nothing and leaves the box as it
        // is.
        var text = (_typed.Text ?? "").Trim();
        if (text.Length == 0) return;
        AtcClient.Current?.Reply(text);
        _typed.Text = "";
        // Renders straight away instead of waiting up to 400 ms for the timer.
        Render();
    }

    private void Render()
    {
        var a = AtcClient.Current;
        // With no client, only the station and frequency are updated; the other fields keep
        // whatever they last showed.
        if (a == null)
        {
            _station.Text = "ATC ISN'T RUNNING";
            _freq.Text = "---.---";
            return;
        }

        var on = a.On;
        _station.Text = !on ? "ATC IS OFF FOR THIS FLIGHT"
            : string.IsNullOrEmpty(a.TuneName) ? "WAITING FOR ATC…"
            : "CONTACT  " + a.TuneName.ToUpperInvariant();
        _freq.Text = string.IsNullOrEmpty(a.TuneFreq) ? "---.---" : a.TuneFreq;
        // onIt means COM1 is already on the frequency ATC wants (an exact string match), and only
        // a mismatch turns the frequency amber.
        var onIt = !string.IsNullOrEmpty(a.TuneFreq) && a.TuneFreq == a.Radio;
        _freq.Foreground = string.IsNullOrEmpty(a.TuneFreq) || onIt ? Fg : Amber;

        // Talking outranks Receiving, so the lamp is red while transmitting even if a call is
        // coming in.
        _lamp.Background = a.Talking ? Red : a.Receiving ? Green : Faint;
        _talk.Background = a.Talking ? Red : Chip;
        _talk.Content = a.Talking ? "TX…" : "TALK";

        // The newest line whose Kind is not "me" is picked, so the user's own replies never
        // displace the last ATC call.
        var last = a.Lines.LastOrDefault(l => l.Kind != "me");
        _lastFrom.Text = last != null
            ? last.From.ToUpperInvariant() + "  ·  " + last.At.ToLocalTime().ToString("HH:mm")
            : "LAST CALL";
        _last.Text = last?.Text ?? "Nothing yet.";

        // The status line gives priority to ATC being off, then a needed COM1 change, then the
        // client's Notice; an empty result collapses the line.
        _state.Text = !on ? "Turn ATC on for this flight in the full window."
            : string.IsNullOrEmpty(a.TuneFreq) || onIt ? (a.Notice ?? "")
            : "Set COM1 to " + a.TuneFreq + (string.IsNullOrEmpty(a.Com1) ? "" : " (it's on " + a.Com1 + ")");
        _state.Visibility = _state.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Quick replies: the server's first, otherwise this phase's talk plus an
        // always-sensible "Wilco" — rebuilt only when the set changes.
        var phase = a.Phase ?? "";
        // Server suggestions win, and up to 4 are shown in the active style. Otherwise up to 3
        // stock replies for the phase are shown plus Wilco, and an empty phase matches replies
        // tagged "Preflight".
        var pairs = a.Suggest.Count > 0
            ? a.Suggest.Take(4).Select(x => (x.label, x.say, active: true)).ToList()
            : AtcWindow.Replies.Where(r => r.phases != null && (
                  r.phases.Contains(phase) || (phase == "" && r.phases.Contains("Preflight"))))
                .Take(3).Select(r => (r.label, r.say, active: false))
                .Append((label: "Wilco", say: "wilco", active: false))
                .ToList();
        // The key is built only from the say texts, so a label change with identical say texts
        // does not rebuild the buttons.
        var key = string.Join("|", pairs.Select(p => p.say));
        if (key == _quickKey) return;
        _quickKey = key;
        _quick.Children.Clear();
        foreach (var (label, say, active) in pairs)
        {
            // Server suggestions get their own background so that they stand out from the stock
            // replies.
            var b = Flat(label, active ? B(42, 33, 16) : Chip);
            b.Margin = new Thickness(0, 0, 6, 6);
            b.FontWeight = FontWeights.Normal;
            // Each foreach iteration declares a fresh say, so every button replies with its own
            // text.
            b.Click += (_, _) => AtcClient.Current?.Reply(say);
            _quick.Children.Add(b);
        }
    }

    // The live client raises this on its own thread; the window reads from the UI thread.
    private void OnLiveChanged() => Dispatcher.BeginInvoke(new Action(Render));
}

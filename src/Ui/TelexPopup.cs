using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelneRix.Audio;

namespace WelneRix.Ui;

/// <summary>Incoming CPDLC messages. There is exactly one window; further messages are added to the end
/// of the one that is already open instead of popping up more.</summary>
public class TelexPopup : Window
{
    private static TelexPopup _open;

    private readonly StackPanel _list;
    private readonly ScrollViewer _scroll;

    private TelexPopup(string callsign)
    {
        _list = new StackPanel();
        Title = string.IsNullOrEmpty(callsign) ? "TELEX" : $"TELEX - {callsign}";
        Width = 440;
        MaxHeight = 560;
        SizeToContent = SizeToContent.Height;
        Topmost = true;
        // Opens without taking focus, so keystrokes keep going to the simulator.
        ShowActivated = false;
        ShowInTaskbar = true;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Top right so it does not cover the panel the pilot is using
        var screen = SystemParameters.WorkArea;
        // For a work area ending at 1920, Left is 1920 - 440 - 24 = 1456.
        Left = screen.Right - Width - 24;
        Top = screen.Top + 24;
        Background = new SolidColorBrush(Color.FromRgb(15, 18, 22));

        // The scroll area's 460 cap inside the window's 560 leaves 100 for the OK button and
        // margins.
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460, Content = _list, Margin = new Thickness(14, 12, 14, 6) };

        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(14, 6, 14, 14), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        ok.Click += (_, _) => Close();

        var panel = new DockPanel();
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(_scroll);
        Content = panel;

        // Clears the slot only if this window is still the registered one, so closing an older
        // window never drops a newer one.
        Closed += (_, _) => { if (_open == this) _open = null; };
    }

    private void Add(System.DateTime atUtc, string text)
    {
        _list.Children.Add(new TextBlock
        {
            Text = atUtc.ToString("HHmm") + "Z",
            Foreground = new SolidColorBrush(Color.FromRgb(138, 147, 158)),
            FontSize = 11,
            Margin = new Thickness(0, _list.Children.Count == 0 ? 0 : 12, 0, 2)
        });
        _list.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13.5,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 214, 138))
        });
        _scroll.ScrollToEnd();
    }

    /// <summary>Show the messages, or add them to the end of the window that is already open.</summary>
    public static void Display(string callsign, IEnumerable<(System.DateTime At, string Text)> messages)
    {
        var w = _open;
        if (w == null)
        {
            // The callsign is used only when a new window is made; later calls keep the first
            // title.
            w = _open = new TelexPopup(callsign);
            foreach (var (at, text) in messages) w.Add(at, text);
            w.Show();
        }
        else
        {
            foreach (var (at, text) in messages) w.Add(at, text);
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            // Briefly above the simulator so the addition to the end of the window is noticed
            w.Topmost = false;
            w.Topmost = true;
        }
        // Plays on every call, whichever branch ran.
        Sounds.Play("TELEX", null);
    }
}

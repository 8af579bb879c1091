/*
 * Shows one reused borderless alert naming who is calling by SELCAL, in the top-right of the work
 * area, and plays a ring sound on each Ring call. The window is created on first use and
 * afterwards only hidden, either by a click or by a 30-second timer that each Ring restarts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelneRix.Ui;

/// <summary>
/// A small topmost alert in the top-right corner when someone calls for you
/// by SELCAL, with a ring tone: answer on the frequency with your callsign.
/// Click it to dismiss; it hides by itself after 30 seconds.
/// </summary>
public class SelcalPopup : Window
{
    private static SelcalPopup? _w;
    private readonly TextBlock _from;
    private readonly System.Windows.Threading.DispatcherTimer _close;

    private SelcalPopup()
    {
        // The popup lifetime; Ring stops and restarts the timer, so a repeat call gives a full 30
        // seconds again.
        _close = new() { Interval = TimeSpan.FromSeconds(30) };
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = new SolidColorBrush(Color.FromRgb(15, 18, 22));
        _from = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(215, 220, 226)), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
        var stack = new StackPanel { Margin = new Thickness(18, 12, 18, 14) };
        stack.Children.Add(new TextBlock { Text = "SELCAL CALL", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(242, 169, 59)) });
        stack.Children.Add(_from);
        stack.Children.Add(new TextBlock { Text = "Answer on the frequency with your callsign.", FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(138, 147, 158)) });
        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(242, 169, 59)),
            BorderThickness = new Thickness(2),
            Child = stack,
        };
        // Hides rather than closes, so the static instance stays usable for the next Ring.
        MouseLeftButtonDown += (_, _) => Hide();
        _close.Tick += (_, _) => { _close.Stop(); Hide(); };
    }

    public static void Ring(string from)
    {
        SelcalPopup w = _w ??= new SelcalPopup();
        w._from.Text = from ?? "";
        var wa = SystemParameters.WorkArea;
        // The window is shown before it is positioned so that ActualWidth reflects the caller
        // text; e.g. a work area right edge of 1920 and a width of 260 give Left 1630.
        if (!w.IsVisible) w.Show();
        w.Left = wa.Right - w.ActualWidth - 30;
        w.Top = wa.Top + 30;
        w.Topmost = false; w.Topmost = true;
        w._close.Stop();
        w._close.Start();
        // The sound plays on every Ring, even when the popup is already visible.
        Audio.Sounds.Play("RINGOPS", null);
    }
}

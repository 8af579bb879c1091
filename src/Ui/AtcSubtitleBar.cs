using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WelneRix.Core;
using WelneRix.Live;

namespace WelneRix.Ui;

/// <summary>
/// The controller's line as a caption bar near the bottom of the screen.
/// Shown only when ATC subtitles are enabled in Settings. It can be dragged;
/// once moved it stays where it was put.
/// </summary>
public class AtcSubtitleBar : Window
{
    /// <summary>
    /// One shared bar, created on the first line and then reused. It is only hidden, never closed.
    /// </summary>
    private static AtcSubtitleBar? _bar;
    private readonly TextBlock _text;
    private readonly System.Windows.Threading.DispatcherTimer _hide = new();
    private bool _moved;

    private AtcSubtitleBar()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        _text = new TextBlock { Foreground = Brushes.White, FontSize = 17, TextWrapping = TextWrapping.Wrap, MaxWidth = 900, TextAlignment = TextAlignment.Center };
        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 11, 15, 22)),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(16, 8, 16, 9),
            Child = _text,
        };
        Content = panel;
        // DragMove throws if the left button is no longer down, so the error is swallowed. Once
        // dragged, the bar is no longer re-centred.
        MouseLeftButtonDown += (_, _) => { try { DragMove(); _moved = true; } catch { } };
        _hide.Tick += (_, _) => { _hide.Stop(); Hide(); };
        // Each new line changes the size, so the bar re-centres until the user has dragged it.
        SizeChanged += (_, _) => Place();
    }

    private void Place()
    {
        if (_moved) return;
        var wa = SystemParameters.WorkArea;
        Left = wa.Left + (wa.Width - ActualWidth) / 2;
        Top = wa.Bottom - ActualHeight - 90;
    }

    /// <summary>Show a line when someone speaks.</summary>
    public static void Display(AtcLine l)
    {
        // Nothing is shown unless subtitles are on and the ATC client exists and is on.
        if (!Settings.Current.AtcSubtitles || l == null || AtcClient.Current?.On != true) return;
        var w = _bar ??= new AtcSubtitleBar();
        w._text.Inlines.Clear();
        w._text.Inlines.Add(new Run(l.From + ": ") { FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(
            l.Kind is "me" or "pilot_auto" ? Color.FromRgb(79, 209, 224) : Color.FromRgb(91, 214, 138)) });
        w._text.Inlines.Add(new Run(l.Text));
        if (!w.IsVisible) w.Show();
        // Re-assert topmost so the bar stays above the game.
        w.Topmost = false; w.Topmost = true;
        // Stopping first makes each new line get its full time.
        w._hide.Stop();
        // 3 s plus 1 s per 14 characters, kept between 4 and 14 s. 14 chars gives 4 s, 42 chars
        // gives 6 s, and 200 chars gives 14 s.
        w._hide.Interval = TimeSpan.FromSeconds(Math.Clamp(3 + l.Text.Length / 14.0, 4, 14));
        w._hide.Start();
    }
}

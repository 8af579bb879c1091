/*
 * Shows one cabin crew prompt as a small always-on-top window near the top-right of the work area
 * and reports the chosen option id through a callback. A static field holds the popup that is
 * open, so Display closes any earlier one before showing the next. Closing a prompt that has
 * options without clicking one reports "closed". A prompt with no options gets a plain OK button
 * and may close itself after enough quiet seconds from the crew voices.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Audio = WelneRix.Audio;

namespace WelneRix.Ui;

public class CrewPopup : Window
{
    /// <summary>
    /// The popup now shown. CloseOpen clears it, and so does a window's own Closed handler while
    /// this field still points at that window.
    /// </summary>
    private static CrewPopup? _open;
    private readonly DispatcherTimer _close = new();
    /// <summary>
    /// Set before Close when the outcome is already reported or must not be. The Closed handler
    /// then skips sending "closed".
    /// </summary>
    private bool _done;

    /// <summary>
    /// Maps option ids to button captions, and two ids share one caption. An id with no entry is
    /// shown as its raw text.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["yes"] = "Yes",
        ["notyet"] = "Not yet",
        ["ready"] = "Ready for boarding",
        ["tell7"] = "Tell the cabin crew",
        ["tell8"] = "Tell the cabin crew",
    };

    private static Brush B(byte r, byte g, byte b) =>
        new SolidColorBrush(Color.FromRgb(r, g, b));

    private CrewPopup(Audio.CrewPrompt p, Action<string> pressed)
    {
        Title = "Cabin crew - " + p.Voice;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        Topmost = true;                 // visible over the sim
        ShowActivated = false;          // don't steal focus from the sim
        ShowInTaskbar = true;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var wa = SystemParameters.WorkArea;
        // Sits 24 pixels in from the right and top edges. A 1920-wide work area, for example,
        // gives a left edge of 1920 - 400 - 24 = 1496.
        Left = wa.Right - Width - 24;
        Top = wa.Top + 24;
        Background = B(15, 18, 22);

        var stack = new StackPanel { Margin = new Thickness(16, 12, 16, 4) };
        stack.Children.Add(new TextBlock
        {
            Text = p.Voice.ToUpperInvariant() + "  ·  CABIN CREW",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = B(242, 169, 59),
        });
        stack.Children.Add(new TextBlock
        {
            Text = p.Title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = B(215, 220, 226),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "“" + p.Words + "”",
            FontSize = 13,
            FontStyle = FontStyles.Italic,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = B(170, 178, 188), // muted
        });
        if (p.GsxNote)
        {
            stack.Children.Add(new Border
            {
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(9, 6, 9, 6),
                CornerRadius = new CornerRadius(0),
                Background = B(20, 26, 33),
                BorderBrush = B(44, 50, 59),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "GSX boarding sync is on: “Yes” also requests boarding in GSX.",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = B(138, 147, 158),
                },
            });
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 10, 16, 14),
        };
        // Only the first button takes the GoldButton style, and only when the application defines
        // that resource.
        var gold = Application.Current?.TryFindResource("GoldButton") as Style;
        var first = true;
        foreach (var opt in p.Buttons)
        {
            var b = new Button
            {
                Content = Labels.TryGetValue(opt, out var l) ? l : opt,
                MinWidth = 90,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0),
            };
            if (first && gold is not null) b.Style = gold;
            first = false;
            var pick = opt;
            b.Click += (_, _) =>
            {
                // Marked done before closing, so the Closed handler does not also report "closed".
                // The callback runs after the window has closed.
                _done = true;
                Close();
                pressed(pick);
            };
            buttons.Children.Add(b);
        }
        if (p.Buttons.Length == 0)
        {
            var b = new Button { Content = "OK", MinWidth = 90, Padding = new Thickness(12, 4, 12, 4) };
            // Only dismisses the window, because a prompt without options has nothing to report.
            b.Click += (_, _) => Close();
            buttons.Children.Add(b);
        }

        var dock = new DockPanel();
        // The buttons are added first, so they keep the bottom edge and the text stack fills the
        // space above.
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(stack);
        Content = dock;

        Closed += (_, _) =>
        {
            _close.Stop();
            // A newer popup may already be in _open, so the field is cleared only while it still
            // refers to this window.
            if (ReferenceEquals(_open, this)) _open = null;
            if (!_done && p.Buttons.Length > 0) pressed("closed");
        };

        if (p.AutoCloseSec > 0 && p.Buttons.Length == 0)
        {
            _close.Interval = TimeSpan.FromSeconds(1);
            double quiet = 0;
            _close.Tick += (_, _) =>
            {
                // The count goes back to zero on every second a crew voice is playing. With
                // AutoCloseSec 5 and a voice that stops at second 3, the window closes at second
                // 8.
                quiet = Audio.CrewVoices.Playing ? 0 : quiet + 1;
                if (quiet >= p.AutoCloseSec) Close();
            };
            _close.Start();
        }
    }

    /// <summary>A prompt from the cabin; the captain's answer goes back to the cabin crew.</summary>
    public static void Show(Audio.CabinAudio cabin, Window owner, Audio.CrewPrompt p) =>
        Display(p, id => cabin.CrewButton(id));

    public static void Display(Audio.CrewPrompt p, Action<string> pressed)
    {
        // A popup replaced here is marked done, so it never reports "closed".
        CloseOpen();
        _open = new CrewPopup(p, pressed);
        _open.Show();
    }

    public static void CloseOpen()
    {
        var w = _open;
        _open = null;
        if (w is null) return;
        w._done = true;
        // Any exception from closing the old window is ignored, so Display still opens the new
        // one.
        try { w.Close(); } catch { }
    }
}

using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using WelneRix.Core;

namespace WelneRix.Ui;

/// <summary>
/// The startup screen: the logo on a white plate over the bar colour, fading out on its own after a couple of
/// seconds or on a click. A short intro sound is played with <see cref="System.Media.SoundPlayer"/> when the
/// WAV file is present.
/// </summary>
internal static class Splash
{
    /// <summary>
    /// The logo stays fully visible this long before the fade starts; the whole screen lasts 1.2 +
    /// 2.4 = 3.6 seconds unless clicked.
    /// </summary>
    private const double HoldSeconds = 1.2;
    private const double FadeSeconds = 2.4;

    /// <summary>December up to Twelfth Night: the snow and the Christmas intro setting.</summary>
    public static bool ChristmasSeason => DateTime.Now is var d && (d.Month == 12 || (d.Month == 1 && d.Day <= 6));

    // Kept in a static field so the player stays referenced while the sound plays.
    private static SoundPlayer? _player;

    public static void Show(Window owner)
    {
        // Any failure here is only logged, so a missing image or resource never stops startup.
        try
        {
            // Cover the owner window, or the whole work area when it is maximized.
            var area = owner.WindowState == WindowState.Maximized
                ? SystemParameters.WorkArea
                : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
            var logo = new Image
            {
                Source = new BitmapImage(new Uri(
                    "pack://application:,,,/WelneRix;component/Ui/Logos/SelvoDorSplash.png")),
                Width = 300,
                Height = 268,
                Stretch = Stretch.Uniform,
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            var plate = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(28),
                Padding = new Thickness(26),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = logo,
                Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.35 },
            };

            // Not activated and not focusable, so the owner keeps keyboard focus while the splash
            // covers it.
            var wnd = new Window
            {
                Owner = owner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                Background = owner.TryFindResource("Bar") as Brush
                             ?? new SolidColorBrush(Color.FromRgb(0x00, 0x23, 0x4F)),
                Left = area.Left,
                Top = area.Top,
                Width = area.Width,
                Height = area.Height,
            };
            wnd.Content = new Grid { Children = { plate } };
            // A click closes at once; the later Completed handler then calls Close again on the
            // already closed window.
            wnd.MouseDown += (_, _) => wnd.Close();

            // Started before Show so sound and logo appear together.
            PlaySound();
            wnd.Show();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(FadeSeconds))
            {
                BeginTime = TimeSpan.FromSeconds(HoldSeconds),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
            };
            fade.Completed += (_, _) => wnd.Close();
            wnd.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch (Exception e)
        {
            Log.Warn("Intro screen failed", e);
        }
    }

    private static void PlaySound()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Ui", "intro.wav");
            // A missing sound file is silent, not an error.
            if (!File.Exists(path)) return;
            _player = new SoundPlayer(path);
            _player.Play(); // fire and forget on a background thread; no Load() needed
        }
        catch (Exception e)
        {
            Log.Warn("Intro sound failed", e);
        }
    }
}

/// <summary>Snow falling over a canvas (the welcome page in the Christmas season).</summary>
internal sealed class Snow
{
    private readonly Canvas _canvas;
    private readonly Random _rnd = new();
    private readonly List<(System.Windows.Shapes.Ellipse Flake, double Speed, double Drift)> _flakes = new();
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(33) };

    public Snow(Canvas canvas)
    {
        _canvas = canvas;
        _tick.Tick += (_, _) => Step();
    }

    /// <summary>Starts or stops the snow; stopped, the canvas is cleared and hidden.</summary>
    public void Run(bool on)
    {
        if (on == _tick.IsEnabled) return;
        _canvas.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _canvas.Children.Clear();
        _flakes.Clear();
        if (!on) { _tick.Stop(); return; }
        // Laid out first, so the flakes spread over the canvas's real size rather than 0 x 0.
        _canvas.UpdateLayout();
        for (int i = 0; i < 80; i++)
        {
            double size = 2 + _rnd.NextDouble() * 4;
            var flake = new System.Windows.Shapes.Ellipse { Width = size, Height = size, Fill = Brushes.White, Opacity = 0.4 + _rnd.NextDouble() * 0.5, IsHitTestVisible = false };
            Canvas.SetLeft(flake, _rnd.NextDouble() * Math.Max(1, _canvas.ActualWidth));
            Canvas.SetTop(flake, _rnd.NextDouble() * Math.Max(1, _canvas.ActualHeight));
            _canvas.Children.Add(flake);
            _flakes.Add((flake, 0.5 + size / 3, _rnd.NextDouble() - 0.5));
        }
        _tick.Start();
    }

    private void Step()
    {
        double w = Math.Max(1, _canvas.ActualWidth), h = _canvas.ActualHeight;
        foreach (var (flake, speed, drift) in _flakes)
        {
            double top = Canvas.GetTop(flake) + speed, left = Canvas.GetLeft(flake) + drift;
            // A flake that falls off the bottom starts again at the top.
            if (top > h) { top = -flake.Height; left = _rnd.NextDouble() * w; }
            Canvas.SetTop(flake, top);
            Canvas.SetLeft(flake, (left + w) % w);
        }
    }
}

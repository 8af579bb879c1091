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

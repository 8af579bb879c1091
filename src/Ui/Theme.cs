using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WelneRix.Ui;

/// <summary>The theme's brushes (Ui/Theme.xaml) for code.</summary>
public static class Theme
{
    /// <summary>
    /// Looked up on every call, never kept: <see cref="AirlineThemes.Apply"/> swaps the palette
    /// brushes in the application's resources at run time.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
}

/// <summary>Upper-cases a string (button captions); anything else passes through.</summary>
public class UpperConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string s ? s.ToUpperInvariant() : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
}

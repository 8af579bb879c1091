using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private static readonly Random LoadRng = new();

    /// <summary>
    /// Appends a wrapping 13-point TextBlock in the given style to the end of the host panel's
    /// children.
    /// </summary>
    private void AddDimText(string text, Panel host, Style dim) { host.Children.Add(new TextBlock { Text = text, Style = dim, FontSize = 13, TextWrapping = TextWrapping.Wrap }); }

    /// <summary>
    /// Gives 0 for a null node or one GetValue&lt;double&gt; cannot convert, such as a string, so a
    /// missing or unreadable value reads the same as a real 0.
    /// </summary>
    internal static double ReadDouble(JsonNode? n)
    {
        try { return n != null ? n.GetValue<double>() : 0; }
        catch { return 0; }
    }
}

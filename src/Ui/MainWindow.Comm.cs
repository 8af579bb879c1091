using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelneRix.Core;
using WelneRix.Flight;

namespace WelneRix.Ui;

// The Comm page's inbox: the pilot's messages, asked for the way the crew state is; during a
// flight, the flight's own messages also pop up as telex.
public partial class MainWindow
{
    private const int MessagePollSeconds = 15;

    private readonly DispatcherTimer _msgTimer = new() { Interval = TimeSpan.FromSeconds(MessagePollSeconds) };
    private bool _msgPolling;
    private DateTime _msgPausedUntil = DateTime.MinValue;

    private void InitComm()
    {
        Inbox.Changed += UpdateInboxBadge;
        _msgTimer.Tick += async (_, _) => await PollMessages();
        _msgTimer.Start();
    }

    /// <summary>Opens the signed-in pilot's own stored log; false while nobody is signed in.</summary>
    private bool InboxOpen()
    {
        if (!Api.SignedIn || _pilot?.Username is not { } user) return false;
        if (Inbox.User != user) Inbox.Open(user);
        return true;
    }

    private async Task PollMessages()
    {
        // _msgPolling stops a slow request from overlapping the next tick.
        if (_msgPolling || DateTime.UtcNow < _msgPausedUntil || !InboxOpen()) return;
        _msgPolling = true;
        try
        {
            FlightSession s = FlightSession.Active;
            var added = await Inbox.FetchAsync();
            // Compared again after the await: the flight may have ended meanwhile.
            if (s != null && s == FlightSession.Active && Inbox.Telex(s) is { Count: > 0 } telex)
                TelexPopup.Display(s.Route.Callsign, telex.Select(m => (m.At, m.Text)));
            if (added.Count > 0 && CommView.Visibility == Visibility.Visible) RenderInbox();
        }
        catch (ApiException ex) when (ex.Status is 404 or 405) { _msgPausedUntil = DateTime.UtcNow.AddMinutes(10); } // too old or gone, stop asking for a while
        catch (ApiException) { /* transient */ }
        catch (Exception ex) { Log.Warn("Message check failed", ex); }
        finally { _msgPolling = false; }
    }

    /// <summary>The stored log, newest first; unread messages stand out until the next render.</summary>
    private void RenderInbox()
    {
        InboxPanel.Children.Clear();
        if (!InboxOpen() || Inbox.Messages.Count == 0)
        {
            InboxPanel.Children.Add(new TextBlock { Text = "No messages yet.", Style = (Style)FindResource("Dim") });
            return;
        }
        foreach (var m in Inbox.Messages.OrderByDescending(m => m.Id))
        {
            var head = new TextBlock
            {
                Text = m.From + Named(m.FromName) + "  ·  " + m.At.ToLocalTime().ToString("d MMM HH:mm"),
                Style = (Style)FindResource("Dim"), FontSize = 12,
            };
            if (!m.Read) { head.Foreground = (Brush)FindResource("Gold"); head.FontWeight = FontWeights.Bold; }
            var row = new StackPanel();
            row.Children.Add(head);
            row.Children.Add(new TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            InboxPanel.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 8), Child = row });
        }
    }

    /// <summary>The unread count on the Comm menu button.</summary>
    private void UpdateInboxBadge()
    {
        int n = InboxOpen() ? Inbox.Unread : 0;
        CommBadgeText.Text = n.ToString();
        CommBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void InboxRead_Click(object sender, RoutedEventArgs e)
    {
        Inbox.MarkAllRead();
        RenderInbox();
    }
}

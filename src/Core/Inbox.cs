using System.IO;
using System.Text.Json;
using WelneRix.Flight;

namespace WelneRix.Core;

/// <summary>
/// The pilot's messages with their read state: a log kept under AppDataDir, one file per pilot
/// signed in here, filled from SelvoDor with the messages after the last one stored.
/// </summary>
public static class Inbox
{
    private static List<InboxMessage> _all = new();

    /// <summary>The pilot whose log is open; null before the first Open.</summary>
    public static string? User { get; private set; }
    public static IReadOnlyList<InboxMessage> Messages => _all;
    public static int Unread => _all.Count(m => !m.Read);
    /// <summary>The highest id stored; SelvoDor is asked for the messages after it.</summary>
    public static int LastId => _all.Count == 0 ? 0 : _all.Max(m => m.Id);
    /// <summary>Raised after the stored log changes (messages arrived or were read).</summary>
    public static event Action? Changed;

    private static string FileOf(string user) => Path.Combine(Log.AppDataDir, $"inbox-{user}.json");

    /// <summary>Reads this pilot's stored log; an unreadable one starts empty.</summary>
    public static void Open(string user)
    {
        User = user;
        try { _all = File.Exists(FileOf(user)) ? JsonSerializer.Deserialize<List<InboxMessage>>(File.ReadAllText(FileOf(user)), Api.Json) ?? new() : new(); }
        catch (Exception ex) { Log.Warn("Inbox unreadable - starting a new one", ex); _all = new(); }
    }

    /// <summary>Fetches and stores the messages after the last one stored; the new ones.</summary>
    public static async Task<List<InboxMessage>> FetchAsync()
    {
        var got = await Api.MessagesAsync(LastId);
        if (got.Count == 0) return got;
        _all.AddRange(got);
        Save();
        return got;
    }

    /// <summary>The flight's messages not offered yet, oldest first, for the telex popup; the
    /// highest is remembered on the flight, so they are offered once, across restarts too.</summary>
    public static List<InboxMessage> Telex(FlightSession s)
    {
        var list = _all.Where(m => m.FlightId == s.FlightId && m.Id > s.LastMessageId).OrderBy(m => m.Id).ToList();
        if (list.Count > 0) s.MessagesSeen(list[^1].Id);
        return list;
    }

    public static void MarkAllRead()
    {
        if (Unread == 0) return;
        foreach (var m in _all) m.Read = true;
        Save();
    }

    private static void Save()
    {
        if (User is null) return;
        try
        {
            Directory.CreateDirectory(Log.AppDataDir);
            File.WriteAllText(FileOf(User), JsonSerializer.Serialize(_all, Api.Json));
        }
        catch (Exception ex) { Log.Warn("Couldn't save the inbox", ex); }
        Changed?.Invoke();
    }
}

/// <summary>One message: from another pilot, or to the pilot's flight (FlightId set), as SelvoDor sends it.</summary>
public class InboxMessage
{
    public int Id { get; set; }
    public string From { get; set; } = "";
    public string? FromName { get; set; }
    public string Text { get; set; } = "";
    public DateTime At { get; set; }
    public int? FlightId { get; set; }
    public bool Read { get; set; }
}

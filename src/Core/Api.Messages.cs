namespace WelneRix.Core;

// Messages between pilots, and from the airline to a flight.
public static partial class Api
{
    /// <summary>The pilot's messages with an id above since, oldest first.</summary>
    public static async Task<List<InboxMessage>> MessagesAsync(int since) =>
        As<List<InboxMessage>>((await Get("messages?" + Q(("since", since))))?["messages"]) ?? new();

    /// <summary>Sends a message to another pilot, by callsign (whoever flies it) or username.</summary>
    public static Task SendMessageAsync(string to, string text) => Post("messages", new { to, text });
}

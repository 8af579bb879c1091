/*
 * Buffers log lines in memory and appends them to one file per local day under the app data
 * folder, masking secrets in every line first. Write redacts a line and buffers it under one lock,
 * and Flush empties the buffer to disk under that same lock. Crash reuses both Redact and Flush.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace WelneRix.Core;

/// <summary>The app's log: one file a day (acars-yyyy-MM-dd.log) under LogDir, credentials redacted.</summary>
public static class Log
{
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "WelneRix");
    public static string LogDir => Path.Combine(AppDataDir, "logs");

    private static readonly object Gate = new();
    private static readonly StringBuilder Pending = new();

    // A PIN in JSON, a bearer token and a SimBrief user id never reach a file.
    private static readonly Regex Secrets = new(
        "(\"pin\"\\s*:\\s*\")[^\"]*(\")|(Bearer\\s+)[^\\s\"',]+|(userid=)\\d+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// For example, "pin": "1234" becomes "pin": "***", Bearer abc.def becomes Bearer ***, and
    /// userid=42 becomes userid=***. Which of groups 1, 3 or 4 succeeded tells which alternative
    /// matched.
    /// </summary>
    public static string Redact(string text) => Secrets.Replace(text, m =>
        m.Groups[1].Success ? m.Groups[1].Value + "***" + m.Groups[2].Value
        : m.Groups[3].Success ? m.Groups[3].Value + "***" : m.Groups[4].Value + "***");

    public static void Init()
    {
        try { Directory.CreateDirectory(LogDir); } catch { }
    }

    public static void Info(string msg) => Write("INFO", msg, null);
    public static void Warn(string msg, Exception? ex = null) => Write("WARN", msg, ex);
    public static void Error(string msg, Exception? ex = null) => Write("ERROR", msg, ex);

    private static void Write(string level, string msg, Exception? ex)
    {
        var line = Redact($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}{(ex == null ? "" : Environment.NewLine + ex)}");
        lock (Gate)
        {
            Pending.AppendLine(line);
            // Warnings and errors are written at once; info lines in small batches.
            if (level != "INFO" || Pending.Length > 4096) Flush();
        }
    }

    public static void Flush()
    {
        lock (Gate)
        {
            if (Pending.Length == 0) return;
            try
            {
                Directory.CreateDirectory(LogDir);
                // The file is chosen by the local date at flush time, so all buffered lines go to
                // that day's file. If writing fails, Pending is kept and is written on the next
                // flush.
                File.AppendAllText(Path.Combine(LogDir, $"acars-{DateTime.Now:yyyy-MM-dd}.log"), Pending.ToString());
                Pending.Clear();
            }
            catch { }
        }
    }
}

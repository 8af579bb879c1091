namespace WelneRix.Core;

/// <summary>Runs a background loop under supervision - a crash inside it restarts the loop after a growing pause instead of the ACARS silently losing that feature until it's relaunched. A loop stops for good if it crashes 10 times within 15 minutes or when its work reports the failure as permanent.</summary>
public static class Supervisor
{
    public static void Run(string name, Action<CancellationToken> body, CancellationToken ct,
                           Action<Exception>? afterCrash = null, Func<Exception, bool>? isPermanent = null)
    {
        var t = new Thread(() =>
        {
            var crashes = new List<DateTime>();
            int pauseSec = 5;
            while (!ct.IsCancellationRequested)
            {
                var startedUtc = DateTime.UtcNow;
                try { body(ct); break; }                         // body returned on its own - stopped cleanly
                catch (Exception ex)
                {
                    // A throw during cancellation counts as shutdown, not a crash.
                    if (ct.IsCancellationRequested) break;
                    // Callback exceptions are swallowed so they can't end this thread. afterCrash
                    // runs even when the crash is permanent.
                    var permanent = false; try { permanent = isPermanent?.Invoke(ex) == true; } catch { }
                    try { afterCrash?.Invoke(ex); } catch { }
                    if (permanent) { Log.Warn($"{name} stopped: " + ex.Message, ex); break; }
                    if ((DateTime.UtcNow - startedUtc).TotalMinutes >= 5) pauseSec = 5;   // ran fine for a while - don't hold the old long pause against a later hiccup
                    crashes.Add(DateTime.UtcNow);
                    // Sliding window: only crashes from the last 15 minutes count toward the limit
                    // of 10.
                    crashes.RemoveAll(c => (DateTime.UtcNow - c).TotalMinutes > 15);
                    if (crashes.Count >= 10)
                    {
                        Log.Warn($"{name} crashed 10 times in 15 minutes - not restarting it again until SelvoDor ACARS is restarted", ex);
                        break;
                    }
                    Log.Warn($"{name} crashed - restarting it in {pauseSec} s", ex);
                    // Cancellation wakes this wait early, and the loop check then exits.
                    ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(pauseSec));
                    // Pauses go 5, 10, 20, 40, 80 and then stay at 120 s.
                    pauseSec = Math.Min(pauseSec * 2, 120);
                }
            }
        }) { IsBackground = true, Name = name };
        t.Start();
    }
}

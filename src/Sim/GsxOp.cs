namespace WelneRix.Sim;

/// <summary>The state of a GSX service (boarding, deboarding, departure) as GSX publishes it in
/// its L:vars; GsxState carries them as ints.</summary>
public enum GsxOp
{
    Available = 1,
    NotAvailable = 2,
    Bypassed = 3,
    Requested = 4,
    Performing = 5,
    Completed = 6,
}

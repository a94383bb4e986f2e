namespace SoldeZo.Core;

/// The injected clock, so nothing here touches UnityEngine.
/// [Milliseconds] is the monotonic clock every deadline is measured on; [UtcNow] is
/// wall time, stamped on each toast record.
internal sealed record ToastClock(Func<long> Milliseconds, Func<DateTime> UtcNow);

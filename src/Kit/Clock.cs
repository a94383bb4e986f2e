using System.Diagnostics;

namespace SoldeZo.Kit;

/// <summary>Seconds from a steady clock, only ever read as how long has passed since another reading.</summary>
public static class Clock
{
    /// <summary>The current time in seconds, meaningful only against another reading.</summary>
    public static double Now => Stopwatch.GetTimestamp() / TicksPerSecond;

    /// <summary>How many timestamp ticks make one second.</summary>
    private static readonly double TicksPerSecond = Stopwatch.Frequency;
}

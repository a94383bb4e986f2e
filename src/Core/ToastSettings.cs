/*
 * Holds how toasts are placed, how long they last and how many show at once. It maps an unknown
 * position to the default and turns a requested duration into clamped milliseconds.
 */
namespace SoldeZo.Core;

/// The default presentation of toasts: where they appear, and how long they stay.
internal sealed record ToastSettings(ToastPosition Position, double DefaultSeconds, int MaxVisible, bool IsEnabled)
{
    /// Where toasts go when the configured position is not a known one.
    public const ToastPosition DefaultPosition = ToastPosition.Hud;

    public const double FallbackSeconds = 7.0;
    public const double MinSeconds = 1.0;
    public const double MaxSeconds = 120.0;

    /// The most toasts ever visible at once, whatever [MaxVisible] asks (see [ToastBoard]).
    public const int MaxMaxVisible = 4;

    /// [position] if it is one named here, or [DefaultPosition] for a value outside every
    /// one of them, such as one a later version might name.
    public static ToastPosition KnownPosition(ToastPosition position) =>
        Enum.IsDefined(position) ? position : DefaultPosition;

    /// How long a toast lasts: the requested seconds if any (clamped), else the default.
    public int Milliseconds(double? requested)
    {
        // A missing or non-finite request falls back to DefaultSeconds, and a non-finite default
        // falls back in turn to FallbackSeconds.
        double seconds = requested is double value && double.IsFinite(value) ? value : DefaultSeconds;
        if (!double.IsFinite(seconds))
        {
            seconds = FallbackSeconds;
        }

        // Example: 0.25 s becomes 1000 ms, 300 s becomes 120000 ms, and NaN with a default of 5
        // gives 5000 ms.
        return (int)Math.Round(Math.Clamp(seconds, MinSeconds, MaxSeconds) * 1000);
    }
}

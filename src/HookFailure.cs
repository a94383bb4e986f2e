using System;

namespace SoldeZo;

/// <summary>
/// The one place that knows a hook-failure line is a hook-failure line, so a caller that shows failure apart from ordinary lines does not have to repeat the literal words.
/// </summary>
public static class HookFailure
{
    /// <summary>
    /// The words every such line begins with.
    /// </summary>
    public const string Prefix = "could not hook";

    /// <summary>
    /// Whether a line is the failure to place a hook.
    /// </summary>
    public static bool Is(string message) => message.StartsWith(Prefix, StringComparison.Ordinal);
}

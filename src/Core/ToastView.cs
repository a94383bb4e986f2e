namespace SoldeZo.Core;

/// <summary>
/// Fully-resolved snapshot of one toast. The page rebuilds from these rather than keeping parallel state.
/// </summary>
internal sealed record ToastView(
    ToastId Id,
    ToastContent Content,
    int Count,
    int Milliseconds,
    bool HasClick);

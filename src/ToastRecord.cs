/*
 * Immutable notification data: ToastItem is one labelled entry with an optional icon and count,
 * and ToastRecord is one raised notification with all its fields.
 */
namespace SoldeZo;

public sealed record ToastItem(string Label)
{
    public const int Max = 12;
    public string Icon { get; init; } = "";
    public int Count { get; init; }
}

public sealed record ToastRecord(
    ToastId Id,
    string Source,
    string Title,
    string Body,
    ToastKind Kind,
    string Icon,
    DateTime RaisedAtUtc,
    bool HasClickAction,
    int Count,
    bool IsMerge);

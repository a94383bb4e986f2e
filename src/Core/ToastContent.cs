/*
 * Holds a toast's displayed text, kind and icon as an immutable record, plus an optional list of
 * detail items. ToastItems.From filters, caps and normalizes that list. Its equality compares
 * items in order, so two contents whose lists hold equal items compare equal as records.
 */
namespace SoldeZo.Core;

/// <summary>
/// Immutable snapshot of a toast's displayed content.
/// </summary>
internal sealed record ToastContent(
    string Source,
    string Title,
    string Body,
    ToastKind Kind,
    string Icon)
{
    /// <summary>
    /// Structured body detail.
    /// </summary>
    public ToastItems Items { get; init; } = ToastItems.None;
}

/// <summary>
/// Side-channel detail alongside <see cref="ToastContent.Body"/>: up to twelve labelled items.
/// </summary>
internal sealed class ToastItems : IEquatable<ToastItems>
{
    public static readonly ToastItems None = new([]);

    private ToastItems(IReadOnlyList<ToastItem> list)
    {
        List = list;
    }

    public IReadOnlyList<ToastItem> List { get; }

    public static ToastItems From(IReadOnlyList<ToastItem>? items)
    {
        if (items is null || items.Count == 0)
        {
            return None;
        }

        // Drops null items and items with no label, keeps the first twelve that remain, turns an
        // empty icon into null and raises negative counts to zero; for example, 15 valid items
        // give 12, and if none survive, the shared None is returned.
        List<ToastItem> clamped =
        [
            .. items.Where(item => item is not null && !string.IsNullOrEmpty(item.Label)).Take(ToastItem.Max)
            .Select(item => item with { Icon = string.IsNullOrEmpty(item.Icon) ? null : item.Icon, Count = Math.Max(0, item.Count) })
        ];

        return clamped.Count == 0
            ? None
            : new(clamped);
    }


    public bool Equals(ToastItems? other) =>
        other is not null &&
        List.SequenceEqual(other.List);

    public override bool Equals(object? obj) =>
        Equals(obj as ToastItems);

    public override int GetHashCode()
    {
        var hasher = new HashCode();
        foreach (var item in List)
        {
            hasher.Add(item);
        }

        return hasher.ToHashCode();
    }
}

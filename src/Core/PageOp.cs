/*
 * Defines the closed set of toast page operations as nested records, and a pass that thins a batch
 * before it is applied.
 */
namespace SoldeZo.Core;

/// <summary>
/// Operations applied to the toast page, carried as <see cref="PageOp" /> values.
/// </summary>
internal abstract record PageOp
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records.
    /// </summary>
    private PageOp()
    {
    }

    /// <summary>
    /// Keeps only the last <see cref="Merge" /> for each id; earlier ones for the same id are dropped.
    /// </summary>
    public static IReadOnlyList<PageOp> Coalesce(IReadOnlyList<PageOp> ops)
    {
        if (ops.Count == 0)
        {
            return [];
        }

        Dictionary<ToastId, int> lastMergeAt = [];
        for (var i = 0; i < ops.Count; i++)
        {
            if (ops[i] is Merge m)
            {
                lastMergeAt[m.Toast.Id] = i;
            }
        }

        // Keeps every non-Merge operation and only the final Merge for each id, in the original
        // order; for example, Merge A, Show B, Merge A becomes Show B, Merge A.
        return ops
          .Where((op, i) => op is not Merge m || lastMergeAt[m.Toast.Id] == i)
          .ToList();
    }

    public sealed record Place(ToastPosition Position) : PageOp;
    public sealed record Show(ToastView Toast) : PageOp;
    public sealed record Merge(ToastView Toast) : PageOp;
    public sealed record Replace(ToastId OldId, ToastView Toast) : PageOp;

    public sealed record Remove(ToastId Id) : PageOp;
}

/*
 * Immutable records for each kind of claim, each carrying a Guid string, with value equality from
 * the record type; ClaimSet bundles the lists of all five kinds.
 */
namespace SoldeZo;

using System;
using System.Collections.Generic;

public sealed record RowClaim(string Guid, string Table, string Row);

public sealed record FieldClaim(string Guid, string Table, string Row, string Field, string Value, long Order);

public sealed record HookClaim(string Guid, string Method);

public sealed record BytesClaim(string Guid, string Method, int Offset, int Length);

public sealed record EntryClaim(string Guid, string Table, string Row, string Field, IReadOnlyList<string> Entries, long Order);

public sealed record ClaimSet(
    IReadOnlyList<RowClaim> Rows,
    IReadOnlyList<FieldClaim> Fields,
    IReadOnlyList<HookClaim> Hooks,
    IReadOnlyList<BytesClaim> Bytes,
    IReadOnlyList<EntryClaim> Entries)
{
    /// <summary>
    /// This four-list overload passes Array.Empty for the entry claims, so Entries is an empty list
    /// rather than null.
    /// </summary>
    public ClaimSet(
        IReadOnlyList<RowClaim> rows,
        IReadOnlyList<FieldClaim> fields,
        IReadOnlyList<HookClaim> hooks,
        IReadOnlyList<BytesClaim> bytes)
        : this(rows, fields, hooks, bytes, Array.Empty<EntryClaim>())
    {
    }
}

/*
 * Keeps a per-mod record of changes to game data: table rows, field writes, list additions, method
 * hooks and patched byte ranges. Every change and every snapshot takes the same lock, so calls
 * from several threads never see a half-applied update. Field writes and list additions are
 * stamped from one rising counter, so the snapshot lists them in the order they were last made.
 * Rows, hooks and byte ranges are sorted by ordinal text instead. A repeated call with the same
 * key replaces the earlier claim rather than adding a second one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeZo;

internal sealed class ClaimBook
{
	private readonly object _gate = new();
	private readonly HashSet<RowClaim> _rows = new();
	private readonly Dictionary<(string Guid, string Table, string Row, string Field), FieldClaim> _fields = new();
	private readonly HashSet<HookClaim> _hooks = new();
	private readonly Dictionary<(string Guid, string Method, int Offset), BytesClaim> _bytes = new();
	private readonly Dictionary<(string Guid, string Table, string Row, string Field), EntryClaim> _entries = new();
	/// <summary>
	/// Shared by field writes and list additions, and only incremented under the lock. Example: a
	/// write to key A, an addition to key B, then another write to A leaves A at 3 and B at 2, so A
	/// comes after B in the snapshot.
	/// </summary>
	private long _order;

	public void AddRows(string guid, string table, IReadOnlyList<string> rows)
	{
		lock (_gate)
		{
			// Adding the same row twice keeps one claim, as far as RowClaim equality treats them
			// as equal.
			foreach (var row in rows) _rows.Add(new RowClaim(guid, table, row));
		}
	}

	public void RemoveRows(string guid, string table, IReadOnlyList<string> rows)
	{
		lock (_gate)
		{
			// Removing a row that was never added does nothing.
			foreach (var row in rows) _rows.Remove(new RowClaim(guid, table, row));
		}
	}

	public void Write(string guid, string table, string row, string field, string value)
	{
		// Writing the same key again replaces the value and takes a new order number, which moves
		// the claim to the end of the snapshot.
		lock (_gate) _fields[(guid, table, row, field)] = new FieldClaim(guid, table, row, field, value, ++_order);
	}

	public void PutBack(string guid, string table, string row, string field)
	{
		lock (_gate) _fields.Remove((guid, table, row, field));
	}

	public void AddTo(string guid, string table, string row, string field, IReadOnlyList<string> entries)
	{
		lock (_gate)
		{
			// An empty list clears the claim, just as TakeOut does, instead of storing an empty
			// addition.
			if (entries.Count == 0) _entries.Remove((guid, table, row, field));
			else _entries[(guid, table, row, field)] = new EntryClaim(guid, table, row, field, entries, ++_order);
		}
	}

	public void TakeOut(string guid, string table, string row, string field)
	{
		lock (_gate) _entries.Remove((guid, table, row, field));
	}

	public void Hook(string guid, string method) { lock (_gate) _hooks.Add(new HookClaim(guid, method)); }
	public void Unhook(string guid, string method) { lock (_gate) _hooks.Remove(new HookClaim(guid, method)); }
	public void ChangeBytes(string guid, string method, int offset, int length)
	{
		// The key holds the offset but not the length. A second change at the same offset replaces
		// the length, while ranges at different offsets are kept apart even if they overlap.
		lock (_gate) _bytes[(guid, method, offset)] = new BytesClaim(guid, method, offset, length);
	}
	public void RestoreBytes(string guid, string method, int offset)
	{
		lock (_gate) _bytes.Remove((guid, method, offset));
	}
	public ClaimSet All()
	{
		lock (_gate)
		{
			// Hash sets have no stable order, so every list is sorted to give the same report for
			// the same claims.
			var rows = _rows.OrderBy(claim => claim.Guid, StringComparer.Ordinal).ThenBy(claim => claim.Table, StringComparer.Ordinal)
				.ThenBy(claim => claim.Row, StringComparer.Ordinal).ToList();
			var fields = _fields.Values.OrderBy(claim => claim.Order).ToList();
			var hooks = _hooks.OrderBy(claim => claim.Method, StringComparer.Ordinal).ThenBy(claim => claim.Guid, StringComparer.Ordinal).ToList();
			var bytes = _bytes.Values.OrderBy(claim => claim.Method, StringComparer.Ordinal).ThenBy(claim => claim.Offset)
				.ThenBy(claim => claim.Guid, StringComparer.Ordinal).ToList();
			var entries = _entries.Values.OrderBy(claim => claim.Order).ToList();
			// ToList builds each list inside the lock, so calls made after this one do not change
			// the returned lists.
			return new ClaimSet(rows, fields, hooks, bytes, entries);
		}
	}
}

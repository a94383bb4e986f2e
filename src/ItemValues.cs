/*
 * Converts between comma-separated text and lists of item ids or id:count pairs. Parsing silently
 * skips malformed entries and keeps only the first entry for each id. Formatting drops negative
 * ids, counts below 1 and repeated ids, so its output parses back to the same list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SoldeZo;

public readonly record struct ItemCount(int Id, int Count);

public static class ItemValues
{
	public static IReadOnlyList<int> ParseList(string? text)
	{
		var ids = new List<int>();
		foreach (var entry in Entries(text))
		{
			// The first occurrence keeps its position: "3, 1, 3, x" gives [3, 1].
			if (IdOf(entry) is { } id && !ids.Contains(id)) ids.Add(id);
		}
		return ids;
	}

	public static IReadOnlyList<ItemCount> ParseCounts(string? text)
	{
		var counts = new List<ItemCount>();
		foreach (var entry in Entries(text))
		{
			var parts = entry.Split(':');
			// The entry needs exactly one colon: "4:2:1" and "4:" are skipped.
			if (parts.Length != 2 || IdOf(parts[0].Trim()) is not { } id || IdOf(parts[1].Trim()) is not { } count) continue;
			// A count of 0 is skipped, and the first entry for an id wins: "7:2,7:5" gives only
			// (7, 2).
			if (count > 0 && counts.All(item => item.Id != id)) counts.Add(new ItemCount(id, count));
		}
		return counts;
	}

	public static string FormatList(IEnumerable<int> ids)
	{
		if (ids is null) throw new ArgumentNullException(nameof(ids));
		return string.Join(",", ids.Where(id => id >= 0).Distinct().Select(Text));
	}

	public static string FormatCounts(IEnumerable<ItemCount> counts)
	{
		if (counts is null) throw new ArgumentNullException(nameof(counts));
		var cleaned = new List<ItemCount>();
		foreach (var item in counts.Where(item => item.Id >= 0 && item.Count > 0))
		{
			if (cleaned.All(other => other.Id != item.Id)) cleaned.Add(item);
		}
		return string.Join(",", cleaned.Select(item => Text(item.Id) + ":" + Text(item.Count)));
	}

	private static IEnumerable<string> Entries(string? text)
	{
		// Null text gives no entries, and blanks between commas are skipped.
		return (text ?? "").Split(',').Select(entry => entry.Trim()).Where(entry => entry.Length > 0);
	}

	private static int? IdOf(string text)
	{
		// The digit check rejects signs, inner spaces and non-ASCII digits. TryParse then rejects
		// overflow, so "99999999999" gives null, while "007" gives 7.
		return text.Length > 0 && text.All(c => c is >= '0' and <= '9') && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
	}

	private static string Text(int number) => number.ToString(CultureInfo.InvariantCulture);
}

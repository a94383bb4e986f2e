/*
 * Entry point that mods call to record and undo their changes. It checks the arguments and turns
 * them into keys, then forwards them to one shared ClaimBook. Names must not be blank, and row ids
 * and values are turned into invariant-culture text, so the same value gives the same key whatever
 * the current culture. Each recording call has an undo partner that takes the same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SoldeZo;

public static class Claims
{
	/// <summary>
	/// One book for the whole process. Every mod writes into it and All reads from it.
	/// </summary>
	internal static readonly ClaimBook Book = new();

	public static void AddedRows<T>(string guid, string table, IEnumerable<T> rows)
	{
		Book.AddRows(Named(guid), Named(table), Texts(rows));
	}

	public static void RemovedRows<T>(string guid, string table, IEnumerable<T> rows)
	{
		Book.RemoveRows(Named(guid), Named(table), Texts(rows));
	}

	public static void Wrote(string guid, string table, object row, string field, object? value)
	{
		// The row is checked for null before Text runs, because Text would otherwise record it as
		// the string "null".
		Book.Write(Named(guid), Named(table), Text(row ?? throw new ArgumentNullException(nameof(row))), Named(field), Text(value));
	}

	public static void PutBack(string guid, string table, object row, string field)
	{
		Book.PutBack(Named(guid), Named(table), Text(row ?? throw new ArgumentNullException(nameof(row))), Named(field));
	}

	public static void AddedTo<T>(string guid, string table, object row, string field, IEnumerable<T> entries)
	{
		Book.AddTo(Named(guid), Named(table), Text(row ?? throw new ArgumentNullException(nameof(row))), Named(field), Entries(entries));
	}

	public static void TookOut(string guid, string table, object row, string field)
	{
		Book.TakeOut(Named(guid), Named(table), Text(row ?? throw new ArgumentNullException(nameof(row))), Named(field));
	}

	public static void Hooked(string guid, Type type, string method) { Book.Hook(Named(guid), MethodName(type, method)); }
	public static void Unhooked(string guid, Type type, string method) { Book.Unhook(Named(guid), MethodName(type, method)); }
	public static void ChangedBytes(string guid, Type type, string method, int offset, int length)
	{
		// An offset of 0 is allowed, but the length must be at least 1.
		if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
		if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
		Book.ChangeBytes(Named(guid), MethodName(type, method), offset, length);
	}
	public static void RestoredBytes(string guid, Type type, string method, int offset)
	{
		Book.RestoreBytes(Named(guid), MethodName(type, method), offset);
	}
	public static ClaimSet All() => Book.All();
	/// <summary>
	/// Only the type's short Name is used, without its namespace. Example: a type named Player with
	/// method "Update" gives "Player.Update".
	/// </summary>
	public static string MethodName(Type type, string method) => $"{(type ?? throw new ArgumentNullException(nameof(type))).Name}.{Named(method)}";
	/// <summary>
	/// Throws for null, empty or whitespace-only text. Other text is returned untrimmed, so " a"
	/// and "a" are different keys.
	/// </summary>
	private static string Named(string text) => string.IsNullOrWhiteSpace(text) ? throw new ArgumentException("needs a name, not blank text") : text;
	private static IReadOnlyList<string> Texts<T>(IEnumerable<T> rows)
	{
		return (rows ?? throw new ArgumentNullException(nameof(rows))).Select(row =>
		{
			// Ids are compared after formatting, so with T as object the rows 5 and "5" both
			// become "5" and are kept once.
			return row is null ? throw new ArgumentException("a row id is null") : Text(row);
		}).Distinct(StringComparer.Ordinal).ToList();
	}
	private static IReadOnlyList<string> Entries<T>(IEnumerable<T> entries)
	{
		// Unlike row ids, entries keep their order and duplicates, and a null entry becomes
		// "null".
		return (entries ?? throw new ArgumentNullException(nameof(entries))).Select(entry => Text(entry)).ToList();
	}
	/// <summary>
	/// Under the invariant culture, 1.5 becomes "1.5" whatever the current culture. A null result
	/// from Convert becomes "".
	/// </summary>
	private static string Text(object? value) => value is null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}

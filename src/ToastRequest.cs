/*
 * Notification a mod asks to show. ToastId wraps a number where zero, the default value, means
 * none. ToastRequest needs a source and a title, and its other settings are optional and set once.
 */
using System;
using System.Collections.Generic;

namespace SoldeZo;

public readonly record struct ToastId(long Value)
{
	public static readonly ToastId None = default;
	public bool IsNone => Value == 0;
}

public sealed record ToastRequest(string Source, string Title)
{
	public string? Body { get; init; }
	public ToastKind Kind { get; init; }
	public string? Icon { get; init; }
	public Action? OnClick { get; init; }
	public double? Seconds { get; init; }
	public string? Key { get; init; }
	public IReadOnlyList<ToastItem>? Items { get; init; }
}

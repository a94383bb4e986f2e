/*
 * Routes any mod's toast call to the running layer. Show prefers Relay, falls back to Center, and
 * returns ToastId.None when neither is set, while Activate only consults Center. Raised carries
 * each ToastRecord to its subscribers, and Listeners hands out a cached array of them, so repeated
 * raises reuse one snapshot.
 */
using System.Linq;

using SoldeZo.Core;

namespace SoldeZo;

/// <summary>
/// The shared toast layer. Any mod shows a short notice by calling Show with a
/// request naming its text. The notice appears at one screen position for
/// every mod. A notice may carry a command that pressing it runs. Subscribers
/// to Raised are told of the notices shown.
/// </summary>
public static class Toasts
{
	/// <summary>
	/// Every notice shown by any mod, in the order it was shown. Subscribing
	/// from another mod lets that mod notice what this layer shows without
	/// owning one of its own.
	/// </summary>
	/// <remarks>
	/// The list of handlers is rebuilt only when the event's delivery has
	/// changed, so one Raise costs an enumeration instead of an allocation.
	/// </remarks>
	public static event Action<ToastRecord>? Raised;

	/// <summary>
	/// Shows a toast and returns its id for the rest of the call. The id is
	/// ToastId.None when the layer is not running, so the call is always
	/// safe.
	/// </summary>
	public static ToastId Show(ToastRequest request) =>
		Relay?.Show(request) ?? Center?.Show(request) ?? ToastId.None;

	/// <summary>
	/// Runs the command the toast carried and closes it. Returns false when
	/// the toast is gone already, carried no command, or the layer is not
	/// running.
	/// </summary>
	public static bool Activate(ToastId id) => Center?.Activate(id) ?? false;

	/// <summary>
	/// Current subscribers, refreshed only when the event's delivery has
	/// changed underneath it.
	/// </summary>
	internal static IReadOnlyList<Action<ToastRecord>> Listeners()
	{
		// Delegates are immutable, so any subscribe or unsubscribe produces a Raised that no
		// longer equals the cached one. With no subscribers, both are null and the cached empty
		// array is returned.
		var current = Raised;
		if (current == _listenersOf) return _listeners;

		// OfType drops any entry that is not an Action<ToastRecord>, and a null event rebuilds to
		// an empty array.
		_listeners = current?.GetInvocationList().OfType<Action<ToastRecord>>().ToArray() ?? [];
		_listenersOf = current;
		return _listeners;
	}

	/// <summary>
	/// Cached empty so a Raise before any listener exists is still the fast
	/// path.
	/// </summary>
	private static IReadOnlyList<Action<ToastRecord>> _listeners = [];
	private static Action<ToastRecord>? _listenersOf;

	/// <summary>
	/// Set once the layer is running. The relay is what a mod on its own
	/// thread writes to; the center shows the toasts. Both are null while the
	/// layer is not running, and a toast shown then returns ToastId.None.
	/// </summary>
	internal static volatile ToastCenter? Center;
	internal static volatile ToastRelay? Relay;
}

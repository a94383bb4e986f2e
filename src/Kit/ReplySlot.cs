/*
 * Open hands out a rising call number and empties the slot. Offer keeps an answer only if it
 * carries the latest number. Take removes the kept answer, so each answer is seen once.
 */
using System.Threading;

namespace SoldeZo.Kit;

/// <summary>
/// One place where an answer comes back, and the number of the call each answer came from, so an answer that comes back late can be told apart from the one waited for.
/// </summary>
public sealed class ReplySlot
{
    private int _current;
    private string? _reply;
    // Held by Open and Offer, so an old answer can't be stored after Open has emptied the slot.
    private readonly object _gate = new();

    /// <summary>Starts waiting. The answer to every call from before this one is then told to stand down.</summary>
    public int Open()
    {
        lock (_gate)
        {
            int call = Interlocked.Increment(ref _current);
            // Drops any answer from an earlier call that arrived but was never taken.
            Interlocked.Exchange(ref _reply, null);
            return call;
        }
    }

    /// <summary>An answer, as the page gives it back: the number the call was given when it was opened, and the text. Kept only when the call is still the one being waited for.</summary>
    public void Offer(int call, string reply)
    {
        // After Open has returned 4 and then 5, an Offer carrying 4 is dropped and only one
        // carrying 5 is kept.
        lock (_gate)
        {
            if (call != Volatile.Read(ref _current)) return;
            Interlocked.Exchange(ref _reply, reply);
        }
    }

    /// <summary>Takes the kept answer, so it cannot be taken twice; <c>null</c> when there is none.</summary>
    public string? Take() => Interlocked.Exchange(ref _reply, null);
}

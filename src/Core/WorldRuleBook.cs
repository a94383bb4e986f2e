/*
 * Keeps, for each rule object, the own value a world displaced and the world's current integer.
 * Begin restores anything still held, then lends each override that decodes. SetWorld, ClearWorld
 * and Changed adjust one rule while in a world, and End puts every own value back. All state is
 * touched under one gate, and events are raised after it is released.
 */
namespace SoldeZo.Core;

/// <summary>
/// The arithmetic of lending a world's rule values over the rules' own ones: while a world holds a rule,
/// its own value is kept here and put back when the world lets it go.
/// </summary>
internal sealed class WorldRuleBook
{
    /// <summary>
    /// A world's value for one rule changed -- as the codec's integer, or null when the world no longer
    /// carries the rule. Restores of every rule at once do not raise it.
    /// </summary>
    public event Action<string, int?>? WorldValueChanged;

    private readonly object _gate = new object();
    /// <summary>
    /// Keyed by reference, so two setting objects with the same Id are held apart.
    /// </summary>
    private readonly Dictionary<IRuleSetting, Held> _held = new Dictionary<IRuleSetting, Held>(ReferenceEqualityComparer.Instance);

    /// <summary>True from a world's rules arriving until they go.</summary>
    public bool InWorld { get; private set; }

    /// <summary>
    /// A world's values, applied: every held rule is restored to its own value FIRST, then the carried
    /// ones are lent where they decode. The restore and the claim are one step under one gate.
    /// </summary>
    public int Begin(IEnumerable<IRuleSetting> rules, IReadOnlyDictionary<string, int> overrides)
    {
        // Counts only the overrides that matched a rule and decoded; override ids with no matching
        // rule are ignored and not counted.
        int applied = 0;
        lock (_gate)
        {
            // Restoring first means a world arriving while another still holds rules starts from
            // the own values, not from the previous world's.
            RestoreAll();
            InWorld = true;
            foreach (var rule in rules)
                if (overrides.TryGetValue(rule.Id, out int stored) && rule.Codec.TryDecode(stored, out string? serialized))
                {
                    // No WorldValueChanged is raised for these, unlike in SetWorld.
                    Play(rule, serialized!, stored);
                    applied++;
                }
        }
        return applied;
    }

    /// <summary>A world left: every held rule gets its own value back.</summary>
    public void End()
    {
        lock (_gate)
        {
            RestoreAll();
            InWorld = false;
        }
    }

    /// <summary>Whether a world is playing this rule's value right now.</summary>
    public bool IsSetByWorld(IRuleSetting rule)
    {
        lock (_gate)
            return _held.ContainsKey(rule);
    }

    /// <summary>The rule's own value even while a world plays it.</summary>
    public string GlobalOf(IRuleSetting rule)
    {
        // Falls back to reading the rule itself, which then holds its own value.
        lock (_gate)
            return _held.TryGetValue(rule, out var held) ? held.Global : rule.Read();
    }

    /// <summary>The rule's own value while a world holds it, null otherwise.</summary>
    public string? HeldGlobal(IRuleSetting rule)
    {
        lock (_gate)
            return _held.TryGetValue(rule, out var held) ? held.Global : null;
    }

    /// <summary>
    /// A world's value for one rule, played here while in a world. The rule's own value is kept, so the
    /// world ending restores it.
    /// </summary>
    public bool SetWorld(IRuleSetting rule, string serialized)
    {
        int stored;
        lock (_gate)
        {
            // The text must survive encoding and decoding, so a value the control cannot carry is
            // refused, and nothing is played outside a world.
            if (!InWorld || !rule.Codec.TryEncode(serialized, out stored) ||
                !rule.Codec.TryDecode(stored, out string? canonical))
                return false;
            // The codec's own spelling, decoded from the integer.
            Play(rule, canonical!, stored);
        }
        // Raised after the gate is released, with the codec integer, for example 2500 for 2.5.
        WorldValueChanged?.Invoke(rule.Id, stored);
        return true;
    }

    /// <summary>
    /// The rule's world value is gone: the lending of this one rule ends and its own value is back.
    /// </summary>
    public bool ClearWorld(IRuleSetting rule)
    {
        lock (_gate)
        {
            if (!_held.TryGetValue(rule, out var held))
                return false;
            // The entry is removed before the write, so a change notice that write causes finds
            // the rule no longer held.
            _held.Remove(rule);
            WriteOwn(rule, held.Global);
        }
        WorldValueChanged?.Invoke(rule.Id, null);
        return true;
    }

    /// <summary>
    /// The rule's OWN value: written to the rule whenever a world does not hold it, and only kept HERE
    /// (then saved) while a world plays it -- so the world ending puts the new value back.
    /// </summary>
    public void SetGlobal(IRuleSetting rule, string serialized, Action save)
    {
        bool world;
        lock (_gate)
        {
            // For a held rule the new value is only stored, and it is written when the world ends;
            // meanwhile the rule keeps playing the world's value.
            world = _held.TryGetValue(rule, out var held);
            if (world)
                held!.Global = serialized;
            else
                rule.Write(serialized);
        }
        // save runs outside the gate, and only when the value was kept here.
        if (world)
            save();
    }

    /// <summary>
    /// A rule's value has been changed outside this book. While a world plays the rule, a new value is
    /// taken as the world's and reported; otherwise nothing here changes.
    /// </summary>
    public void Changed(IRuleSetting rule)
    {
        int stored;
        lock (_gate)
        {
            // A notice raised synchronously by WriteOwn re-enters the gate on the same thread and
            // sees _writing above 0, so it is ignored. A notice for a rule that is not held is
            // ignored too.
            if (_writing > 0 || !_held.TryGetValue(rule, out var held))
                return;
            // The value the world already set is not a change.
            if (!rule.Codec.TryEncode(rule.Read(), out stored) || stored == held.World)
                return;
            // Only the world value moves. Global is untouched, so the world ending still restores
            // the own value.
            held.World = stored;
        }
        WorldValueChanged?.Invoke(rule.Id, stored);
    }

    private void Play(IRuleSetting rule, string serialized, int stored)
    {
        // A rule already held, for example one listed twice in Begin, keeps its first own value;
        // only the world value is updated.
        if (_held.TryGetValue(rule, out var held))
            held.World = stored;
        else
            _held[rule] = new Held(rule.Read(), stored);
        // The own value was read above, before this write replaces it. In the other order the
        // world's value would be kept as the own one.
        WriteOwn(rule, serialized);
    }

    private void RestoreAll()
    {
        // A snapshot is taken and the map cleared before any write, so notices raised by those
        // writes see no held rules.
        var held = _held.ToArray();
        _held.Clear();
        foreach (var entry in held)
            WriteOwn(entry.Key, entry.Value.Global);
    }

    // Counts the book's own writes, so the change notification they cause is not taken as an outside change.
    private int _writing;

    private void WriteOwn(IRuleSetting rule, string serialized)
    {
        // The count covers the whole write and is undone in finally, so a Write that throws does
        // not leave later outside changes ignored.
        _writing++;
        try
        {
            rule.Write(serialized);
        }
        finally
        {
            _writing--;
        }
    }

    /// <summary>
    /// A class rather than a struct, so Play and Changed can update an entry found through
    /// TryGetValue in place.
    /// </summary>
    private sealed class Held
    {
        public Held(string global, int world)
        {
            Global = global;
            World = world;
        }

        /// <summary>The rule's own value, put back after the world ends.</summary>
        public string Global { get; set; }

        /// <summary>What the world last set it to, in the rule's codec.</summary>
        public int World { get; set; }
    }
}

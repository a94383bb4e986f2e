/*
 * Places Harmony hooks so a failed one is reported and returns false instead of throwing. Each
 * Patch overload finds its target and passes the placing work to Report. Report logs the done text
 * on success, or a line starting with HookFailure.Prefix plus the consequence on failure. Place
 * looks up every named hook before calling Harmony, so a missing hook name fails the whole target
 * before anything is patched. Fail logs ordinary runtime failures through FailureCounts and never
 * throws.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace SoldeZo.Game;

/// <summary>
/// Places the game hooks, each hook isolated from the rest.
/// When one hook cannot be placed, its failure is logged and the others are still placed.
/// </summary>
public sealed class PatchKit
{
    private readonly Harmony _harmony;
    private readonly Action<string> _log;
    private readonly FailureCounts _failures;

    /// <summary>
    /// Marks "no priority given", so Hook leaves Harmony's default in place.
    /// </summary>
    private const int NoPriority = -1;

    public PatchKit(Harmony harmony, Action<string> log, int maxLoggedFailures = 1)
    {
        _harmony = harmony ?? throw new ArgumentNullException(nameof(harmony));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _failures = new(maxLoggedFailures);
    }

    /// <summary>
    /// Patches one method of a game type, or reports why it could not.
    /// The hooks are named members of the mod's own class.
    /// </summary>
    public bool Patch(Type hooks, Type type, string method, Type[]? parameters = null,
                      string? prefix = null, string? postfix = null, string? finalizer = null,
                      string done = "", string consequence = "")
        => Report(type.Name + "." + method, done, consequence, () =>
            PatchOrThrow(hooks, type, method, parameters, prefix, postfix, finalizer));

    /// <summary>
    /// Like <see cref="Patch"/>, with a Harmony priority for each of the method's hooks.
    /// </summary>
    public bool Patch(Type hooks, Type type, string method, Type[] parameters, int priority,
                      string? prefix = null, string? postfix = null, string? finalizer = null,
                      string done = "", string consequence = "")
        => Report(type.Name + "." + method, done, consequence, () =>
            Place(hooks, Find(type, method, parameters), prefix, postfix, finalizer, priority));

    /// <summary>
    /// Patches a method found some way other than by name, a generic one for one, say.
    /// A target that was not found is reported like any other failed hook.
    /// </summary>
    public bool Patch(MethodBase? target, string name, Type hooks,
                      string? prefix = null, string? postfix = null, string? finalizer = null,
                      int priority = NoPriority,
                      string done = "", string consequence = "")
        => Report(name, done, consequence, () =>
            Place(hooks, target ?? throw new MissingMethodException(name), prefix, postfix, finalizer, priority));

    /// <summary>
    /// Throws on failure instead of reporting it, for callers that handle the exception themselves.
    /// </summary>
    public void PatchOrThrow(Type hooks, Type type, string method, Type[]? parameters = null,
                             string? prefix = null, string? postfix = null, string? finalizer = null)
        => Place(hooks, Find(type, method, parameters), prefix, postfix, finalizer);

    /// <summary>
    /// A method of the game, or the error the report prints: by name, or exactly by name and parameter types when there are any named.
    /// </summary>
    private static MethodInfo Find(Type type, string method, Type[]? parameters) =>
        (parameters is null
            ? AccessTools.Method(type, method)
            : AccessTools.Method(type, method, parameters))
        ?? throw new MissingMethodException(type.Name + "." + method);

    /// <summary>
    /// Returns whether the hook was placed. Callers such as GameKeys keep that result to know if
    /// the hook is live.
    /// </summary>
    private bool Report(string name, string done, string consequence, Action place)
    {
        try
        {
            place();
            if (done.Length > 0)
                _log(done);
            return true;
        }
        catch (Exception ex)
        {
            // Starts with HookFailure.Prefix, so HookFailure.Is can tell this line apart from
            // ordinary log lines.
            _log(HookFailure.Prefix + " " + name + (consequence.Length > 0 ? ", " + consequence : "") + ": " + ex.Message);
            return false;
        }
    }

    private void Place(Type hooks, MethodBase target,
                       string? prefix, string? postfix, string? finalizer, int priority = NoPriority)
        => _harmony.Patch(target,
                          prefix: Hook(hooks, prefix, priority),
                          postfix: Hook(hooks, postfix, priority),
                          finalizer: Hook(hooks, finalizer, priority));

    /// <summary>
    /// A hook method of the mod's own class by name, or none when no name is given.
    /// </summary>
    private static HarmonyMethod? Hook(Type hooks, string? name, int priority)
    {
        if (name is null)
            return null;
        // A hook name that is not on the hooks class throws. Inside Report that becomes a logged
        // failure, not a crash.
        var hook = AccessTools.Method(hooks, name) ?? throw new MissingMethodException(hooks.Name + "." + name);
        return priority == NoPriority ? new HarmonyMethod(hook) : new HarmonyMethod(hook) { priority = priority };
    }

    /// <summary>
    /// Catches everything, including exceptions from the log itself, so reporting a failure cannot
    /// cause a new one inside a hook.
    /// </summary>
    public void Fail(string doing, Exception ex)
    {
        try
        {
            if (_failures.LineFor(doing, ex) is { } line)
                _log(line);
        }
        catch (Exception)
        {
        }
    }
}

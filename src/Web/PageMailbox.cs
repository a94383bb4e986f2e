/*
 * Holds page messages for each mailbox and manages a mod's script in the Web UI page. PageInbox's
 * Route fills each PageMailbox's concurrent queue, and messages leave either through TryTake or
 * through DeliverTo when a handler is set. WebPage joins embedded script resources into one script
 * and sends it with Install. KeepInstalled re-runs a probe on a schedule driven by the caller's
 * clock, and each Call runs only when the script's global object is there. Every send goes through
 * one runner, which by default sends nothing, and the first failure of each kind is logged once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using SoldeZo.Core;

namespace SoldeZo.Web;

/// <summary>One mailbox of page messages: what came in under its prefixes, waiting to be taken or handed to its handler.</summary>
public sealed class PageMailbox
{
    /// <summary>Whether a failing handler has been logged, so a repeated failure leaves only one line.</summary>
    private bool _hasReportedHandlerFailure;

    /// <summary>The messages waiting, each with the timestamp it arrived at.</summary>
    private readonly ConcurrentQueue<(string Message, long ArrivedAt)> _queue = new();

    /// <summary>Every prefix routed here, replaced whole when one is added.</summary>
    private volatile string[] _prefixes = Array.Empty<string>();

    internal PageMailbox(string prefix) => Prefix = prefix;

    /// <summary>The prefix the mailbox was made for.</summary>
    public string Prefix { get; }

    /// <summary>Every prefix whose messages come here.</summary>
    public IReadOnlyList<string> Prefixes => _prefixes;

    /// <summary>Whether a message is waiting to be taken.</summary>
    public bool HasWaiting => !_queue.IsEmpty;

    /// <summary>Called with each message as it is delivered, or null when messages are taken instead.</summary>
    internal Action<string> OnMessage { get; set; }

    /// <summary>Takes the oldest waiting message, or gives an empty one and false when none is waiting.</summary>
    public bool TryTake(out string message) => TryTake(out message, out _);

    /// <summary>Takes the oldest waiting message and the timestamp it arrived at.</summary>
    public bool TryTake(out string message, out long arrivedAt)
    {
        // ConcurrentQueue lets Put and TryTake run on different threads without a lock.
        if (_queue.TryDequeue(out var waiting))
        {
            message = waiting.Message;
            arrivedAt = waiting.ArrivedAt;
            return true;
        }
        // An empty string, never null, when nothing is waiting.
        message = "";
        arrivedAt = 0;
        return false;
    }

    /// <summary>
    /// arrivedAt is a Stopwatch tick count, as PageInbox stamps it.
    /// </summary>
    internal void Put(string message, long arrivedAt) => _queue.Enqueue((message, arrivedAt));

    internal void AddPrefix(string prefix)
    {
        // Copied and then replaced, so readers of Prefixes always see a whole array; PageInbox
        // calls this only under its lock.
        var more = new string[_prefixes.Length + 1];
        _prefixes.CopyTo(more, 0);
        more[more.Length - 1] = prefix;
        _prefixes = more;
    }

    /// <summary>Hands every waiting message to the handler, logging the first one it fails on.</summary>
    internal void DeliverTo(Action<string> handler, Action<string> log)
    {
        // Drains until the queue is empty, so messages that arrive during delivery are handed over
        // in the same pass, and a handler that throws does not stop the rest.
        while (TryTake(out var message))
        {
            try { handler(message); }
            catch (Exception ex) { ReportHandlerFailureOnce(ex, log); }
        }
    }

    private void ReportHandlerFailureOnce(Exception ex, Action<string> log)
    {
        if (_hasReportedHandlerFailure) return;
        _hasReportedHandlerFailure = true;
        // Logs the whole exception, stack included, not only its message.
        log($"a handler for page messages starting {Prefix} failed (reported once): {ex}");
    }
}

/// <summary>A mod's script in the game's one Web UI: installing it, checking it is still there, and calling into it.</summary>
public sealed class WebPage
{
    /// <summary>The resource name of the toolkit's editor script.</summary>
    public const string Editor = "SoldeZo.editor.js";
    private readonly Assembly _assembly;
    private readonly string _resource;
    private readonly Action<string> _log;
    private bool _hasReportedRunFailure;
    /// <summary>
    /// The joined script, built on the first Install and reused after that.
    /// </summary>
    private string _script;
    /// <summary>
    /// NaN until the first KeepInstalled, which schedules the first check from its own now.
    /// </summary>
    private double _nextCheckAt = double.NaN;
    /// <summary>
    /// Null means the shared DefaultRunner, which is looked up on every run, so replacing it
    /// reaches pages that are already built.
    /// </summary>
    private readonly ScriptRunner _run;
    private readonly Func<bool> _isChinese;
    /// <summary>
    /// Null when no words have been sent since the last Install or ForgetWords; otherwise whether
    /// the words last sent were Chinese.
    /// </summary>
    private bool? _wordsSentIn;

    /// <summary>A page whose script is the embedded resource named, run through the default runner.</summary>
    /// <param name="assembly">required; the assembly the page's resources are embedded in.</param>
    /// <param name="resource">required; the embedded resource the page's script is.</param>
    /// <param name="global">required; the script's own global object.</param>
    /// <param name="noScriptMessage">required; the message the page posts back when the script is missing.</param>
    /// <param name="log">required; where a failed run is reported, once.</param>
    public WebPage(System.Reflection.Assembly assembly, string resource, string global, string noScriptMessage, Action<string> log) : this(assembly, resource, global, noScriptMessage, log, null, null)
    {
    }

    /// <summary>The page's name in log lines.</summary>
    public string Name { get; init; } = "page";

    /// <summary>Seconds between round-trip checks once they have started.</summary>
    public double CheckSeconds { get; init; } = 2;

    /// <summary>More resources from the page's assembly, added after the page's own script.</summary>
    public IReadOnlyList<string> ExtraResources { get; init; } = Array.Empty<string>();

    /// <summary>Scripts embedded in this toolkit, added before the page's own script so it may use them.</summary>
    public IReadOnlyList<string> ToolkitScripts { get; init; } = Array.Empty<string>();

    /// <summary>Builds the probe and the noscript reply from the script's global object and the message it posts when missing.</summary>
    internal WebPage(Assembly assembly, string resource, string @global, string noScriptMessage, Action<string> log,
        ScriptRunner run, Func<bool>? isChinese)
    {
        // Example: a global of MyMod and a message of mymod:noscript give a NoScriptReply that
        // posts "mymod:noscript" through window.vuplex. They also give a Probe of MyMod|| followed
        // by that reply, which posts only when MyMod evaluates falsy.
        if (string.IsNullOrEmpty(@global))
            throw new ArgumentException("the page script's global object is needed", nameof(@global));
        if (string.IsNullOrEmpty(noScriptMessage))
            throw new ArgumentException("the page's noscript message is needed", nameof(noScriptMessage));
        _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _run = run;
        _isChinese = isChinese;
        Global = @global;
        // The message goes through JsText.Literal, so quotes or '<' in it cannot break the
        // snippet.
        NoScriptReply = "window.vuplex&&window.vuplex.postMessage(" + JsText.Literal(noScriptMessage) + ")";
        Probe = Global + "||" + NoScriptReply;
    }

    /// <summary>A page that brings its own probe and has no global object, its script embedded in this toolkit.</summary>
    internal WebPage(Action<string> log, string resource, string probe, string name)
    {
        // Takes its script from this toolkit's own assembly and checks none of its arguments; with
        // an empty probe, KeepInstalled never runs anything.
        _assembly = typeof(WebPage).Assembly;
        _resource = resource;
        _log = log;
        Global = "";
        NoScriptReply = "";
        Probe = probe;
        Name = name;
    }

    /// <summary>Seconds after the first check is asked for before the first round-trip check runs.</summary>
    public double CheckOffset { get; init; }

    /// <summary>Builds the snippet that gives the page its words, told whether they are to be Chinese.</summary>
    public Func<bool, string>? Words { get; init; }

    /// <summary>The script's global object, which every call runs through, or empty when the page has none.</summary>
    public string Global { get; }

    /// <summary>The snippet that posts the noscript message back when the script is missing.</summary>
    public string NoScriptReply { get; }

    /// <summary>The snippet each round-trip check runs.</summary>
    public string Probe { get; }

    /// <summary>Whether the last run reached a web view, whether or not it failed there.</summary>
    public bool HasWebView { get; private set; }

    /// <summary>Runs the probe when a check is due, and says whether it did.</summary>
    public bool KeepInstalled(double now)
    {
        if (Probe.Length == 0) return false;                 // this page has nothing to check
        // Example: with CheckOffset 1 and CheckSeconds 2, a first call at 10 sets the first check
        // for 11, and a call at 11.5 runs the probe and sets the next check for 13.
        if (double.IsNaN(_nextCheckAt)) _nextCheckAt = now + CheckOffset;

        if (now < _nextCheckAt) return false;                // too soon to ask again
        _nextCheckAt += CheckSeconds;
        // Example: with the next check at 13 but a call at 20, adding 2 gives 15, which is still
        // past, so the next check is set to 22 rather than firing on several calls in a row.
        if (_nextCheckAt <= now) _nextCheckAt = now + CheckSeconds;   // fell behind, so count from now

        Run(Probe);
        return true;
    }

    /// <summary>Sends the whole script to the page again, and says whether the send left.</summary>
    public bool Install()
    {
        // Reset even when the send then fails, so the next Call carries the words.
        _wordsSentIn = null;                 // the page needs its words again
        // A failed send still leaves the built script cached for the next try.
        if (!Run(Script())) return false;    // throws when a resource is not embedded
        _log(Name + " script sent to the web UI");
        return true;
    }

    /// <summary>Makes the next call send the words again.</summary>
    public void ForgetWords() => _wordsSentIn = null;

    /// <summary>Calls a method on the script's global object, or posts the noscript message when it is missing, and says whether the send left.</summary>
    /// <param name="expression">a method and its arguments.</param>
    public bool Call(string expression)
    {
        // With no Words builder, chinese is false, nothing is put in front and _wordsSentIn is
        // never set.
        var chinese = Words != null && (_isChinese ?? DefaultIsChinese)();
        var given = Words != null && _wordsSentIn != chinese ? Words(chinese) : "";
        // The words snippet is put straight in front with nothing between. Example: a global of
        // MyMod and an expression of open(1) give MyMod?MyMod.open(1): followed by the noscript
        // reply.
        if (!Run(given + Global + "?" + Global + "." + expression + ":" + NoScriptReply)) return false;
        // Recorded only after a send that left, so a failed send sends the words again next time.
        if (Words != null) _wordsSentIn = chinese;
        return true;
    }

    /// <summary>Runs a snippet, logging the first failure only, and says whether the send left.</summary>
    public bool Run(string javaScript)
    {
        // A false return with no failure, as the default runner gives, means no view was reached,
        // so HasWebView turns false.
        bool sent = (_run ?? DefaultRunner)(javaScript, out var failure);
        HasWebView = sent || failure != null;    // a rejected call is still a send that reached one
        if (failure != null) ReportRunFailureOnce(failure);
        return sent;
    }

    /// <summary>Runs a snippet, as <see cref="Run"/> does.</summary>
    internal bool Send(string javaScript) => Run(javaScript);

    /// <summary>Runs the script for <paramref name="ops"/>, or does nothing when there are none.</summary>
    internal void Apply(IReadOnlyList<PageOp> ops)
    {
        // An empty list sends nothing at all, so HasWebView keeps its last value.
        if (ops.Count == 0) return;
        Run(ToastScript.Apply(ops));
    }

    /// <summary>Logs a failed run the first time only.</summary>
    private void ReportRunFailureOnce(Exception failure)
    {
        if (_hasReportedRunFailure) return;
        _hasReportedRunFailure = true;
        _log($"could not run the {Name} script in the web UI (reported once): {failure.Message}");
    }

    /// <summary>The page's script, read once: the toolkit scripts first, then its own, then the extra resources.</summary>
    private string Script()
    {
        // The cache is set only after every resource has been read, so a missing resource throws
        // again on the next Install rather than leaving a partial script.
        if (_script != null) return _script;
        var script = "";
        // The "\n;" between parts ends each part even when it has no final newline or semicolon.
        // Example: ToolkitScripts holding Editor gives the editor script, then "\n;", then the
        // page's own script.
        foreach (var toolkit in ToolkitScripts) script += Resource(typeof(WebPage).Assembly, toolkit) + "\n;";
        script += Resource(_assembly, _resource);
        foreach (var extra in ExtraResources) script += "\n;" + Resource(_assembly, extra);
        return _script = script;
    }

    /// <summary>Reads an embedded resource as text.</summary>
    private static string Resource(System.Reflection.Assembly assembly, string name)
    {
        // GetManifestResourceStream gives null for an unknown name, and that becomes an error
        // naming the resource and the assembly.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(name + " is not embedded in " + assembly.GetName().Name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The runner used when none was given: it sends nothing.</summary>
    private static bool NoWebView(string javaScript, out Exception failure)
    {
        failure = null;
        return false;
    }
    /// <summary>
    /// Shared by every page built without a runner; it is internal and not readonly, so it can be
    /// swapped for all of those pages at once.
    /// </summary>
    internal static ScriptRunner DefaultRunner = new(static (string javaScript, out Exception failure) => NoWebView(javaScript, out failure));
    /// <summary>
    /// The default language test in the same way, and it always says not Chinese.
    /// </summary>
    internal static Func<bool> DefaultIsChinese = static () => false;
}

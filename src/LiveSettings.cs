/*
 * Re-applies settings when their saved values change. Watch subscribes once to each config file's
 * SettingChanged event and registers the callback with a shared queue under a readable name. It
 * also runs the callback once straight away. Every change event is forwarded to the queue, and Run
 * passes the queue a log callback.
 */
using BepInEx.Configuration;

namespace SoldeZo;

public static class LiveSettings
{
    internal static readonly Core.LiveQueue Queue = new();

    private static readonly HashSet<ConfigFile> Files = new();

    public static IDisposable Watch<T>(ConfigEntry<T> entry, Action<T> apply)
    {
        if (entry is null) throw new ArgumentNullException("entry");
        if (apply is null) throw new ArgumentNullException("apply");
        // Each call reads entry.Value anew, so apply always gets the current value and not the one
        // seen when Watch was called.
        return Watch(() => apply(entry.Value), entry);
    }

    public static IDisposable Watch(Action apply, params ConfigEntryBase[] entries)
    {
        if (apply is null) throw new ArgumentNullException("apply");
        // An empty array, a null array or any null element is rejected before any file is
        // subscribed.
        if (entries is null || entries.Length == 0 || entries.Any(e => e is null)) throw new ArgumentException("Watch needs at least one config entry, and no null ones.", "entries");
        foreach (var file in entries.Select(e => e.ConfigFile).Distinct()) Listen(file);
        var watcher = Queue.Watch(entries, apply, NameOf(entries));
        // Running apply at once puts the current saved value into effect without waiting for a
        // change.
        watcher.Apply(Adapters.ToastTicker.Log);
        return watcher;
    }

    internal static bool IsWatched(ConfigEntryBase entry) => Queue.IsWatched(entry);

    internal static void Run(Action<string> log) => Queue.Run(log);

    // The first watch of a file listens for its saves.
    private static void Listen(ConfigFile file)
    {
        // HashSet.Add returns false for a file already seen, so each file gets one handler and a
        // change is forwarded only once.
        lock (Files)
            if (!Files.Add(file)) return;
        file.SettingChanged += (_, args) => Queue.Changed(args.ChangedSetting);
    }

    /// <summary>
    /// Only the first entry's file is named, for example "game.cfg [Interface] UiScale, [Interface]
    /// Size".
    /// </summary>
    private static string NameOf(ConfigEntryBase[] entries) => Path.GetFileName(entries[0].ConfigFile.ConfigFilePath) + " " + string.Join(", ", entries.Select(e => "[" + e.Definition.Section + "] " + e.Definition.Key));
}

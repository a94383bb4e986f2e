/*
 * Keeps the entries for a settings menu of modifications. Add stores an entry by Id and gives the
 * board a copy of its display fields, and Remove drops it from both stores. The internal calls
 * fetch the board's pending output, record what was shown and reset the page. Pending filters by
 * looking up each Id's entry and asking the caller whether to show it. One lock guards both the
 * dictionary and the board, so they change together.
 */
using SoldeZo.Core;

namespace SoldeZo;

public sealed class ModsMenuEntry
{
    public ModsMenuEntry(string id, string label, Action onClick) {
        Id = id ?? throw new ArgumentNullException("id");
        Label = label ?? throw new ArgumentNullException("label");
        OnClick = onClick ?? throw new ArgumentNullException("onClick");
    }
    public string Id { get; }
    public string Label { get; }
    public string ChineseLabel { get; init; } = "";
    public string Title { get; init; } = "";
    public string ChineseTitle { get; init; } = "";
    public string Icon { get; init; } = "";
    public int Order { get; init; } = 500;
    public string Hotkey { get; init; } = "";
    public bool Stations { get; init; }
    public Func<bool>? IsShown { get; init; }
    public Action OnClick { get; }
}

public static class ModsMenu
{
    public static void Add(ModsMenuEntry entry) {
        if (entry is null) throw new ArgumentNullException("entry");
        lock (Gate) {
            // A null Hotkey reaches the board as ""; the other strings are passed as they are.
            Board.Put(new MenuItem(entry.Id, entry.Label, entry.ChineseLabel, entry.Title, entry.ChineseTitle, entry.Icon, entry.Order, entry.Hotkey ?? "", entry.Stations));
            // Ids are compared ordinally, so adding an Id that is already stored replaces its
            // entry.
            Entries[entry.Id] = entry;
        }
    }

    public static bool Remove(string id) {
        lock (Gate) {
            Entries.Remove(id);
            // The entry is dropped either way; the result reports only what the board returned.
            return Board.Remove(id);
        }
    }

    internal static readonly MenuBoard Board = new();

    private static readonly object Gate = new();
    private static readonly Dictionary<string, ModsMenuEntry> Entries = new(StringComparer.Ordinal);

    internal static ModsMenuEntry? Find(string id) {
        lock (Gate) return Entries.TryGetValue(id, out var entry) ? entry : null;
    }

    internal static string Pending(bool isChinese, Func<ModsMenuEntry, bool> isShown) {
        // Ids the board holds but Entries lacks are filtered out as not shown.
        lock (Gate) return Board.Pending(isChinese, id => Entries.TryGetValue(id, out var entry) && isShown(entry));
    }
    internal static void Shown(string script) { lock (Gate) Board.Shown(script); }
    internal static void PageReset() { lock (Gate) Board.PageReset(); }
}

/*
 * Keeps the menu entries other mods register, keyed by an id checked against a narrow pattern, and
 * turns them into sorted single-language rows. Pending builds the full script through
 * MenuScript.Set and compares it with the last script reported as shown. The page therefore gets a
 * new script only when the rows changed or after PageReset. Callers run the returned script and
 * then report it through Shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoldeZo.Core;

// Left nav menu entries for other mods: register with Put, and the page is repainted when the rows change.

// An entry as registered, with both languages.
internal sealed record MenuItem(string Id, string Label, string ChineseLabel, string Title, string ChineseTitle,
    string Icon, int Order, string Hotkey = "", bool Stations = false);
// An entry ready for the page: the language resolved and whether the player wants this entry.
internal sealed record MenuRow(string Id, string Label, string Title, string Icon, int Order, bool IsWanted,
    string Hotkey = "", bool Stations = false);

internal sealed class MenuBoard
{
    // Ids travel inside the script snippets evaluated on the page, so they are kept to a safe charset.
    static readonly Regex IdPattern = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// An id that is null, empty, longer than 64 characters or holds any other character, such as a
    /// space or quote, is invalid.
    /// </summary>
    public static bool IsValidId(string? id) => id is not null && IdPattern.IsMatch(id);

    /// <summary>
    /// Keys compare ordinally, so "Map" and "map" are two entries. Rows also breaks Order ties by
    /// ordinal id, so orders 10 "b", 10 "B", 5 "z" come out as z, B, b.
    /// </summary>
    readonly Dictionary<string, MenuItem> _items = new(StringComparer.Ordinal);
    string? _shownOnPage;

    public IReadOnlyCollection<string> Ids => _items.Keys;

    public void Put(MenuItem item)
    {
        if (!IsValidId(item.Id))
            throw new ArgumentException("menu id \"" + item.Id + "\" must be 1 to 64 letters, digits, '.', '_' or '-'", nameof(item));
        // Putting an id that already exists replaces the earlier entry instead of adding a second
        // row.
        _items[item.Id] = item;
    }

    /// <summary>
    /// Returns false when no entry had that id.
    /// </summary>
    public bool Remove(string id) => _items.Remove(id);

    // The page's buttons are gone (a new page, or the first load after login), so the next MenuScript.Set
    // must really run.
    public void PageReset() => _shownOnPage = null;

    // The one Set for every menu entry, or null when the page already shows it. Marking it shown only
    // after the page ran it keeps a script that threw going out again next time.
    public string? Pending(bool isChinese, Func<string, bool> isWanted)
    {
        var script = MenuScript.Set(Rows(isChinese, isWanted));
        // Compares the whole script with plain string equality. After PageReset the stored value
        // is null, so any script is returned.
        return script == _shownOnPage ? null : script;
    }

    public void Shown(string script) => _shownOnPage = script;

    // The ready-to-render rows for one page: entries sorted by order then id, the language resolved per
    // row and whether each entry is wanted put into IsWanted.
    public IReadOnlyList<MenuRow> Rows(bool isChinese, Func<string, bool> isWanted) =>
        _items.Values.OrderBy(item => item.Order).ThenBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => new MenuRow(item.Id, Pick(isChinese, item.ChineseLabel, item.Label),
                Pick(isChinese, item.ChineseTitle, item.Title), item.Icon, item.Order, isWanted(item.Id), item.Hotkey, item.Stations)).ToList();

    /// <summary>
    /// An empty Chinese text falls back to English, so an entry registered with only English still
    /// shows when Chinese is on.
    /// </summary>
    static string Pick(bool isChinese, string chinese, string english) => isChinese && chinese.Length > 0 ? chinese : english;
}

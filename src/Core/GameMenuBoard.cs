/*
 * Collects mod buttons for the pause and title menus, keyed by id, and checks each one as it comes
 * in. The sorted rows are then turned into a page script. A page is handled with Pending, then
 * Shown with the script it ran, and PageReset when the game rebuilds the page. Pending keeps
 * giving null while the script text stays equal to the one last shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoldeZo.Core {
    // Where a mod's button sits in the game's own menus.
    internal static class GameMenuSpot {
        public const string PauseTop = "top";
        public const string PauseBottom = "bottom";
        public const string Title = "title";

        /// <summary>
        /// Plain string equality, so the match is case-sensitive: "Top" is not a known spot.
        /// </summary>
        public static bool IsKnown(string spot) =>
            spot == PauseTop || spot == PauseBottom || spot == Title;
    }

    /// <summary>
    /// One button a mod has asked to put in the game's menus. <c>Accent</c> is a
    /// colour written as #rgb or #rrggbb, or empty.
    /// </summary>
    internal sealed record GameMenuItem(
        string Id, string Label, string ChineseLabel, string Spot, int Order, string Accent);

    /// <summary>
    /// What a menu is shown: the button, and whether it is wanted.
    /// </summary>
    internal sealed record GameMenuRow(
        string Id, string Label, string Spot, int Order, string Accent, bool IsWanted);

    // The buttons the mods have put into the game's menus.
    internal sealed class GameMenuBoard {
        // Every colour becomes style text in the page, so only plain hex colours are taken.
        private static readonly Regex AccentPattern = new Regex(@"^#(?:[0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Null fails and empty passes; "#abc" and "#a1B2c3" pass, while "abc" and "#abcd" fail.
        /// </summary>
        public static bool IsValidAccent(string accent) =>
            accent != null && (accent.Length == 0 || AccentPattern.IsMatch(accent));

        private readonly Dictionary<string, GameMenuItem> _items =
            new Dictionary<string, GameMenuItem>(StringComparer.Ordinal);

        // The script the page was last given.
        private string _shownOnPage;

        public void Put(GameMenuItem item) {
            // The id, spot and accent are checked in that order; the first failure throws, and
            // nothing is stored.
            if (!MenuBoard.IsValidId(item.Id))
                throw new ArgumentException(
                    $"menu button id \"{item.Id}\" must be 1 to 64 letters, digits, '.', '_' or '-'", nameof(item));
            if (!GameMenuSpot.IsKnown(item.Spot))
                throw new ArgumentException($"menu button {item.Id} has an unknown place \"{item.Spot}\"", nameof(item));
            if (!IsValidAccent(item.Accent))
                throw new ArgumentException(
                    $"menu button {item.Id} accent \"{item.Accent}\" must be empty, #rgb or #rrggbb", nameof(item));
            // A second Put with the same id replaces the earlier item.
            _items[item.Id] = item;
        }

        public bool Remove(string id) => _items.Remove(id);

        // The game rebuilds its pages when they are opened, so the buttons are shown
        // again on the next page even when nothing about them changed.
        public void PageReset() => _shownOnPage = null;

        // The script that puts the buttons in place when the page shown is not the one
        // they were put in. Null when they are already in place, so a page is not
        // given the same script twice.
        public string Pending(bool isChinese, Func<string, bool> isWanted) {
            // The script is built fresh on every call and compared as text, so any difference in
            // it, such as a label, language or wanted flag, makes it pending again.
            var script = GameMenuScript.Set(Rows(isChinese, isWanted));
            return script == _shownOnPage ? null : script;
        }

        // Remembers the script the page was given.
        public void Shown(string script) => _shownOnPage = script;

        /// <summary>
        /// Sorted by Order, then by ordinal Id, so Order 1 "b", Order 1 "a" and Order 0 "z" come
        /// out as z, a, b. The Chinese label is used only when it is asked for and is not empty,
        /// and isWanted is called once per item.
        /// </summary>
        public IReadOnlyList<GameMenuRow> Rows(bool isChinese, Func<string, bool> isWanted) =>
            _items.Values
                .OrderBy(item => item.Order)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .Select(item => new GameMenuRow(
                    item.Id,
                    isChinese && item.ChineseLabel.Length > 0 ? item.ChineseLabel : item.Label,
                    item.Spot,
                    item.Order,
                    item.Accent,
                    isWanted(item.Id)))
                .ToList();
    }
}

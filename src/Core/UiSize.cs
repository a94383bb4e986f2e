/*
 * Turns a percent size into guarded calls on the page's ExiledUi object: SetScript sets the global
 * size and ModScript sets one mod's size. Both clamp to 75 through 200 and pass the result as a
 * factor. The mod name is checked before it is spliced into the script. DisplayName and
 * ModDescription build the text a mod's size setting shows.
 */
using System.Globalization;
using System.Text;

namespace SoldeZo.Core;

/// <summary>
/// How big the Toolkit's own windows, panels and toasts are, in percent. 100 is the default size.
/// </summary>
internal static class UiSize
{
    /// <summary>The smallest setting, in percent.</summary>
    public const int Min = 75;

    /// <summary>The largest setting, in percent.</summary>
    public const int Max = 200;

    /// <summary>The default size.</summary>
    public const int Default = 100;

    /// <summary>
    /// The setting clamped to the range the Runtime accepts.
    /// </summary>
    public static int Clamp(int percent) => Math.Clamp(percent, Min, Max);

    /// <summary>
    /// The script that applies a size to a page's Runtime right now, guarded like every Runtime call a
    /// page can lack.
    /// </summary>
    public static string SetScript(int percent) =>
        "window.ExiledUi&&window.ExiledUi.set(" + Factor(Clamp(percent)) + ")";

    /// <summary>
    /// The script that sizes ONE mod's own UI. Percent 0 or less passes 0, which takes the Toolkit's
    /// UiScale setting instead.
    /// </summary>
    public static string ModScript(string mod, int percent) =>
        "window.ExiledUi&&window.ExiledUi.mod&&window.ExiledUi.mod(\"" + CheckedName(mod) + "\"," +
        (percent > 0 ? Factor(Clamp(percent)) : "0") + ")";

    /// <summary>
    /// A mod's sizing name exactly as it travels in the script: letters, digits, dots, dashes and
    /// underscores -- anything else could break out of the string it is spliced into.
    /// </summary>
    public static string CheckedName(string mod)
    {
        // Rejection is by exception, so a caller never gets a script built around a bad name.
        if (string.IsNullOrEmpty(mod))
            throw new ArgumentException("a mod name is needed", nameof(mod));
        // Only the ASCII ranges pass, so quotes, backslashes and non-ASCII letters all fail; the
        // name sits inside a double-quoted script string.
        foreach (char c in mod)
            if (!(c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '.'
                or '-' or '_'))
                throw new ArgumentException("a mod name may hold only letters, digits, dots, dashes and underscores: " + mod, nameof(mod));
        return mod;
    }

    /// <summary>
    /// A mod's id as the name shown for it: a space goes before each capital that follows a lowercase
    /// letter or a digit.
    /// </summary>
    public static string DisplayName(string mod)
    {
        var name = new StringBuilder(mod.Length + 4);
        for (int i = 0; i < mod.Length; i++)
        {
            // MyModV2 becomes My Mod V2 and Mod2Go becomes Mod2 Go, while HTTPServer stays whole
            // because each of its capitals follows another capital.
            if (i > 0 && char.IsUpper(mod[i]) && char.IsLetterOrDigit(mod[i - 1])
                && !char.IsUpper(mod[i - 1]))
                name.Append(' ');
            name.Append(mod[i]);
        }
        return name.ToString();
    }

    /// <summary>The description a mod's size setting reads by, in both languages.</summary>
    public static string ModDescription(string displayName) =>
        $"How big {displayName}'s windows, panels and messages are, in percent, from {Min} to {Max}. Set it to 0 to use the UiScale setting from Exiled's Toolkit instead.\n" +
        $"{displayName} 的窗口、面板和提示的大小（百分比），范围 {Min} 到 {Max}。设为 0 时改用 Exiled's Toolkit 的 UiScale 设置。";

    /// <summary>
    /// Writes the factor in invariant culture: 150 gives 1.5 and 75 gives 0.75, never with a comma.
    /// A ModScript percent of 10 clamps to 75 first, so it also gives 0.75.
    /// </summary>
    private static string Factor(int percent) => (percent / 100.0).ToString(CultureInfo.InvariantCulture);
}

/*
 * Builds JavaScript expressions for a game-menu page; each uses the page's menu object when it
 * exists and otherwise posts the noscript message, which GameMenuCommand parses as NoScript.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoldeZo.Core;

/// <summary>
/// The scripts the controller runs in a game-menu page: the probe for the page's
/// menu object and the call that hands it the row list. Where the page has no such
/// object, the script posts the no-script reply back through the bridge.
/// </summary>
internal static class GameMenuScript
{
    public const string Global = "window.__soldezogamemenu";

    public const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|toolkitgamemenu|noscript')";

    public const string Probe = Global + "||" + NoScriptReply;

    /// <summary>
    /// With no rows this becomes set([]); each row adds one JSON object to the array, separated by
    /// commas.
    /// </summary>
    public static string Set(IEnumerable<GameMenuRow> rows) =>
        $"{Global}?{Global}.set([{string.Join(",", rows.Select(RowJson))}]):{NoScriptReply}";

    /// <summary>
    /// Order is written with the invariant culture, so its text does not follow the player's locale
    /// settings.
    /// </summary>
    private static string RowJson(GameMenuRow row) =>
        $"{{\"id\":{ToastScript.Str(row.Id)},\"label\":{ToastScript.Str(row.Label)},\"spot\":{ToastScript.Str(row.Spot)}," +
        $"\"order\":{row.Order.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
        $"\"accent\":{ToastScript.Str(row.Accent)},\"wanted\":{(row.IsWanted ? "true" : "false")}}}";
}

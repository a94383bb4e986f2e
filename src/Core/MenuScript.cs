/*
 * Builds JavaScript strings for the page: a probe for the menu global, a close call, and a call
 * that replaces the menu's rows. The probe and the row call fall back to posting the noscript
 * message that MenuCommand parses as NoScript.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SoldeZo.Core;

/*
 * The browser end of the inline menu: script bodies for ExecuteJs. Where our global is missing, the
 * script answers with a "noscript" message instead of failing in silence.
 */
internal static class MenuScript
{
    // All our state lives here, and none of it outside it.
    public const string Global = "window.__soldezomenu";

    // The reply sent when the menu script is not present on the page.
    public const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|toolkitmenu|noscript')";

    // Our global if it is there, otherwise the no-script reply.
    public const string Probe = $"{Global}||{NoScriptReply}";

    public const string Close = "window.__soldezomenu&&window.__soldezomenu.close()";

    // Every row, every call: the list is set whole, never appended to.
    public static string Set(IEnumerable<MenuRow> rows)
        => $"{Global}?{Global}.set([{string.Join(",", rows.Select(RowJson))}]):{NoScriptReply}";

    /// <summary>
    /// Emits one JSON object per row. String fields pass through ToastScript.Str, the order uses
    /// the invariant culture so its text does not depend on the game's locale, and the two flags
    /// become the literals true or false.
    /// </summary>
    private static string RowJson(MenuRow row)
        => $"{{\"id\":{ToastScript.Str(row.Id)},\"label\":{ToastScript.Str(row.Label)},\"title\":{ToastScript.Str(row.Title)},\"icon\":{ToastScript.Str(row.Icon)}," +
           $"\"order\":{row.Order.ToString(CultureInfo.InvariantCulture)},\"wanted\":{(row.IsWanted ? "true" : "false")}," +
           $"\"hotkey\":{ToastScript.Str(row.Hotkey)},\"stations\":{(row.Stations ? "true" : "false")}}}";
}

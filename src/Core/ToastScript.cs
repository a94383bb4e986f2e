/*
 * Turns page operations into script text. Apply wraps the JSON from Json in a call on the page's
 * global object, or posts the same no-script reply Probe sends when that object is missing. Each
 * operation becomes one object with an op field, and the toast ops share ToastFields. Text goes
 * through Str and numbers use invariant culture, so the output does not depend on the machine's
 * locale.
 */
using System.Globalization;

namespace SoldeZo.Core;

/// <summary>
/// The script the page adapters share, so every page runs the same toasts.
/// </summary>
internal static class ToastScript
{
    /// <summary>
    /// This global is tested before each call, so a page without the Toolkit script answers with
    /// the no-script reply instead of throwing.
    /// </summary>
    public const string Global = "window.__soldezo";

    /// <summary>
    /// A script that reports back to the caller that this page holds no Toolkit script.
    /// </summary>
    public const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|toolkit|noscript')";

    /// <summary>
    /// A script that reports, through the same reply, when this page's Toolkit script is absent -- so a
    /// caller that must inject it can do so only when it is missing.
    /// </summary>
    public const string Probe = "window.__soldezo||window.vuplex&&window.vuplex.postMessage('slmod|toolkit|noscript')";

    /// <summary>The operations as script: applied where the page is, in the order they were asked for.</summary>
    public static string Apply(IEnumerable<PageOp> ops) =>
        Global + "?" + Global + ".apply(" + Json(ops) + "):" + NoScriptReply;

    /// <summary>The operations as JSON, in order.</summary>
    public static string Json(IEnumerable<PageOp> ops) =>
        "[" + string.Join(",", ops.Select(OpJson)) + "]";

    /// <summary>A string as script source, safe for any character a modder's text holds.</summary>
    public static string Str(string? text) => SoldeZo.Web.JsText.Literal(text);

    /// <summary>The kind's wire and DOM name.</summary>
    public static string KindName(ToastKind kind) => kind switch
    {
        ToastKind.Success => "success",
        ToastKind.Warning => "warning",
        ToastKind.Error => "error",
        _ => "info"
    };

    /// <summary>The place's wire and DOM name.</summary>
    public static string PositionName(ToastPosition position) => position switch
    {
        ToastPosition.TopRight => "top-right",
        ToastPosition.TopLeft => "top-left",
        ToastPosition.BottomRight => "bottom-right",
        ToastPosition.BottomLeft => "bottom-left",
        _ => "hud"
    };

    /// <summary>
    /// A Remove of id 3 becomes {"op":"remove","id":3}, and Apply wraps a list of such objects in
    /// the guarded apply call. Any other PageOp subtype throws.
    /// </summary>
    private static string OpJson(PageOp op) => op switch
    {
        PageOp.Place place => "{\"op\":\"place\",\"pos\":" + Str(PositionName(place.Position)) + "}",
        PageOp.Show show => "{\"op\":\"show\"," + ToastFields(show.Toast) + "}",
        PageOp.Merge merge => "{\"op\":\"merge\"," + ToastFields(merge.Toast) + "}",
        PageOp.Replace replace => $"{{\"op\":\"replace\",\"old\":{Number(replace.OldId.Value)},{ToastFields(replace.Toast)}}}",
        PageOp.Remove remove => "{\"op\":\"remove\",\"id\":" + Number(remove.Id.Value) + "}",
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null)
    };

    /// <summary>
    /// These are the fields every toast op carries. Click is only a flag: the closure itself never
    /// reaches the page.
    /// </summary>
    private static string ToastFields(ToastView toast)
    {
        var c = toast.Content;
        // Count and ms are written as bare integers; items come last and carry their own leading
        // comma.
        return $"\"id\":{Number(toast.Id.Value)},\"source\":{Str(c.Source)},\"title\":{Str(c.Title)},\"body\":{Str(c.Body)}," +
               $"\"kind\":{Str(KindName(c.Kind))},\"icon\":{Str(c.Icon)},\"count\":{Number(toast.Count)},\"ms\":{Number(toast.Milliseconds)},\"click\":{Bool(toast.HasClick)}" +
               ItemsField(c.Items);
    }

    // Items travel only when the toast has them: an itemless toast's script is the same as without this field.
    private static string ItemsField(ToastItems items) => items.List.Count == 0
        ? ""
        : ",\"items\":[" + string.Join(",", items.List.Select(item =>
            $"{{\"label\":{Str(item.Label)},\"icon\":{Str(item.Icon)},\"count\":{Number(item.Count)}}}")) + "]";

    /// <summary>
    /// Invariant culture keeps digits plain, for example -1234 with no group separators and no
    /// locale-specific minus sign.
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// JSON needs lowercase true and false, which bool.ToString does not give.
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";
}

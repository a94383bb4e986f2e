/*
 * Defines the fixed names of four button styles and two icon-colour modes, maps any stored or
 * typed value back onto those names, and turns the choice into a page script call. Settings text
 * and choice tags come in English and Chinese for a mod manager, and each style tag carries a
 * small HTML preview built here. The preview draws three sample tool buttons with inline CSS and
 * SVG, colouring each icon from a hue through Plate, Dim and Lit, which rely on Mix to blend hex
 * colours. Everything is static and holds no state beyond the constant tables.
 */
using System;

namespace SoldeZo.Core;

// How the tool buttons in the game's icon column (and the buttons that mods add to that column) are drawn.
// The page is told the chosen style through SetScript and repaints every button there. The names are part
// of the script and the settings, so they never change once a mod depends on them.
internal static class HudStyle
{
    public const string Lamplight = "Lamplight"; // the house dark-brown toolsmith buttons
    public const string FieldKit = "FieldKit";   // olive canvas buttons, stitching, badges, taped labels
    public const string Signal = "Signal";       // dark filter buttons, lit on/off cue, press dims
    public const string Classic = "Classic";     // the game's own buttons, only the icons change

    /// <summary>
    /// KnownStyle falls back to this, so a null, blank or unknown style value becomes Lamplight.
    /// </summary>
    public const string DefaultStyle = Lamplight;

    // How each tool's icon is coloured under Lamplight and Signal. Under FieldKit the icon is always
    // bone white; under Classic it is always the game's own greyscale.
    public const string PerTool = "PerTool";   // each tool keeps its own colour (the designed look)
    public const string One = "One";           // every enabled icon is the style's one colour

    /// <summary>
    /// KnownIconColours falls back to this, so a null or unknown icon colour value becomes PerTool.
    /// </summary>
    public const string DefaultIconColours = PerTool;

    // Extra detail on top of a style: spring press, walk loading stripe, stamped count, label tape. FieldKit
    // always has these; Classic never can. The toggle is how a player who likes the bare buttons gets them.
    public const bool DefaultExtras = true;

    /// <summary>
    /// Builds a new array on every call, so each caller owns its copy. Every entry is a
    /// "key=choice=text" string. The preview entries call Preview for each of the four styles, so
    /// that markup is generated again each time.
    /// </summary>
    public static object[] StyleTags() => new object[]
    {
        "ModManager.ChoiceZh=" + Lamplight + "=灯火",
        "ModManager.ChoiceZh=" + FieldKit + "=野外装备",
        "ModManager.ChoiceZh=" + Signal + "=信号灯",
        "ModManager.ChoiceZh=" + Classic + "=经典",
        // The manager shows this markup next to the choices instead of a picture.
        "ModManager.ChoicePreview=" + Lamplight + "=" + Preview(Lamplight),
        "ModManager.ChoicePreview=" + FieldKit + "=" + Preview(FieldKit),
        "ModManager.ChoicePreview=" + Signal + "=" + Preview(Signal),
        "ModManager.ChoicePreview=" + Classic + "=" + Preview(Classic),
    };

    /// <summary>
    /// Known checks values against these lists in this order. Any value not found in a list is
    /// replaced by that list's default.
    /// </summary>
    public static readonly string[] Styles = { Lamplight, FieldKit, Signal, Classic };
    public static readonly string[] IconColourChoices = { PerTool, One };
    public static readonly object[] IconColourTags = { "ModManager.ChoiceZh=" + PerTool + "=按工具区分", "ModManager.ChoiceZh=" + One + "=统一颜色" };

    /// <summary>
    /// Each description holds the English text, then a newline, then the Chinese text.
    /// </summary>
    public const string StyleDescription = "How the tool buttons on the left of the HUD look, including the buttons mods add there and the game's phone and bag buttons. Lamplight: dark brown buttons with each tool's icon in its own colour. FieldKit: olive canvas buttons with stitching that press down like keys. Signal: dark buttons with each tool's icon lit up in its own colour. Classic: the game's normal grey buttons and icons. Changes show right away. Default: Lamplight.\nHUD 左侧工具按钮的样式，包括模组加在那里的按钮，以及游戏的手机和背包按钮。灯火：深棕色按钮，每个工具的图标各有颜色。野外装备：带缝线的橄榄色帆布按钮，按下时像键盘按键一样下沉。信号灯：深色按钮，每个工具的图标以各自的颜色发光。经典：游戏默认的灰色按钮和图标。改动会立即生效。默认「灯火」。";
    public const string IconColoursDescription = "The colour of the icons on the tool buttons. PerTool: each tool's icon has its own colour, so you can find a tool by its colour. One: every icon is amber in Lamplight and bone white in FieldKit. Signal always gives each tool its own colour, and Classic always shows the game's normal icons. Changes show right away. Default: PerTool.\n工具按钮上图标的颜色。按工具区分：每个工具的图标各有颜色，可以凭颜色找到工具。统一颜色：「灯火」中所有图标为琥珀色，「野外装备」中为骨白色。「信号灯」始终按工具区分颜色，「经典」始终显示游戏默认的图标。改动会立即生效。默认「按工具区分」。";
    public const string ExtrasDescription = "Gives Lamplight and Signal the extra details of the FieldKit style: buttons that press down like keys, a moving striped bar on a button with something new, stamped number badges and tooltips that look like paper tags. FieldKit always has them and Classic never does. Changes show right away. Default: on.\n为「灯火」和「信号灯」加上「野外装备」样式的细节：按下时像键盘按键一样下沉的按钮、有新内容的按钮底部会动的条纹、盖章样式的数字角标，以及纸签样式的提示。「野外装备」始终带有这些细节，「经典」从不带有。改动会立即生效。默认开启。";

    /// <summary>
    /// The canonical spelling is returned: " fieldkit " is trimmed, matched without regard to case
    /// and comes back as "FieldKit". Null, empty or "Neon" come back as Lamplight.
    /// </summary>
    public static string KnownStyle(string value) => Known(value, Styles, DefaultStyle);
    public static string KnownIconColours(string value) => Known(value, IconColourChoices, DefaultIconColours);

    /// <summary>
    /// Returns the matching element of choices, never the input itself, so callers can compare the
    /// result with the constants using ==.
    /// </summary>
    static string Known(string value, string[] choices, string fallback)
    {
        foreach (var c in choices)
            if (string.Equals(c, value?.Trim(), StringComparison.OrdinalIgnoreCase))
                return c;
        return fallback;
    }

    // The page function called when a style changes. It repaints every button on the left column right away.
    public static string SetScript(string style, string iconColours, bool extras)
        => "window.__soldezodock&&window.__soldezodock.look&&window.__soldezodock.look('"
           + KnownStyle(style) + "'," + (KnownIconColours(iconColours) == One ? "true" : "false") + "," + (extras ? "true" : "false") + ")";

    // What a style looks like at a glance: three tool buttons in the idle and lit colours. Each entry holds
    // the tool's hue, its plain icon for Classic, and the icon's parts ('b' drawn dim, 'f' drawn lit).
    static readonly (string Hue, string Lit, string[] Svg)[] PreviewTools =
    {
        ("#ee7a3e", "M3 3h18v3H3V3zm2 4h2v10H5V7zm5 0h2v10h-2V7zm5 0h2v10h-2V7zm4 0h2v10h-2V7zM3 18h18v3H3v-3z",
            new[] { "bM2 1.8h20v1.9H2zM2 20.1h20v2.1H2zM2.6 3.7h1.6v16.4H2.6zM19.8 3.7h1.6v16.4h-1.6z",
                    "fM7 16.2a5 4 0 1 0 10 0a5 4 0 1 0-10 0zM9 11.2a3 3 0 1 0 6 0a3 3 0 1 0-6 0zM9.4 6.6a1.1 3 0 1 0 2.2 0a1.1 3 0 1 0-2.2 0zM12.4 6.6a1.1 3 0 1 0 2.2 0a1.1 3 0 1 0-2.2 0z",
                    "bM6.6 3.7h1.1v16.4H6.6zM16.3 3.7h1.1v16.4h-1.1z" }),
        ("#f5dc4a", "M13 2L4 14h6l-1 8 9-12h-6z",
            new[] { "bM2 12a10 10 0 1 0 20 0a10 10 0 1 0-20 0z",
                    "fM13.8 3.4L6.6 13.4h4.8l-1.3 7.2 7.3-10.2h-4.9z" }),
        ("#52cdb9", "M4 4h16a1 1 0 0 1 1 1v4H3V5a1 1 0 0 1 1-1zm-1 7h7v2h4v-2h7v8a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1z",
            new[] { "bM2.6 11.4h18.8v9a1.2 1.2 0 0 1-1.2 1.2H3.8a1.2 1.2 0 0 1-1.2-1.2zM2.6 10.2V8.2A5 5 0 0 1 7.6 3.2h8.8a5 5 0 0 1 5 5v2z",
                    "fM5.8 3.6h2v18H5.8zM16.2 3.6h2v18h-2zM10.2 8.4h3.6v5.4h-3.6z" }),
    };

    /// <summary>
    /// The style is normalised first, so an unknown name previews as Lamplight. The preview always
    /// uses each tool's own hue, because the icon colour and extras settings are not passed in.
    /// </summary>
    public static string Preview(string style)
    {
        style = KnownStyle(style);
        var html = new System.Text.StringBuilder("<div style=\"display:inline-flex;gap:5px;padding:5px;border-radius:5px;background:#2a1f14\">");
        // The tuple's second field is deconstructed here as icon. It is the single-path icon used
        // only for Classic.
        foreach (var (hue, icon, svg) in PreviewTools)
        {
            html.Append("<div style=\"width:34px;height:34px;display:flex;align-items:center;justify-content:center;box-sizing:border-box;").Append(Plate(style, hue)).Append("\"><svg viewBox=\"0 0 24 24\" width=\"20\" height=\"20\">");
            // Classic draws the plain icon in one fixed grey. The other styles draw every part:
            // its first character picks Dim for 'b' or Lit for anything else, and the rest is the
            // path data. So "bM2 12..." is drawn dim from "M2 12...".
            if (style == Classic)
                html.Append("<path fill=\"#ddd\" d=\"").Append(icon).Append("\"/>");
            else
                foreach (var part in svg)
                    html.Append("<path fill=\"").Append(part[0] == 'b' ? Dim(style, hue) : Lit(style, hue)).Append("\" d=\"").Append(part[1..]).Append("\"/>");
            html.Append("</svg></div>");
        }
        return html.Append("</div>").ToString();
    }

    // The button plate of each style: a 1px border, every button square, and under FieldKit a dashed inset
    // line drawn inside the border.
    static string Plate(string style, string hue) => style switch
    {
        Lamplight => "border-radius:5px;background:linear-gradient(#34291c,#1c1510);border:1px solid #6b5020",
        FieldKit => "border-radius:3px;background:linear-gradient(#5b5a3c,#3e3d28);border:1px solid #1f1e15;outline:1px dashed #a5a088;outline-offset:-4px",
        Signal => "border-radius:6px;background:linear-gradient(#24201b,#15120e);border:1px solid #2c2925;box-shadow:inset 0 2px 0 " + hue,
        _ => "border-radius:4px;background:#3c3c3c;border:1px solid #5d5d5d",
    };

    /// <summary>
    /// Blends the hue into a per-style base colour, keeping 52% of the hue for Lamplight, 40% for
    /// FieldKit and 58% otherwise. The default arm serves Signal, since Preview never asks Dim for
    /// Classic.
    /// </summary>
    static string Dim(string style, string hue) => style switch
    {
        Lamplight => Mix(hue, .52, "#1c1510"),
        FieldKit => Mix(hue, .40, "#8c875c"),
        _ => Mix(hue, .58, "#15120e"),
    };

    // The active tool button: FieldKit paints the icon bone white whatever the colour setting is.
    static string Lit(string style, string hue) => style == FieldKit ? Mix(hue, .62, "#f3ebd1") : hue;

    // A two-colour mix rounded half away from zero, each component from two hex digits.
    public static string Mix(string a, double share, string b)
    {
        var sb = new System.Text.StringBuilder("#");
        // Reads characters 1, 3 and 5, which skips the leading '#'. Both inputs must therefore be
        // '#' followed by at least six hex digits, or Substring or Convert throws. share weights
        // a, and 1 - share weights b.
        for (var i = 1; i < 7; i += 2)
        {
            var x = Convert.ToInt32(a.Substring(i, 2), 16);
            var y = Convert.ToInt32(b.Substring(i, 2), 16);
            // Example: Mix("#ff0000", .5, "#000000") gives red 255 × .5 + 0 = 127.5, which rounds
            // away from zero to 128 and is written "80". The result is "#800000", since x2 writes
            // two lowercase digits.
            sb.Append(((int)Math.Round(x * share + y * (1 - share), MidpointRounding.AwayFromZero)).ToString("x2"));
        }
        return sb.ToString();
    }
}

/*
 * Keeps the extra buttons for the pause and title menus. Add stores each button by Id and gives a
 * board a copy that holds only strings and numbers, with the place turned into a text code. The
 * internal calls pass the board's pending output through a filter that looks up each Id's button
 * and asks the caller whether to show it. They then report what was shown or reset the page. One
 * lock guards both stores, so they change together.
 */
namespace SoldeZo;

public sealed class GameMenuButton
{
    public GameMenuButton(string id, string label, GameMenuPlace place, Action onClick)
    {
        Id = id ?? throw new ArgumentNullException("id");
        Label = label ?? throw new ArgumentNullException("label");
        Place = place;
        OnClick = onClick ?? throw new ArgumentNullException("onClick");
    }
    public string Id { get; }
    public string Label { get; }
    public string ChineseLabel { get; init; } = "";
    public GameMenuPlace Place { get; }
    public int Order { get; init; } = 500;
    public string Accent { get; init; } = "";
    public Func<bool>? IsShown { get; init; }
    public Action OnClick { get; }
}

public static class GameMenu
{
    private static readonly object Gate = new();
    private static readonly Core.GameMenuBoard Board = new();
    /// <summary>
    /// Ids are compared ordinally, so adding a button whose Id is already stored replaces it.
    /// </summary>
    private static readonly Dictionary<string, GameMenuButton> Buttons = new(StringComparer.Ordinal);

    public static void Add(GameMenuButton button)
    {
        if (button is null) throw new ArgumentNullException("button");
        lock (Gate)
        {
            // Spot runs before either store is touched, so an unknown place throws and leaves both
            // unchanged; a null Accent reaches the board as "".
            Board.Put(new Core.GameMenuItem(button.Id, button.Label, button.ChineseLabel, Spot(button.Place), button.Order, button.Accent ?? ""));
            Buttons[button.Id] = button;
        }
    }

    public static bool Remove(string id)
    {
        lock (Gate)
        {
            Buttons.Remove(id);
            // The dictionary entry is dropped either way; the result reports only what the board
            // returned.
            return Board.Remove(id);
        }
    }

    internal static GameMenuButton? Find(string id)
    {
        lock (Gate) return Buttons.TryGetValue(id, out var button) ? button : null;
    }

    internal static string Pending(bool isChinese, Func<GameMenuButton, bool> isShown)
    {
        // Ids the board holds but Buttons lacks are filtered out as not shown.
        lock (Gate) return Board.Pending(isChinese, id => Buttons.TryGetValue(id, out var button) && isShown(button));
    }

    internal static void Shown(string script) { lock (Gate) Board.Shown(script); }

    internal static void PageReset() { lock (Gate) Board.PageReset(); }

    /// <summary>
    /// Each known place maps to a fixed code: PauseTop gives "top", PauseBottom gives "bottom" and
    /// Title gives "title"; any other value throws.
    /// </summary>
    private static string Spot(GameMenuPlace place) => place switch
    {
        GameMenuPlace.PauseTop => "top",
        GameMenuPlace.PauseBottom => "bottom",
        GameMenuPlace.Title => "title",
        _ => throw new ArgumentOutOfRangeException("place", place, "unknown menu place"),
    };
}

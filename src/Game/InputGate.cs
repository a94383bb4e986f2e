/*
 * Opens and closes a window's input in one step. Closed must be passed the same name as Opened,
 * since both the hotkey hold and the click capture are keyed by it.
 */
namespace SoldeZo.Game;

/// <summary>
/// A mod window's input: while one is open, the game's own hotkeys stay off and every click goes to the page.
/// </summary>
public static class InputGate
{
    public static void Opened(string window)
    {
        HotkeyGate.Hold(window);
        ClickRouting.Capture(window, true);
    }

    public static void Closed(string window)
    {
        HotkeyGate.Release(window);
        ClickRouting.Capture(window, false);
    }
}

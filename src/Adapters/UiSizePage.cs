/*
 * Holds the UI scale for one page and replays it onto that page. Set and SetMod store their values
 * at any time but send scripts only after Install. Install sends the current scale and every
 * stored mod scale, so values set before the page existed are not lost.
 */
using SoldeZo.Core;
using SoldeZo.Web;
using System.Collections.Generic;

namespace SoldeZo.Adapters;

/// <summary>
/// The window-size page: the toolkit's UI scale and each mod's window scale, sent to the page once it is installed and again on every change.
/// </summary>
internal sealed class UiSizePage
{
    private readonly WebPage _page;
    private readonly Dictionary<string, int> _mods = [];

    /// <summary>
    /// Until Install runs, changes are only stored. Sending to a page that is not installed would
    /// drop them.
    /// </summary>
    private bool _hasInstalled;
    private int _percent = UiSize.Default;

    public UiSizePage(WebPage page)
    {
        _page = page;
    }

    public void Install()
    {
        _page.Install();
        _hasInstalled = true;
        // The toolkit's scale goes first, then each mod's stored scale, in dictionary order.
        _page.Send(UiSize.SetScript(_percent));
        foreach (var entry in _mods)
            _page.Send(UiSize.ModScript(entry.Key, entry.Value));
    }

    public void Set(int percent)
    {
        // Stored clamped, so the value sent later by Install is always in UiSize's range.
        _percent = UiSize.Clamp(percent);
        if (_hasInstalled)
            _page.Send(UiSize.SetScript(_percent));
    }

    public void SetMod(string mod, int percent)
    {
        UiSize.CheckedName(mod);
        // A percent of zero or below removes the mod, so Install no longer sends a scale for it.
        if (percent > 0)
            _mods[mod] = UiSize.Clamp(percent);
        else
            _mods.Remove(mod);
        if (_hasInstalled)
            _page.Send(UiSize.ModScript(mod, percent));
    }
}

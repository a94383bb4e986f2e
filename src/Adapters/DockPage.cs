/*
 * Remembers the button size and the look, and sends both to the dock page after every install.
 * Each change is sent at once, but only after the first install, because before that the value is
 * only kept for when it happens.
 */
using SoldeZo.Core;
using SoldeZo.Web;

namespace SoldeZo.Adapters;

internal sealed class DockPage(WebPage page)
{
    private readonly WebPage _page = page;
    private bool _hasInstalled;
    /// <summary>
    /// The size used until Set is called.
    /// </summary>
    private int _percent = ButtonSize.Default;
    private string _look = HudStyle.SetScript(HudStyle.DefaultStyle, HudStyle.DefaultIconColours, HudStyle.DefaultExtras);

    /// <summary>Puts it in and remembers, so a page that was put in again can be sent the things that were said while it was away.</summary>
    public void Install()
    {
        _page.Install();
        _hasInstalled = true;
        // Both are sent after Install, since a page just put in has neither.
        _page.Send(ButtonSize.SetScript(_percent));
        _page.Send(_look);
    }

    public void Set(int percent)
    {
        // The clamped value is what is kept, so a later install sends the same value that Set
        // sent.
        _percent = ButtonSize.Clamp(percent);
        if (_hasInstalled) _page.Send(ButtonSize.SetScript(_percent));
    }

    /// <summary>The look-and-feel of the buttons and icons. Sent now if the page is up, and again whenever it is put in.</summary>
    public void SetLook(string style, string iconColours, bool extras)
    {
        _look = HudStyle.SetScript(style, iconColours, extras);
        if (_hasInstalled) _page.Send(_look);
    }
}

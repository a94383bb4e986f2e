/*
 * Lets a modification set its own window scale. Set checks the name, passes the percent to the
 * loaded UI and logs the result. Bind adds an Interface/UiScale setting from 0 to 200 and watches
 * it, so every change calls Set.
 */
using BepInEx.Configuration;

namespace SoldeZo;

public static class ModUiSize
{
    public static void Set(string mod, int percent)
    {
        Core.UiSize.CheckedName(mod);
        (Adapters.ToastTicker.Ui ?? throw new InvalidOperationException("Exiled's Toolkit has not loaded yet")).SetMod(mod, percent);
        // A positive percent is logged at its clamped value; zero or less means the windows follow
        // UiScale.
        Adapters.ToastTicker.Log(percent > 0 ? $"{mod} windows drawn at {Core.UiSize.Clamp(percent)}%" : mod + " windows follow UiScale");
    }

    public static ConfigEntry<int> Bind(ConfigFile config, string mod, string? displayName = null, string? description = null)
    {
        if (config is null) throw new ArgumentNullException("config");
        Core.UiSize.CheckedName(mod);
        var setting = config.Bind("Interface", "UiScale", 0, new ConfigDescription(description ?? Core.UiSize.ModDescription(displayName ?? Core.UiSize.DisplayName(mod)), new AcceptableValueRange<int>(0, Core.UiSize.Max)));
        // hasSent skips the starting 0, so the default sends nothing. Starting at 0, moving to 150
        // sends 150, and moving back to 0 then sends 0.
        var hasSent = false;
        LiveSettings.Watch(setting, percent =>
        {
            if (percent <= 0 && !hasSent) return;
            Set(mod, percent);
            hasSent = true;
        });
        return setting;
    }
}

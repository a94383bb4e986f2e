/*
 * Sends JavaScript to the game's Web UI view, finding the view through the UI system on each call.
 * It reports false when the view isn't built yet or when ExecuteJavaScript throws, and in that
 * second case it hands back the exception.
 */
using SoldeZo.Game;
using SoldeZo.Kit;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;

namespace SoldeZo.Web;

/// <summary>Runs a JavaScript snippet in the game's own Web UI page, saying whether the send left and what it threw.</summary>
public static class WebUi
{
    /// <summary>Runs the snippet and judges the send by whether it left.</summary>
    public static bool TryRun(string javaScript, out Exception failure)
        => Run(View(), javaScript, null, out failure);

    /// <summary>Runs the snippet and offers its result to <paramref name="replies"/> under a call number of its own.</summary>
    public static bool TryRun(string javaScript, ReplySlot replies, out Exception failure)
    {
        if (replies == null) throw new ArgumentNullException(nameof(replies));
        var view = View();
        // Without a view no call number is opened, so the reply slot never waits for an answer
        // that cannot come.
        if (view == null) return Run(null, javaScript, null, out failure);

        int call = replies.Open();
        // A null result is offered as an empty string, and the managed delegate is converted to
        // the Il2Cpp action that the view expects.
        return Run(view, javaScript, new Action<string>(result => replies.Offer(call, result ?? "")), out failure);
    }

    /// <summary>Runs the snippet and hands its result to <paramref name="onResult"/>.</summary>
    public static bool TryRun(string javaScript, Il2CppSystem.Action<string> onResult, out Exception failure)
        => Run(View(), javaScript, onResult ?? throw new ArgumentNullException(nameof(onResult)), out failure);

    /// <summary>The page the game renders the Web UI into, or null before the layer and its view are both built.</summary>
    private static IWebView View()
        => GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;

    /// <summary>Sends the snippet, saying whether it left and what it threw.</summary>
    private static bool Run(IWebView webView, string javaScript, Il2CppSystem.Action<string> onResult, out Exception failure)
    {
        failure = null;
        // False with a null failure means there is no view; false with a failure means the view
        // threw.
        if (webView == null) return false;
        try { webView.ExecuteJavaScript(javaScript, onResult); return true; }
        catch (Exception ex) { failure = ex; return false; }
    }
}

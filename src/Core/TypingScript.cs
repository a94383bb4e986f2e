/*
 * Holds a script that calls blur() on the loader's typing global only when that global exists.
 */
namespace SoldeZo.Core;

/// <summary>The JavaScript handshake with the loader; every script names the loader's typing flag identically.</summary>
internal static class TypingScript
{
    private const string Global = "window.__soldezotyping";
    public const string Blur = Global + "&&" + Global + ".blur()";
}

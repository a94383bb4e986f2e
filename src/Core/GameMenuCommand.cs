/*
 * Turns a bridge message into a typed game-menu command; a missing prefix, a malformed body or a
 * run id that MenuBoard rejects all yield Unknown carrying the full original text.
 */
using System;

namespace SoldeZo.Core;

/// <summary>
/// What a game-menu page may say, in the form the bridge reports it: slmod|
/// toolkitgamemenu|&lt;body&gt;. <c>run</c> carries the id of a row, and only a valid
/// id is accepted. Anything else is parsed into <c>Unknown</c>.
/// </summary>
internal abstract record GameMenuCommand
{
    public const string Prefix = "slmod|toolkitgamemenu|";

    public static GameMenuCommand Parse(string message) =>
        message.StartsWith(Prefix, StringComparison.Ordinal)
            ? ParseBody(message[Prefix.Length..])
            : new Unknown(message);

    private static GameMenuCommand ParseBody(string body)
    {
        // Splitting on every pipe means run|a|b has three parts and falls through to Unknown,
        // while diag text keeps its own pipes because it is cut from body.
        var parts = body.Split('|');
        return parts switch
        {
            [var word] when word == "ready" => new Ready(),
            [var word] when word == "noscript" => new NoScript(),
            [var word, var id] when word == "run" && MenuBoard.IsValidId(id) => new Run(id),
            [var word, _, ..] when word == "diag" => new Diagnostic(body["diag|".Length..]),
            _ => new Unknown(Prefix + body)
        };
    }

    public sealed record Ready : GameMenuCommand;

    public sealed record NoScript : GameMenuCommand;

    public sealed record Run(string Id) : GameMenuCommand;

    /// <summary>A diagnostic text sent by the page.</summary>
    public sealed record Diagnostic(string Text) : GameMenuCommand;

    public sealed record Unknown(string Text) : GameMenuCommand;
}

/*
 * Parses a message string from the page into one of a closed set of command records for callers to
 * switch on; any prefix, command or argument check that fails yields Unknown rather than an
 * exception.
 */
using System;

namespace SoldeZo.Core;

/*
 * The inline menu's wire protocol. A message is "slmod|toolkitmenu|" followed by a command and its
 * arguments; anything else is Unknown, never a throw - a stranger's vuplex message must not be able to
 * crash the game.
 */
internal abstract record MenuCommand
{
    public const string Prefix = "slmod|toolkitmenu|";

    /// <summary>
    /// Private so only the nested records below can derive, which keeps the set of commands closed.
    /// </summary>
    private MenuCommand()
    {
    }

    public static MenuCommand Parse(string message)
    {
        if (!message.StartsWith(Prefix, StringComparison.Ordinal))
            return new Unknown(message);

        var body = message[Prefix.Length..];
        // Split always returns at least one element, so args[0] exists even for a bare prefix,
        // which falls through to Unknown.
        var args = body.Split('|');

        return args[0] switch
        {
            "ready" when args.Length == 1 => new Ready(),
            "noscript" when args.Length == 1 => new NoScript(),
            "run" when args.Length == 2 && MenuBoard.IsValidId(args[1]) => new Run(args[1]),
            "open" when args.Length == 2 && args[1] is "1" or "0" => new Open(args[1] == "1"),
            "diag" when args.Length > 1 => new Diagnostic(body["diag|".Length..]),
            _ => new Unknown(message),
        };
    }

    public sealed record Ready : MenuCommand;
    public sealed record NoScript : MenuCommand;
    public sealed record Run(string Id) : MenuCommand;
    public sealed record Open(bool IsOpen) : MenuCommand;
    public sealed record Diagnostic(string Text) : MenuCommand;
    public sealed record Unknown(string Text) : MenuCommand;
}

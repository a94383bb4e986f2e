/*
 * Holds one wording in two languages and picks between them by a flag each time it is said, so
 * nothing has to be rebuilt when the language changes. Arguments are filled in with the invariant
 * culture. Counted chooses its singular or plural Phrase by the count and always passes the count
 * as argument `{0}`, ahead of the caller's own arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoldeZo.Kit;

/// <summary>
/// Something the game or the toolkit says, in the game's own English wording and in Chinese.
/// </summary>
/// <remarks>
/// <para>
/// All the words a mod shows are in one of the two languages. Keeping both here, on a value that neither knows about, means changing the language changes the words at once, with no restart and nothing to wait for.
/// </para>
/// <para>
/// <see cref="En"/> is the game's own wording, so a mod reads as part of the game. The toolkit's own words sit in the same place in both languages.
/// </para>
/// </remarks>
public readonly record struct Phrase(string En, string Zh)
{
    /// <summary>The right wording for the language in use.</summary>
    public string Pick(bool isChinese) => isChinese ? Zh : En;

    /// <summary>The right wording for the language in use, with arguments filled in.</summary>
    public string Say(bool isChinese, params object[] args) => string.Format(CultureInfo.InvariantCulture, Pick(isChinese), args);

    /// <summary>A wording that is the game's own: the same in English and in Chinese, because it can only be said in one language here.</summary>
    public static Phrase FromGame(string line) => new(line, line);
}

/// <summary>
/// A wording that is said one way when there is one of whatever it counts, and another way when there are several.
/// </summary>
public readonly record struct Counted(Phrase One, Phrase Many)
{
    /// <summary>The wording for <paramref name="count"/>, with arguments filled in. The count itself is always the first argument, for a wording that needs it.</summary>
    public string Say(bool isChinese, int count, params object[] more)
    {
        // One slot more than the caller gave, because the count takes the first place.
        var args = new object[more.Length + 1];
        args[0] = count;
        more.CopyTo(args, 1);
        // Only exactly one picks One; zero and negative counts take Many. For count 3 and more
        // ["x"], args become [3, "x"], so a Many wording of "{0} items in {1}" reads "3 items in
        // x".
        return (count == 1 ? One : Many).Say(isChinese, args);
    }
}

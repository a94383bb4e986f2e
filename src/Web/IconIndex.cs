/*
 * Indexes icon paths by file name without folder or extension, ignoring case, and resolves a name
 * or path back to one stored path.
 */
using System.Collections.Generic;

namespace SoldeZo.Web;

/// <summary>Every icon the Web UI keeps, found by its file name without folder or extension, case aside.</summary>
public sealed class IconIndex
{
    /// <summary>Every file name without its folder or extension, and each path it was found under.</summary>
    private readonly IReadOnlyDictionary<string, List<string>> _pathsByName;

    /// <summary>Only built by <see cref="Build"/> and for <see cref="Empty"/>.</summary>
    private IconIndex(IReadOnlyDictionary<string, List<string>> pathsByName) => _pathsByName = pathsByName;

    /// <summary>How many distinct icon names the index holds.</summary>
    public int Count => _pathsByName.Count;

    /// <summary>Indexes <paramref name="relativePaths"/>, every one a path relative to the game's Web UI folder.</summary>
    /// <param name="relativePaths">required; the icons to index.</param>
    public static IconIndex Build(IEnumerable<string> relativePaths)
    {
        // There is one list per stem because icons in different folders can share a name, and each
        // list keeps the order the icons were found in.
        var pathsByName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in relativePaths)
        {
            var name = FileStem(relative);
            if (!pathsByName.TryGetValue(name, out var paths)) pathsByName[name] = paths = new List<string>();
            // Stored with forward slashes, so Res\items\sword.png becomes Res/items/sword.png.
            paths.Add(relative.Replace('\\', '/'));
        }
        return new IconIndex(pathsByName);
    }

    /// <summary>Gives the path of the icon a name means, or null when no icon bears the name at all, case aside.</summary>
    /// <param name="named">the path or file name of the icon, or null for none.</param>
    public string Resolve(string named)
    {
        // The name is cut to its stem the same way, so "Sword", "sword.png" and "ui/sword.png" all
        // find the same list.
        if (string.IsNullOrWhiteSpace(named) || !_pathsByName.TryGetValue(FileStem(named), out var paths)) return null;

        // Among icons of the same name, one that the given path ends with wins.
        var asGiven = named.Replace('\\', '/');
        // Example: with Res/a/sword.png and Res/b/sword.png stored, "x/Res/b/sword.png" picks the
        // second one, while a plain "sword" falls through to the first.
        for (int i = 0; i < paths.Count; i++)
            if (asGiven.EndsWith(paths[i], StringComparison.OrdinalIgnoreCase)) return paths[i];

        // Otherwise the first one found.
        return paths[0];
    }

    /// <summary>The file name of a path without its folder or extension.</summary>
    private static string FileStem(string path)
    {
        // With no slash, LastIndexOf gives -1 and the whole string is kept. The copy with replaced
        // slashes has the same length, so its index also fits the original.
        var file = path.Substring(path.Replace('\\', '/').LastIndexOf('/') + 1);
        int dot = file.LastIndexOf('.');
        // A dot at position 0 keeps the name whole, so ".png" stays ".png". Only the last dot
        // counts, so "a.b.png" gives "a.b".
        return dot > 0 ? file.Substring(0, dot) : file;
    }

    /// <summary>An index with nothing in it, which is what the icons give back until the scan has finished.</summary>
    public static readonly IconIndex Empty = new(new Dictionary<string, List<string>>());
}

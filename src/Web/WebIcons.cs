/*
 * Starts, at most once, a background walk of the Web UI's Res folder for PNG files, and gives out
 * the resulting IconIndex once the walk succeeds. StartScan builds the folder path and hands the
 * walk to Task.Run under a lock, so every caller shares one task. Icons and IsReady only read that
 * task's state, and Icons gives the empty index until the task completes.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace SoldeZo.Web;

/// <summary>Fills <see cref="IconIndex"/> with every icon PNG the Web UI keeps, off the game's update thread.</summary>
public static class WebIcons
{
    /// <summary>Makes the scan start only once.</summary>
    private static readonly object Gate = new();

    /// <summary>Null until <see cref="StartScan"/>; completed or faulted once the folder has been walked.</summary>
    private static Task<(IconIndex Index, string Description)> _scan;

    /// <summary>The icons found, or <see cref="IconIndex.Empty"/> while the walk is still running.</summary>
    public static IconIndex Icons
        => _scan?.IsCompletedSuccessfully == true ? _scan.Result.Index : IconIndex.Empty;

    /// <summary>Whether the walk has finished, icons found or not.</summary>
    public static bool IsReady => _scan?.IsCompleted == true;

    /// <summary>Starts the walk once, in the background, and returns the task that does it.</summary>
    public static Task<(IconIndex Index, string Description)> StartScan()
    {
        lock (Gate)
        {
            // Later calls return the first task, finished or not, so a failed scan is never
            // retried.
            if (_scan != null) return _scan;
            try
            {
                var webUi = Path.Combine(Application.streamingAssetsPath, "WebUI");
                return _scan = Task.Run(() => Scan(webUi));
            }
            catch (System.Exception ex)
            {
                // A failure while building the path still stores a finished task, so IsReady turns
                // true with no icons.
                return _scan = Task.FromResult((IconIndex.Empty, "no web icons: " + ex.Message));
            }
        }
    }

    /// <summary>Reads every icon's name and sub-path, and says what it found in a word.</summary>
    private static (IconIndex Index, string Description) Scan(string webUi)
    {
        var res = Path.Combine(webUi, "Res");
        try
        {
            var relative = new List<string>();
            // Paths are kept relative to the WebUI folder, so a file at WebUI/Res/items/sword.png
            // is stored as Res/items/sword.png once Build has turned any backslashes into slashes.
            foreach (var path in Directory.EnumerateFiles(res, "*.png", SearchOption.AllDirectories))
                relative.Add(Path.GetRelativePath(webUi, path));
            return (IconIndex.Build(relative), $"{relative.Count} web icons found under {res}");
        }
        catch (System.Exception ex)
        {
            // An error part-way through, such as a missing Res folder, discards everything found
            // so far.
            return (IconIndex.Empty, "no web icons under " + res + ": " + ex.Message);
        }
    }
}

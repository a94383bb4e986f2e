/*
 * Each Write sends the line to the host's console, as an error when HookFailure.Is matches it and
 * as info otherwise. It then appends a time-stamped line to the toolkit's file under a lock. The
 * writer is opened on first use and kept open, flushing every line and sharing read and write
 * access. Any failure while writing closes it, the line is lost, and the next Write opens it
 * again.
 */
using System;
using System.IO;
using BepInEx.Logging;

namespace SoldeZo.Adapters;

/// <summary>
/// Writes the toolkit's lines to the host's console and to its own file, which is kept open between lines so it can be read while the game is running.
/// </summary>
internal sealed class ToolkitLog
{
    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    private StreamWriter? _file;
    private readonly object _gate = new();

    /// <param name="bepinex">The host's console, so the host's own log still shows everything.</param>
    /// <param name="path">The toolkit's own file, appended to.</param>
    public ToolkitLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path = path;
    }

    /// <remarks>
    /// Lines arrive from more than one thread, so the file is written under a lock. Each line is stamped with the local time it is written.
    /// </remarks>
    public void Write(string message)
    {
        // A failure here is swallowed, and the file write below still goes ahead.
        try { if (HookFailure.Is(message)) _bepinex.LogError(message); else _bepinex.LogInfo(message); }
        catch (Exception) { } // Nothing here may be the thing that stops a page from loading.

        // The stamp is taken inside the lock, so the stamps in the file run in the same order as
        // its lines.
        lock (_gate) AppendToFile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
    }

    private void AppendToFile(string line)
    {
        try
        {
            // Opened on the first line and again after any failure has closed it.
            _file ??= OpenFile();
            _file.WriteLine(line);
        }
        catch (Exception) { CloseFile(); } // Opened afresh for the next line.
    }

    private StreamWriter OpenFile() =>
        new(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };

    private void CloseFile()
    {
        try { _file?.Dispose(); }
        catch (Exception) { }
        // Cleared even when Dispose throws, so the next line opens a fresh writer.
        _file = null;
    }
}

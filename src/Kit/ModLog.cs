/*
 * Sends each line a mod logs both to BepInEx and to the mod's own LogFile, which does the
 * buffering, the background writing and the moving aside of the file. The properties pass straight
 * through to that file. StartFresh runs before the first line so that the last session's file is
 * kept as .1.
 */
using BepInEx;
using BepInEx.Logging;

namespace SoldeZo.Kit;

/// <summary>A mod's log: every line goes to BepInEx's log and to the mod's own file.</summary>
public sealed class ModLog
{
    /// <summary>Logs to <paramref name="bepinex"/> and to <paramref name="fileName"/> under BepInEx's own folder.</summary>
    /// <param name="bepinex">required.</param>
    /// <param name="fileName">required; a relative name goes under BepInEx's own folder.</param>
    public ModLog(ManualLogSource bepinex, string fileName)
    {
        _bepinex = bepinex ?? throw new ArgumentNullException(nameof(bepinex));
        // A rooted fileName is used as it is, since Path.Combine drops the first part in that
        // case. Creating the LogFile also registers it with the background writer, which keeps it
        // for good.
        _file = new LogFile(System.IO.Path.Combine(Paths.BepInExRootPath, fileName ?? throw new ArgumentNullException(nameof(fileName))));
    }

    /// <summary>The file this logger writes to, so a message can say where a player can go and read it.</summary>
    public string Path => _file.Path;

    /// <summary>Whether lines go to the file at all.</summary>
    public bool IsFileOn { get => _file.IsOn; set => _file.IsOn = value; }

    /// <summary>The size past which the file is moved aside to a .1 file; 0 or less for no limit.</summary>
    public long MaxFileBytes { get => _file.MaxBytes; set => _file.MaxBytes = value; }

    /// <summary>Whether each line is written as soon as it is made, instead of by the background writer.</summary>
    public bool WritesAtOnce { get => _file.WritesAtOnce; set => _file.WritesAtOnce = value; }

    /// <summary>Logs a line, as an error when it reports a failed hook.</summary>
    /// <param name="message">required.</param>
    public void Write(string message)
    {
        // Whether the line counts as an error is left to HookFailure.Is.
        Write(message, HookFailure.Is(message));
    }
    /// <summary>
    /// Always logged as an error, whatever the text says.
    /// </summary>
    public void WriteError(string message) => Write(message, true);

    /// <summary>Writes a line to the file only.</summary>
    public void WriteFileOnly(string message) => _file.Add(DateTime.UtcNow, message);

    /// <summary>Moves the last session's file aside to a .1 file before anything is written.</summary>
    public void StartFresh()
    {
        _file.StartFresh();
    }

    /// <summary>Writes the line to BepInEx's log and to the file.</summary>
    private void Write(string message, bool isError)
    {
        try
        {
            if (isError) _bepinex.LogError(message);
            else         _bepinex.LogInfo(message);
        }
        catch (Exception) { }        // the file still gets every line
        // Times are taken in UTC, here and in WriteFileOnly.
        _file.Add(DateTime.UtcNow, message);
    }

    /// <summary>Writes every waiting line now.</summary>
    public void Flush() => _file.Flush();
    private readonly ManualLogSource _bepinex;
    private readonly LogFile _file;
}

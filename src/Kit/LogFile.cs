/*
 * Keeps one mod's log file. Lines gather in a LogLines buffer and are appended either at once on
 * the caller's thread or by LogWriter's thread when it is woken. All file work runs under one
 * lock. A running byte count decides when the file is moved aside to a .1 file, and a count of -1
 * means the size must be read from disk again. Errors are swallowed throughout so that logging
 * never throws into the game.
 */
using System.IO;
using System.Text;
using System.Threading;

namespace SoldeZo.Kit;

/// <summary>One mod's own file of what it logged, written in the background or at once, and moved aside when it grows too large.</summary>
internal sealed class LogFile
{
    /// <summary>Writes <paramref name="path"/>, registered with the background writer.</summary>
    /// <param name="path">required; where the log goes.</param>
    public LogFile(string path)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
        // The writer keeps this file for good, so its lines are written once more when the game
        // quits.
        LogWriter.Register(this);
    }

    /// <summary>Where the log goes.</summary>
    public string Path { get; }

    /// <summary>The size past which the file is moved aside to a .1 file; 0 or less for no limit.</summary>
    public long MaxBytes { get; set; }

    /// <summary>Whether lines are kept at all.</summary>
    public volatile bool IsOn = true;

    /// <summary>Whether each line is written as soon as it is added.</summary>
    public volatile bool WritesAtOnce;

    /// <summary>Adds a line, and writes it now or wakes the background writer.</summary>
    public void Add(DateTime atUtc, string message)
    {
        if (!IsOn) return;
        try
        {
            // LogWriter is woken only when Add reports true, and a line that is written at once
            // needs no wake.
            bool isNew = _lines.Add(atUtc, message);
            if (WritesAtOnce) Flush();
            else if (isNew)  LogWriter.Wake(this);
        }
        catch (Exception) { }
    }

    /// <summary>Moves the last session's file aside to a .1 file, replacing an older one.</summary>
    public void StartFresh()
    {
        lock (_writeGate)
        {
            try
            {
                if (File.Exists(Path)) File.Move(Path, Path + ".1", true);
                _size = 0;
            }
            catch (Exception)
            {
                // An unknown size makes the next write measure the file before deciding whether to
                // move it.
                _size = -1;
            }
        }
    }

    /// <summary>Writes every waiting line now.</summary>
    public void Flush()
    {
        lock (_writeGate) WriteWaiting();
    }

    /// <summary>Writes every waiting line, unless another write holds the file longer than <paramref name="waitMilliseconds"/>.</summary>
    public void Flush(int waitMilliseconds)
    {
        // Used on quitting, so a write that is stuck holding the file cannot block quitting for
        // longer than the wait.
        if (!Monitor.TryEnter(_writeGate, waitMilliseconds)) return;
        try
        {
            WriteWaiting();
        }
        finally
        {
            Monitor.Exit(_writeGate);
        }
    }

    /// <summary>Appends the waiting lines to the file, making room first.</summary>
    private void WriteWaiting()
    {
        try
        {
            var text = _lines.Take();
            if (text == null) return;
            var bytes = Encoding.UTF8.GetBytes(text);
            MakeRoom(bytes.Length);
            // FileShare.ReadWrite lets the player open the file while it is being written.
            using (var stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                stream.Write(bytes, 0, bytes.Length);
            _size += bytes.Length;
        }
        catch (Exception)
        {
            _size = -1;
        }
    }

    /// <summary>Moves the file aside when adding <paramref name="adding"/> bytes would take it past <see cref="MaxBytes"/>.</summary>
    private void MakeRoom(int adding)
    {
        // Measured from disk only when the size is unknown, and 0 for a file that does not exist
        // yet.
        if (_size < 0) _size = File.Exists(Path) ? new FileInfo(Path).Length : 0;
        // Example: with MaxBytes 1000, 900 bytes written and 200 coming, the total is 1100, so the
        // file is moved aside and the 200 bytes start a fresh file. An empty file is never moved,
        // even when one write alone passes the limit.
        if (MaxBytes <= 0 || _size == 0 || _size + adding <= MaxBytes) return;
        try
        {
            File.Move(Path, Path + ".1", true);
            _size = 0;
        }
        catch (Exception) { }
    }

    private readonly object _writeGate = new();

    /// <summary>The lines not written yet.</summary>
    private readonly LogLines _lines = new();

    /// <summary>Bytes in the file so far, or -1 when it has to be read again.</summary>
    private long _size = -1;
}

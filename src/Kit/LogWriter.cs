/*
 * Runs one background thread that flushes whichever log files have asked through Wake, and on
 * process exit flushes every registered file with a bounded wait for each. Files holds every
 * LogFile ever made, and the first registration starts the thread and the exit hook.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace SoldeZo.Kit;

/// <summary>Writes the mods' log files on one background thread, and everything still waiting when the game quits.</summary>
internal static class LogWriter
{
    /// <summary>Adds a file to those written on quitting, starting the writer the first time.</summary>
    public static void Register(LogFile file)
    {
        lock (Gate)
        {
            Files.Add(file);
            StartOnce();
        }
    }

    /// <summary>Asks the writer to write a file's waiting lines.</summary>
    public static void Wake(LogFile file)
    {
        Due.Enqueue(file);
        // An AutoResetEvent merges several sets into one wake, but the loop then drains every
        // queued file, and a file queued twice is simply flushed again.
        WakeUp.Set();
    }

    /// <summary>Starts the writer thread and hooks quitting, once.</summary>
    private static void StartOnce()
    {
        if (_hasStarted) return;
        _hasStarted = true;
        try
        {
            // A background thread does not keep the process alive, which is why the waiting lines
            // are written again on exit.
            new Thread(WriteLoop) { IsBackground = true, Name = "Exiled's Toolkit mod logs" }.Start();
            AppDomain.CurrentDomain.ProcessExit += WriteOnQuit;
        }
        catch (Exception) { }
    }

    /// <summary>Waits to be woken, then writes every file that asked.</summary>
    private static void WriteLoop()
    {
        try
        {
            while (true)
            {
                WakeUp.WaitOne();
                while (Due.TryDequeue(out var file)) file.Flush();
            }
        }
        catch (Exception) { }
    }

    private static void WriteOnQuit(object sender, EventArgs e) => WriteAll();

    /// <summary>Writes every file's waiting lines, waiting a bounded time for each.</summary>
    public static void WriteAll()
    {
        LogFile[] all;
        // Copied under the lock so that flushing, which can wait up to two seconds for each file,
        // does not hold the lock.
        lock (Gate) all = Files.ToArray();
        foreach (var file in all) file.Flush(QuitWaitMilliseconds);
    }

    private static readonly object Gate = new();
    private static readonly List<LogFile> Files = new();
    private static readonly ConcurrentQueue<LogFile> Due = new();
    private static readonly AutoResetEvent WakeUp = new(false);

    /// <summary>How long writing on quitting waits for each file.</summary>
    private const int QuitWaitMilliseconds = 2000;
    private static bool _hasStarted;
}

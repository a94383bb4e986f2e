/*
 * Starts the host on the game folder given and runs frames, about 30 a second, doing one input
 * line a frame until standard input ends or says quit. `wait <seconds>` lets frames run that long
 * before the next line.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

var host = Host.Start(args.Length > 0 ? args[0] : "game");

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double lastFrame = 0, waitUntil = 0;
while (true)
{
    Thread.Sleep(33);
    string? line = null;
    // The first frame takes no line, as the game's frames run before its page can post.
    if (Time.frameCount > 0 && clock.Elapsed.TotalSeconds >= waitUntil)
    {
        if (lines.IsCompleted) break;
        lines.TryTake(out line);
    }
    if (line == "quit") break;
    if (line?.StartsWith("wait ") == true)
    {
        waitUntil = clock.Elapsed.TotalSeconds + double.Parse(line[5..], CultureInfo.InvariantCulture);
        line = null;
    }
    double now = clock.Elapsed.TotalSeconds;
    host.Frame(line, (float)(now - lastFrame));
    lastFrame = now;
}
Frames.Quit();

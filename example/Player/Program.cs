using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Serilog;
using UnityEngine;

namespace Chordzy.Player
{
    /// <summary>
    /// The Unity player's part: the scene built, then the frame loop run, each line of standard input handed to the app
    /// as a link the OS activated (chordzy://...), or as the OS's input (<see cref="OsInput"/>). At the end of the input
    /// the app runs for three more seconds, then quits. -screen-width N -screen-height N set the window's size. Launch
    /// arguments go to the app (e.g. --smoke for the remote-control links, --open-score=FILE). Logs go to the
    /// console and to the player's log file (Player.log in the app's data folder). CHORDZY_URL sets the website's address,
    /// CHORDZY_SOUNDS the server's folder of .sf2 banks, CHORDZY_VAPID_PUBLIC_KEY the key browser notifications are signed with.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Application.consoleLogPath = System.IO.Path.Combine(Application.persistentDataPath, "Player.log");
            foreach (var old in System.IO.Directory.Exists(Application.persistentDataPath)
                         ? System.IO.Directory.GetFiles(Application.persistentDataPath, "Player.log*") : System.Array.Empty<string>())
                System.IO.File.Delete(old);
            var logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().WriteTo.File(Application.consoleLogPath).CreateLogger();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-screen-width") Screen.width = int.Parse(args[i + 1]);
                else if (args[i] == "-screen-height") Screen.height = int.Parse(args[i + 1]);
            EngineLoop.Install();
            var input = new OsInput(PlayerScene.Build(logger, Environment.GetEnvironmentVariable("CHORDZY_URL") ?? "http://localhost:5000",
                Environment.GetEnvironmentVariable("CHORDZY_SOUNDS")), logger);

            var lines = new ConcurrentQueue<string>();
            var ended = false;
            new Thread(() =>
            {
                while (Console.In.ReadLine() is { } line) lines.Enqueue(line.Trim());
                ended = true;
            }) { IsBackground = true }.Start();

            Stopwatch endedFor = null;
            while (endedFor == null || endedFor.Elapsed < TimeSpan.FromSeconds(3))
            {
                EngineLoop.Frame();
                input.Frame();
                while (lines.TryDequeue(out var link))
                    if (link.Length > 0 && !input.Handle(link)) Application.ActivateDeepLink(link);
                if (ended && lines.IsEmpty) endedFor ??= Stopwatch.StartNew();
                Thread.Sleep(16);
            }
            EngineLoop.Quit();
            Log.CloseAndFlush();
            return 0;
        }
    }
}

using System;
using System.Linq;
using System.Threading;
using Chordzy.Player;
using Lib;
using Serilog;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>The app as the player starts it (its scene, the bootstrap, the frame loop), for a test; destroyed after.</summary>
public sealed class StartedApp : IDisposable
{
    /// <param name="soundStorage">The server's folder of .sf2 banks, or null.</param>
    public StartedApp(string soundStorage = null)
    {
        EngineLoop.Install();
        // Cleared so the start sees no launch link.
        Application.absoluteURL = "";
        Scene = PlayerScene.Build(new LoggerConfiguration().WriteTo.Sink(new Lines(Logs)).CreateLogger(), soundStorage: soundStorage);
        Until(() => Tune?.IsRunning == true && !Scene.AppFlow.SplashScreen.gameObject.activeSelf);
    }

    public PlayerScene Scene { get; }

    /// <summary>The app's log, one rendered line an event.</summary>
    public System.Collections.Generic.List<string> Logs { get; } = new();

    private sealed class Lines(System.Collections.Generic.List<string> lines) : Serilog.Core.ILogEventSink
    {
        public void Emit(Serilog.Events.LogEvent e)
        {
            // The sink can be called off the test thread; Logged takes the same lock.
            lock (lines) lines.Add(e.RenderMessage());
        }
    }

    public bool Logged(string text)
    {
        lock (Logs) return Logs.Any(l => l.Contains(text));
    }

    public TuneUnity Tune => Scene.App.Tune;

    /// <summary>Hands the app a link as the OS would, on the player's thread, and waits until it shows.</summary>
    public void Open(string path)
    {
        EngineLoop.Install();                                   // xunit sets a context of its own for each test body
        Application.ActivateDeepLink("chordzy://" + path);
        // Compared without fragment, query or edge slashes: "help/#faq" waits for "help".
        Until(() => Tune.Navigator.CurrentPage?.Path == path.Split('#', '?')[0].Trim('/'));
    }

    /// <summary>The enabled documents' elements of a type, by name.</summary>
    public T[] All<T>(string name = null) where T : VisualElement =>
        UnityEngine.Object.FindObjectsByType<UIDocument>().SelectMany(d => d.rootVisualElement.Query<T>(name).ToList()).ToArray();

    public T Find<T>(string name) where T : VisualElement => All<T>(name).First();

    /// <summary>Presses a button (found by name, or by text) as the submit key would, then runs a frame.</summary>
    public void Press(string nameOrText)
    {
        var button = All<Button>().First(b => b.name == nameOrText || b.text == nameOrText);
        button.SendEvent(new NavigationSubmitEvent());
        EngineLoop.Frame();
    }

    /// <summary>Runs frames until <paramref name="done"/> (asked once a frame) holds.</summary>
    public static void Until(Func<bool> done, int milliseconds = 10000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool ok;
        // done is asked before each frame, and its last answer is the one asserted; the default
        // limit is 10 s.
        while (!(ok = done()) && clock.ElapsedMilliseconds < milliseconds)
        {
            EngineLoop.Frame();
            Thread.Sleep(2);
        }
        Assert.True(ok);
    }

    public void Dispose()
    {
        EngineLoop.Quit();
        // Leaves an empty scene for the next test.
        foreach (var gameObject in UnityEngine.Object.FindObjectsByType<GameObject>()) UnityEngine.Object.Destroy(gameObject);
    }
}

/*
 * Tests the account's microphones tab against a MicrophoneManager fed with StandInMicrophone
 * devices. It checks the dropdown's choices, which device is started, the level meter's width and
 * the microphone id saved in the prefs file. The desk microphone is added at construction, and the
 * headset is plugged in during the tests. The prefs file is removed before start and after
 * disposal, so no remembered microphone carries over.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Audio.Wave;
using Lib;
using Pages.Account;
using UnityEngine.UIElements;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U12: the account's microphones tab, through the start.</summary>
public sealed class MicrophoneSettingsTests : IDisposable
{
    readonly StartedApp _app;
    readonly TuneUnity _tune;
    readonly AccountScreen _screen;
    readonly MicrophoneManager _manager;
    readonly StandInMicrophone _desk, _headset;

    public MicrophoneSettingsTests()
    {
        File.Delete(TunePrefs.FilePath);
        _app = new StartedApp();
        _tune = _app.Tune;
        _manager = (MicrophoneManager)_tune.AudioVideo.Microphones;
        _desk = new StandInMicrophone(_manager, _tune.Log, "Desk mic", "usb-1");
        _headset = new StandInMicrophone(_manager, _tune.Log, "Headset", "bt-2");
        _manager.Add(_desk);
        _screen = _app.Scene.Screens.AllScreens.OfType<AccountScreen>().Single();
    }

    public void Dispose()
    {
        _app.Dispose();
        File.Delete(TunePrefs.FilePath);
    }

    VisualElement Root => _screen.Root;
    DropdownField Choices => Root.Q<DropdownField>("microphones");
    float Meter => Root.Q<VisualElement>("level").style.width.value.value;
    /// <summary>
    /// Makes 64 16-bit samples alternating between +amplitude and −amplitude, so the peak equals
    /// the amplitude. 3277 is about a tenth of 32767, which is full scale.
    /// </summary>
    static byte[] Pcm(short amplitude) => Enumerable.Range(0, 64).SelectMany(i => BitConverter.GetBytes((short)(i % 2 == 0 ? amplitude : -amplitude))).ToArray();

    Task Open(string path)
    {
        _app.Open(path);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ChoosingAMicrophoneListensToItAndTheMeterShowsItsLevel()
    {
        await Open("account/microphones");
        Assert.Equal(["None", "Desk mic"], Choices.choices);
        Assert.Equal("None", Choices.value);
        Assert.Equal(["microphones"], Root.Q<VisualElement>("tabs").Children().Where(t => t.ClassListContains("selected")).Select(t => t.name));

        _manager.Add(_headset);
        Assert.Equal(["None", "Desk mic", "Headset"], Choices.choices);
        // Index 2 is the headset, after None and Desk mic; choosing it starts it and saves its id.
        Choices.index = 2;
        Assert.True(_headset.IsStarted);
        Assert.Equal("bt-2", TunePrefs.Load().CurrentMicrophone);

        _desk.Capture(Pcm(32767), 1);
        // Audio from the desk microphone, which is not the chosen one, leaves the meter at 0.
        Assert.Equal(0f, Meter);
        _headset.Capture(Pcm(3277), 1);
        // A tenth of full scale reads 67, and full scale reads 100.
        Assert.Equal(67f, Meter);
        _headset.Capture(Pcm(32767), 1);
        Assert.Equal(100f, Meter);

        Choices.index = 1;
        Assert.False(_headset.IsStarted);
        Assert.Same(_desk, _manager.CurrentDevice);
        Choices.index = 0;
        // Choosing None leaves no current device and clears the saved id.
        Assert.Null(_manager.CurrentDevice);
        Assert.Null(TunePrefs.Load().CurrentMicrophone);
    }

    [Fact]
    public async Task TheRememberedMicrophoneIsListenedToWhenPluggedInAndLeavingStopsTheMeter()
    {
        // The remembered id is set before the headset is added, so adding it is what makes it
        // current.
        _tune.Me.Prefs.CurrentMicrophone = "bt-2";                // as after a restart
        _manager.Add(_headset);                                  // the remembered microphone plugged in is listened to
        await Open("account/microphones");
        Assert.Equal("Headset", Choices.value);
        _headset.Capture(Pcm(3277), 1);
        Assert.Equal(67f, Meter);

        await Open("account");
        Assert.Equal(DisplayStyle.None, Root.Q<VisualElement>("voiceSettings").resolvedStyle.display);
        _headset.Capture(Pcm(32767), 1);
        // Away from the tab the meter keeps its last width, 67, despite a full-scale capture.
        Assert.Equal(67f, Meter);

        Root.Q<VisualElement>("tabs").Q<Button>("microphones").SendEvent(new ClickEvent());
        Assert.Equal(DisplayStyle.Flex, Root.Q<VisualElement>("voiceSettings").resolvedStyle.display);
        _manager.Remove(_headset);
        Assert.Equal(["None", "Desk mic"], Choices.choices);
        // Removing the chosen headset drops it from the list and falls back to None.
        Assert.Equal("None", Choices.value);
    }
}

/*
 * Turns the player's input lines that are not links into UI Toolkit events, field values and
 * simulated devices, and advances those devices each frame. Handle splits a line into a verb and
 * its rest, and splits a "FIELD=TEXT" rest at its first '='. The element commands find their
 * targets through ShownElements, which walks every UIDocument's tree from the highest sorting
 * order down. Click and Type record what they focus so that Key can send to it. Plug registers
 * named keyboards and microphones with the tune. Frame must run once per frame: it fires the key
 * releases that Midi schedules in _later and feeds each started microphone its looping WAV
 * samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Audio.Midi;
using Audio.Wave;
using Serilog;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Sounds.Notes;
using Veldetro.Core.Synths.Sf2;

namespace Chordzy.Player
{
    /// <summary>
    /// What the OS hands a Unity player, from the player's input lines that are not links: the pointer
    /// (<c>click TEXT[#N]</c>), typing (<c>type FIELD=TEXT</c>), a key (<c>key Return</c>), a dropdown's choice
    /// (<c>pick FIELD=CHOICE</c>), a MIDI keyboard (<c>plug midi NAME</c>, <c>unplug midi NAME</c>, <c>midi C4</c>) and a
    /// microphone hearing a WAV file (<c>plug mic NAME FILE.wav</c>, <c>unplug mic NAME</c>).
    /// </summary>
    public class OsInput
    {
        private readonly PlayerScene _scene;
        private readonly ILogger _log;
        /// <summary>
        /// Keyboards by the name given on plug; Midi plays keys on whichever one the dictionary
        /// enumerates last.
        /// </summary>
        private readonly Dictionary<string, StandInMidiInput> _keyboards = new();
        private readonly Dictionary<string, Microphone> _microphones = new();
        /// <summary>
        /// Actions due at a realtimeSinceStartup time; Frame runs and removes those whose time has
        /// come.
        /// </summary>
        private readonly List<(float At, Action Do)> _later = new();
        /// <summary>
        /// The element that Click or Type last focused; Key sends to it only while it is still
        /// attached to a panel.
        /// </summary>
        private VisualElement _focused;

        private sealed class Microphone
        {
            public StandInMicrophone Device;
            public short[] Samples;
            /// <summary>
            /// Rate is the WAV's sample rate; At is the index of the next sample to send, and it
            /// wraps to 0 at the end so the file loops.
            /// </summary>
            public int Rate, At;
        }

        public OsInput(PlayerScene scene, ILogger log)
        {
            _scene = scene;
            _log = log;
        }

        /// <summary>Handles an input line; false when it is not the OS's (a link).</summary>
        public bool Handle(string line)
        {
            var words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // For example, "Name=Ann=B" gives field "Name" and text "Ann=B"; without any '=', the
            // field is the whole rest and the text is empty.
            var (field, text) = rest.IndexOf('=') is var eq and >= 0 ? (rest[..eq], rest[(eq + 1)..]) : (rest, "");
            try
            {
                switch (words[0])
                {
                    case "click": Click(rest); break;
                    case "type": Type(field, text); break;
                    case "key": Key(rest); break;
                    case "pick": Pick(field, text); break;
                    case "plug": Plug(rest); break;
                    case "unplug": Unplug(rest); break;
                    case "midi": Midi(rest); break;
                    default: return false;
                }
            }
            catch (Exception e) when (e is FormatException or IOException or KeyNotFoundException or ArgumentException)
            {
                _log.Warning("[OS] {line}: {error}", line, e.Message);
            }
            return true;
        }

        /// <summary>A frame of the OS: keys released, and each listened microphone's samples for the frame's time.</summary>
        public void Frame()
        {
            // The due actions are copied first, so they can be removed from _later while looping;
            // an action added during the loop is checked no sooner than the next Frame.
            foreach (var later in _later.Where(l => l.At <= Time.realtimeSinceStartup).ToList())
            {
                _later.Remove(later);
                later.Do();
            }
            foreach (var mic in _microphones.Values.Where(m => m.Device.IsStarted))
            {
                var bytes = new List<byte>();
                // For example, at 44100 Hz and a deltaTime of 0.016 s, 705 samples are sent; at
                // least one is sent even when deltaTime is 0. Each sample adds its two bytes in
                // BitConverter's byte order.
                for (int i = 0; i < Math.Max(1, (int)(mic.Rate * Time.deltaTime)); i++, mic.At = (mic.At + 1) % mic.Samples.Length)
                    bytes.AddRange(BitConverter.GetBytes(mic.Samples[mic.At]));
                // One channel, because the samples were mixed to mono on plug.
                mic.Device.Capture(bytes.ToArray(), 1);
            }
        }

        /// <summary>
        /// An element counts as shown only if neither it nor any ancestor has display None or is
        /// invisible, and its world rectangle has positive width and height.
        /// </summary>
        private static bool Shown(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || !e.visible) return false;
            return element.worldBound.width > 0f && element.worldBound.height > 0f;
        }

        private static IEnumerable<VisualElement> ShownElements() => UnityEngine.Object.FindObjectsByType<UIDocument>()
            .OrderByDescending(d => d.sortingOrder).SelectMany(d => d.rootVisualElement.Query<VisualElement>().ToList()).Where(Shown);

        private static VisualElement Field(string label, Func<VisualElement, bool> kind) => ShownElements().Where(kind)
            .FirstOrDefault(f => f.name == label || f.Q<Label>("unity-label")?.text == label) ?? throw new KeyNotFoundException("no field " + label + " is shown");

        /// <summary>A press and release where the element shows, delivered to what the panels pick there (the topmost first).</summary>
        private void Click(string what)
        {
            // For example, "Play#2" gives text "Play" and nth 2; a '#' at index 0, or no number
            // after the last '#', keeps the whole text with nth 1.
            var (text, nth) = what.LastIndexOf('#') is var hash and > 0 && int.TryParse(what[(hash + 1)..], out var n) ? (what[..hash], n) : (what, 1);
            var element = ShownElements().Where(e => e.name == text || (e is TextElement t && t.text == text)).Skip(nth - 1).FirstOrDefault()
                          ?? throw new KeyNotFoundException("nothing shown is named " + what);
            // Enclosing ScrollViews whose bounds miss the element's centre are scrolled first,
            // because the centre is read after this loop.
            for (var e = element.parent; e != null; e = e.parent)
                if (e is ScrollView view && !view.worldBound.Contains(element.worldBound.center)) view.ScrollTo(element);
            var point = element.worldBound.center;
            // The click goes to the first panel, by descending sorting order, that picks something
            // at the point. An overlay covering the found element therefore receives the click
            // instead.
            var picked = UnityEngine.Object.FindObjectsByType<UIDocument>().Where(d => d.rootVisualElement.panel != null).OrderByDescending(d => d.sortingOrder)
                .Select(d => d.rootVisualElement.panel).Distinct().Select(p => p.Pick(point)).FirstOrDefault(p => p != null);
            _log.Information("[OS] click {what} at ({x}, {y}) → {picked}", what, point.x, point.y, picked == null ? "nothing" : picked.GetType().Name + " " + picked.name);
            if (picked == null) return;
            // Focus goes to the nearest element, the picked one or an ancestor, that is focusable,
            // a Button or a TextField.
            for (var e = picked; e != null; e = e.parent)
                if (e.focusable || e is Button || e is TextField)
                {
                    (_focused = e).Focus();
                    break;
                }
            picked.SendEvent(new PointerDownEvent { position = point });
            picked.SendEvent(new PointerUpEvent { position = point });
            picked.SendEvent(new ClickEvent());
        }

        private void Type(string label, string text)
        {
            var field = Field(label, e => e is TextField or IntegerField);
            (_focused = field).Focus();
            // Non-numeric text makes int.Parse throw a FormatException, which Handle logs as a
            // warning.
            if (field is IntegerField number) number.value = int.Parse(text);
            else ((TextField)field).value = text;
            _log.Information("[OS] typed {label}", label);
        }

        private void Key(string name)
        {
            var key = Enum.Parse<KeyCode>(name, true);
            var target = _focused?.panel != null ? _focused : _scene.Screens.CurrentScreen.Root;
            // Return carries the character '\n'; every other key carries a space.
            target.SendEvent(KeyDownEvent.GetPooled(key == KeyCode.Return ? '\n' : ' ', key));
            target.SendEvent(new KeyUpEvent { keyCode = key });
            if (key == KeyCode.Return) target.SendEvent(new NavigationSubmitEvent());
            _log.Information("[OS] key {key} to {target}", key, target.name);
        }

        private void Pick(string label, string choice)
        {
            var dropdown = (DropdownField)Field(label, e => e is DropdownField);
            // An unknown choice leaves the value unchanged and reports the choices on offer.
            if (!dropdown.choices.Contains(choice)) throw new ArgumentException(label + " offers " + string.Join(", ", dropdown.choices));
            dropdown.value = choice;
            _log.Information("[OS] picked {label}={choice}", label, choice);
        }

        private void Plug(string what)
        {
            var words = what.Split(' ', 2);
            var tune = _scene.App.Tune;
            if (words[0] == "midi")
            {
                // Plugging a name that is already plugged replaces its dictionary entry.
                var keyboard = _keyboards[words[1]] = new StandInMidiInput(words[1]);
                tune.AudioVideo.Instruments.Connect(keyboard);
                return;
            }
            // The file is everything after the last space, so a name may contain spaces: "Desk Mic
            // a.wav" gives name "Desk Mic" and file "a.wav". With no space, slicing to -1 throws
            // ArgumentOutOfRangeException, which Handle logs.
            var (name, file) = (words[1][..words[1].LastIndexOf(' ')], words[1][(words[1].LastIndexOf(' ') + 1)..]);
            var wav = WavFile.Read(File.ReadAllBytes(file));
            var manager = (MicrophoneManager)tune.AudioVideo.Microphones;
            var mic = _microphones[name] = new Microphone { Device = new StandInMicrophone(manager, tune.Log, name, name), Samples = wav.ToMono(), Rate = wav.SampleRate };
            manager.Add(mic.Device);
            _log.Information("[OS] plugged microphone {name} hearing {file}", name, file);
        }

        private void Unplug(string what)
        {
            var words = what.Split(' ', 2);
            var tune = _scene.App.Tune;
            if (words[0] == "midi")
            {
                // Disconnects every connected device whose input is this keyboard, then forgets
                // the name.
                tune.AudioVideo.Instruments.ConnectedMidiDevices.RemoveAll(d => d.MidiInputDevice == _keyboards[words[1]]);
                _keyboards.Remove(words[1]);
            }
            else
            {
                // An unknown name throws KeyNotFoundException here, before the manager is touched;
                // the device is stopped before it is removed.
                _microphones[words[1]].Device.Stop();
                ((MicrophoneManager)tune.AudioVideo.Microphones).Remove(_microphones[words[1]].Device);
                _microphones.Remove(words[1]);
            }
            _log.Information("[OS] unplugged {what}", what);
        }

        /// <summary>A key of the plugged MIDI keyboard pressed, and released a quarter of a second later.</summary>
        private void Midi(string note)
        {
            var keyboard = _keyboards.Values.LastOrDefault() ?? throw new KeyNotFoundException("no MIDI keyboard is plugged in");
            int midi = NotePitch.Parse(note).Midi;
            keyboard.Press(midi);
            // The release captures this keyboard, so it still reaches the keyboard if it is
            // unplugged before Frame fires the release.
            _later.Add((Time.realtimeSinceStartup + 0.25f, () => keyboard.Release(midi)));
            _log.Information("[OS] midi {note} on {keyboard}", note, keyboard.DeviceName);
        }
    }
}

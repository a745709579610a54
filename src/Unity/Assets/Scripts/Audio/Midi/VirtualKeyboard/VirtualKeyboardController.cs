/*
 * Builds one button per MIDI note from LowestKey to HighestKey and keeps them by note number. A
 * tap either passes a waiting "next" prompt or presses the note on the on-screen keyboard's
 * virtual input device and releases it after a hold. Marks are CSS classes toggled by Mark: "hint"
 * also relabels every key by the key signature, while "hint-next", "upcoming" and "out-of-range"
 * only toggle classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio.Instruments;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Lib.UI;
using UnityEngine.UIElements;
using Veldetro.Core.Clients;
using Veldetro.Core.Songs.Scores.Changes;
using Veldetro.Core.Sounds.Notes;
using Veldetro.Midi.Recording;

namespace Audio.Midi.VirtualKeyboard
{
    /// <summary>
    /// The on-screen piano (C3 to C6): a tapped key plays on the keyboard's input device, or passes the "next" prompt
    /// while one waits. Keys are marked as hints (named in the music's key), upcoming notes, and out of the piece's range.
    /// </summary>
    public class VirtualKeyboardController : TuneUiController
    {
        /// <summary>
        /// 37 keys, with both ends included; the hold time for a tap is in milliseconds.
        /// </summary>
        public const int LowestKey = 48, HighestKey = 84, DefaultHoldMilliseconds = 150;
        private readonly Dictionary<int, Button> _keys = new();
        private readonly Label _prompt;
        private bool _prompting;

        public VirtualKeyboardController(IZContext context, VisualElement root) : base(context, root)
        {
            _prompt = new Label("Tap a key to continue") { name = "nextPrompt" };
            Root.Add(_prompt);
            var keys = new VisualElement { name = "keys", style = { flexDirection = FlexDirection.Row } };
            Root.Add(keys);
            for (var midi = LowestKey; midi <= HighestKey; midi++)
            {
                // A for loop's variable is shared by every lambda, so each button captures its own
                // copy.
                var key = midi;
                var button = new Button(() => Tap(key, DefaultHoldMilliseconds).Forget()) { name = "key-" + NotePitch.FromMidi(midi), text = NotePitch.FromMidi(midi).ToString() };
                // A pitch with no sharp or flat is styled as a white key.
                button.AddToClassList(NotePitch.FromMidi(midi).Alter == 0 ? "white-key" : "black-key");
                keys.Add(button);
                _keys[midi] = button;
            }
            // The piano starts hidden, with no prompt or marks.
            Close();
        }

        public bool IsOpen => Root.resolvedStyle.display == DisplayStyle.Flex;

        public bool NextPromptPassed { get; private set; }

        public InstrumentDevice SelectedDevice => Tune.AudioVideo.Instruments.Keyboard;

        public void Open() => Root.SetDisplayVisible(true);

        /// <summary>Hides the piano, its prompt and its marks.</summary>
        public void Close()
        {
            _prompting = false;
            _prompt.SetDisplayVisible(false);
            ClearHintNotes();
            ClearPieceRange();
            Root.SetDisplayVisible(false);
        }

        /// <summary>Opens the piano with the "next" prompt; completes once it is passed or the piano closed.</summary>
        public async UniTask ShowNextPrompt()
        {
            NextPromptPassed = false;
            _prompting = true;
            Open();
            _prompt.SetDisplayVisible(true);
            // Close also ends the wait, since it clears _prompting.
            await UniTask.WaitUntil(() => NextPromptPassed || !_prompting);
        }

        public void PassNextPrompt()
        {
            NextPromptPassed = true;
            _prompting = false;
            _prompt.SetDisplayVisible(false);
        }

        public void ShowHintNotes(ScoreKeySignature key, NotePitch[] pitches) => Mark("hint", key, pitches);

        /// <summary>Hints the safe notes of this bar, and (apart) of the next.</summary>
        public void ShowImprovHintNotes(ScoreKeySignature key, NotePitch[] now, NotePitch[] next)
        {
            Mark("hint", key, now);
            Mark("hint-next", key, next);
        }

        public void ClearHintNotes()
        {
            // An empty array clears every mark of the class; a null key makes the hint labels use
            // sharps.
            Mark("hint", null, Array.Empty<NotePitch>());
            Mark("hint-next", null, Array.Empty<NotePitch>());
        }

        /// <summary>Marks the next notes to play (the first four).</summary>
        public void ShowUpcomingRange(NotePitch[] pitches) => Mark("upcoming", null, pitches.Take(4).ToArray());

        /// <summary>Opens the piano with the keys outside the piece's lowest to highest note marked.</summary>
        public void ShowPieceRange(NotePitch[] pitches)
        {
            Open();
            // With no pitches the piano opens, but earlier out-of-range marks stay.
            if (pitches.Length == 0) return;
            // For example, pitches 60 to 72 mark keys 48–59 and 73–84 as out of range.
            int low = pitches.Min(p => p.Midi), high = pitches.Max(p => p.Midi);
            foreach (var (midi, key) in _keys)
                key.EnableInClassList("out-of-range", midi < low || midi > high);
        }

        public void ClearPieceRange()
        {
            foreach (var key in _keys.Values) key.RemoveFromClassList("out-of-range");
            // Clearing the range also clears the upcoming notes.
            Mark("upcoming", null, Array.Empty<NotePitch>());
        }

        /// <summary>Taps a key as a remote-control link names it: a pitch, or the first hinted key.</summary>
        public (string Pitch, string Reason) TapKey(RemoteControlLink.KeyChoices choice, string pitch, int? holdMilliseconds)
        {
            // A failure returns a null pitch and a reason; a success returns the played pitch and
            // a null reason.
            if (!IsOpen)
                return (null, "the on-screen piano is closed");
            int midi;
            if (choice == RemoteControlLink.KeyChoices.Hint)
            {
                // Takes the first hinted key in the dictionary's order; when none is hinted, the
                // default pair has a null button.
                var hinted = _keys.FirstOrDefault(k => k.Value.ClassListContains("hint"));
                if (hinted.Value == null)
                    return (null, "no key is hinted");
                midi = hinted.Key;
            }
            else
            {
                try
                {
                    // Only a FormatException from parsing is turned into a reason; other
                    // exceptions propagate.
                    midi = NotePitch.Parse(pitch).Midi;
                }
                catch (FormatException)
                {
                    return (null, "not a pitch: " + pitch);
                }
                // A valid pitch outside 48–84 has no button.
                if (!_keys.ContainsKey(midi))
                    return (null, "the on-screen piano has no " + pitch);
            }
            // The tap is not awaited, so this returns before the key is released; the pitch name
            // is rebuilt from the note number.
            Tap(midi, holdMilliseconds ?? DefaultHoldMilliseconds).Forget();
            return (NotePitch.FromMidi(midi).ToString(), null);
        }

        private async UniTask Tap(int midi, int holdMilliseconds)
        {
            // While a prompt waits, a tap only passes it and plays no note.
            if (_prompting)
            {
                PassNextPrompt();
                return;
            }
            // Nothing sounds unless the keyboard's input is a virtual device; a null input also
            // returns here.
            if (SelectedDevice.MidiInputDevice is not VirtualMidiInputDevice input)
                return;
            var key = _keys[midi];
            key.AddToClassList("pressed");
            // Taps always play at velocity 80.
            input.Press(midi, 80);
            await UniTask.Delay(holdMilliseconds);
            input.Release(midi);
            key.RemoveFromClassList("pressed");
        }

        private void Mark(string className, ScoreKeySignature key, NotePitch[] pitches)
        {
            // Null pitches are skipped, and duplicates collapse in the set.
            var marked = pitches.Where(p => p != null).Select(p => p.Midi).ToHashSet();
            foreach (var (midi, button) in _keys)
            {
                button.EnableInClassList(className, marked.Contains(midi));
                // Only hint marking relabels keys, so clearing hints also resets the labels to
                // sharps.
                if (className == "hint")
                    button.text = NotePitch.FromMidi(midi, key?.UsesFlats ?? false).ToString();
            }
        }
    }
}

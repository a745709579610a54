/*
 * Tests the synthesizers screen and the synthesizer server calls against an app whose sound
 * storage is a temporary folder holding one generated SoundFont bank. The constructor writes the
 * bank, starts StartedApp with that folder and takes the single SynthesizersScreen; Dispose ends
 * the app and deletes the folder. The helpers walk the screen's "synths" scroll view to read
 * texts, find fields by label and click buttons by text, and Until pumps engine frames after each
 * action. Tests reach the screen through HandleDeepLink or app links, and sign users up through
 * the auth mutation so that saving and ownership rules apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Audio.Synths;
using IZ.Core.Auth.Args;
using Lib;
using Pages.Synthesizers;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Synths;
using Veldetro.Core.Synths.Sf2;
using Veldetro.Core.Users.Instruments;
using Xunit;

namespace Chordzy.Unity.Tests;

public sealed class SynthesizersScreenTests : IDisposable
{
    /// <summary>
    /// A fresh folder name for each test instance, so files left by another test are never read.
    /// </summary>
    readonly string _storage = Path.Combine(Path.GetTempPath(), "chordzy-sounds-" + Guid.NewGuid().ToString("N"));
    readonly StartedApp _app;
    readonly TuneUnity _tune;
    readonly SynthesizersScreen _screen;

    /// <summary>The app as the player starts it, its server given a folder with one bank (a piano and a drum kit).</summary>
    public SynthesizersScreenTests()
    {
        Directory.CreateDirectory(_storage);
        var bank = new MemoryStream();
        // 200 samples rising by 100, from 0 to 19900, which stays inside the short range.
        var tone = Enumerable.Range(0, 200).Select(i => (short)(i * 100)).ToArray();
        // Both presets use the same tone, and SampleEnd 200 covers all of it. The catalog ids used
        // later, such as GeneralUserGS-000-000-Stereo_Grand, start with this bank's file name.
        Sf2Writer.Write(bank, [new Sf2Preset { Name = "Stereo Grand", Zones = [new Sf2Zone { Samples = tone, SampleEnd = 200 }] },
            new Sf2Preset { Name = "Standard Drum Kit", Preset = 1, Zones = [new Sf2Zone { Samples = tone, SampleEnd = 200 }] }]);
        File.WriteAllBytes(Path.Combine(_storage, "GeneralUserGS.sf2"), bank.ToArray());
        _app = new StartedApp(_storage);
        _tune = _app.Tune;
        _screen = _app.Scene.Screens.AllScreens.OfType<SynthesizersScreen>().Single();
    }

    public void Dispose()
    {
        _app.Dispose();
        Directory.Delete(_storage, true);
    }

    VisualElement Body => _screen.Root.Q<ScrollView>("synths");
    /// <summary>
    /// Pre-order walk of the whole hierarchy: each child comes before its descendants. It uses
    /// hierarchy rather than contentContainer, so the inner parts of a ScrollView are included.
    /// </summary>
    IEnumerable<VisualElement> All(VisualElement e) => e.hierarchy.Children().SelectMany(c => All(c).Prepend(c));
    /// <summary>
    /// Skips text elements inside string fields, so field labels and values stay out of the list.
    /// Because the order follows the tree, Texts()[0] is the screen's heading.
    /// </summary>
    List<string> Texts() => All(Body).OfType<TextElement>().Where(t => t.parent is not BaseField<string>).Select(t => t.text).ToList();
    /// <summary>
    /// Takes the first field of that type whose label matches, in tree order.
    /// </summary>
    T Field<T>(string label) where T : BaseField<string> => All(Body).OfType<T>().First(f => f.label == label);

    void Press(string text, int which = 0)
    {
        // which picks among same-text buttons in tree order, so Press("Octave +", 1) acts on the
        // second part. Until(() => true) then runs exactly one frame.
        All(Body).OfType<Button>().Where(b => b.text == text).ElementAt(which).SendEvent(new ClickEvent());
        Until(() => true);
    }

    static void Until(Func<bool> done)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Unlike StartedApp.Until, this waits at most 5 s and always runs one more frame before
        // checking the condition a final time.
        while (!done() && clock.ElapsedMilliseconds < 5000) { EngineLoop.Frame(); Thread.Sleep(5); }
        EngineLoop.Frame();
        Assert.True(done());
    }

    async Task SignUp(string name)
    {
        // The email and password are derived from the name. The added "Keyboard" instrument
        // becomes CurrentUser.Instruments[0] only after the save and the session refresh.
        var session = await _tune.BeginRequest<AuthMutation>().SignUp(new SignUpArgs { Email = name + "@example.org", Username = name, Password = "password-" + name }).Execute();
        session.User.Instruments.Add(new UserInstrument { UserId = session.User.Id, DisplayName = "Keyboard" });
        await _tune.Data.SaveAsync();
        await _tune.RefreshSession();
    }

    [Fact]
    public async Task BuildSaveUseEditAndDeleteASynthesizer()
    {
        await SignUp("ann");
        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers"), false);
        // With no user-built synthesizers yet, the gallery shows its empty message.
        Assert.Contains("Nobody has published a synthesizer yet. Build one and make it public to be the first.", Texts());

        Press("Build a synthesizer");
        Assert.Equal("Build a synthesizer", Texts()[0]);
        var add = Field<DropdownField>("Add a sound");
        Assert.Equal(["Percussion: Standard Drum Kit", "Piano: Stereo Grand"], add.choices);
        // Adding the piano and then the percussion splits the keyboard: the first part gets keys
        // 0–63 and the second gets 64–127.
        add.index = 1;
        Field<DropdownField>("Add a sound").index = 0;
        Assert.Contains("Stereo Grand  keys 0–63  transpose 0", Texts());
        Assert.Contains("Standard Drum Kit  keys 64–127  transpose 0", Texts());
        // Octave + on the second part sets its transpose to 12. Low − on it is refused while 63
        // still belongs to the first part, so it stays at 64. Once High − lowers the first part to
        // 62, the same press moves the second part down to 63.
        Press("Octave +", 1);
        Press("Low −", 1);
        Assert.Contains("Standard Drum Kit  keys 64–127  transpose 12", Texts());
        Press("High −", 0);
        Press("Low −", 1);
        Assert.Contains("Standard Drum Kit  keys 63–127  transpose 12", Texts());
        // The name defaults to the first part's preset name.
        Assert.Equal("Stereo Grand", Field<TextField>("Name").value);
        Field<TextField>("Name").value = "Split Grand";
        Field<DropdownField>("Who can find it").index = 2;

        // Previews the second part: one note-on at velocity 100 and its note-off at velocity 0,
        // both at pitch 107.
        Press("Preview", 1);
        Until(() => Synthesizer.Created.LastOrDefault()?.Notes.Count == 2);
        Assert.Equal([(107, 100), (107, 0)], Synthesizer.Created.Last().Notes.Select(n => (n.Pitch, n.Velocity)));

        Press("Save");
        Until(() => Texts().FirstOrDefault() == "Split Grand");
        // Catalog synthesizers have no UserId, so the one built here is the only row that has one.
        var saved = _tune.Data.Rows<InstrumentSynthesizer>().Single(s => s.UserId != null);
        Assert.Contains("Visibility: Public", Texts());
        // A split synthesizer is written to storage as a new .sf2 named by its FileId. Its zones
        // carry the edited ranges and the coarse tune: 0–62 untransposed, 63–127 up 12.
        var font = _tune.Data.Rows<SoundFont>().Single();
        using (var stream = File.OpenRead(Path.Combine(_storage, font.FileId + ".sf2")))
            Assert.Equal([(0, 62, 0), (63, 127, 12)], Sf2File.Read(stream).Presets[0].Zones.Select(z => ((int)z.KeyLow, (int)z.KeyHigh, z.CoarseTune)));

        // Connecting an input named like the user's instrument lets "Use on Keyboard" both set the
        // live input's synth and store SynthId on the instrument.
        var keyboard = _tune.AudioVideo.Instruments.Connect(new Audio.Midi.StandInMidiInput("Keyboard"));
        Press("Use on Keyboard");
        Until(() => Texts().Contains("Keyboard now plays Split Grand."));
        Assert.NotNull(keyboard.Synth);
        Assert.Equal(saved.Id, _tune.Me.CurrentUser.Instruments[0].SynthId);
        Press("Copy link");
        Assert.Equal("http://localhost:5000/synthesizers/" + saved.Id, GUIUtility.systemCopyBuffer);

        Press("Edit");
        Until(() => Texts().FirstOrDefault() == "Edit Split Grand");
        Assert.Contains("Standard Drum Kit  keys 63–127  transpose 12", Texts());

        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers"), false);
        // The public synthesizer appears under both the "Mine" and the "Shared by learners"
        // headings.
        Assert.Equal(["Mine", "Split Grand", "Split Grand", "Shared by learners", "Split Grand", "Split Grand"], Texts().Where(t => t is "Mine" or "Shared by learners" or "Split Grand"));

        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers/" + saved.Id), false);
        // Deleting clears the instrument's SynthId as well as the connected input's synth.
        Press("Delete");
        Until(() => Texts().Contains("Shared by learners"));
        Assert.DoesNotContain(_tune.Data.Rows<InstrumentSynthesizer>(), s => s.UserId != null);
        Assert.Null(_tune.Me.CurrentUser.Instruments[0].SynthId);
        Assert.Null(keyboard.Synth);                                      // it no longer sounds through the deleted one
    }

    [Fact]
    public void APluggedKeyboardAddedOnTheInstrumentsTabSoundsThroughTheSynthesizerUsedOnIt()
    {
        // The MIDI input is connected before the instruments tab opens, so that tab offers "Add
        // Stage".
        var stage = new Audio.Midi.StandInMidiInput("Stage");
        _tune.AudioVideo.Instruments.Connect(stage);
        _app.Open("account/instruments");
        _app.Press("Add Stage");
        StartedApp.Until(() => _app.All<Label>().Any(l => l.text == "Stage plays no synthesizer"));
        _app.Open("synthesizers/GeneralUserGS-128-000-Standard");
        Press("Use on Stage");
        Until(() => Texts().Contains("Stage now plays Standard Drum Kit."));
        stage.Press(60);
        // Key 60 reaches the synthesizer created for the Stage input as one note at velocity 80.
        Assert.Equal((60, 80), Synthesizer.Created.Last(s => s.Id == "Stage").Notes.Select(n => (n.Pitch, n.Velocity)).Single());
    }

    [Fact]
    public async Task LinkSynthesizersNeedTheirKeyAndVisitorsCannotSave()
    {
        // A visitor may build but not save: the builder shows a sign-in notice and no Save button.
        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers/new"), false);
        Field<DropdownField>("Add a sound").index = 1;
        Assert.Contains("Sign in to save a synthesizer.", Texts());
        Assert.DoesNotContain(All(Body).OfType<Button>(), b => b.text == "Save");

        await SignUp("ann");
        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers/new"), false);
        Field<DropdownField>("Add a sound").index = 1;
        // Visibility index 1 saves the synthesizer as reachable by link. With one unsplit part no
        // SoundFont row is written, and the shown link carries the share key after "#key=".
        Field<DropdownField>("Who can find it").index = 1;
        Press("Save");
        var saved = _tune.Data.Rows<InstrumentSynthesizer>().Single(s => s.UserId != null);
        Assert.Empty(_tune.Data.Rows<SoundFont>());
        Assert.Contains("http://localhost:5000/synthesizers/" + saved.Id + "#key=" + saved.ShareKey, Texts());

        await _tune.BeginRequest<AuthMutation>().Logout().Execute();
        // After logout, the synthesizer page refuses without the key and opens with it.
        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers/" + saved.Id), false);
        Assert.Contains("This synthesizer is private, was deleted, or the link is missing its key.", Texts());
        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers/" + saved.Id + "#key=" + saved.ShareKey), false);
        Assert.Equal("Stereo Grand", Texts()[0]);

        // The sound-font-editor path is opened as an external URL instead of being shown in the
        // app.
        await _screen.HandleDeepLink(TuneDeepLink.FromPath(_tune, "synthesizers/sound-font-editor"), false);
        Assert.Equal("http://localhost:5000/synthesizers/sound-font-editor", Application.OpenedUrls.Last());
    }

    [Fact]
    public void BuilderSplitsKeysWithinTheRules()
    {
        var state = new Pages.SharedBehaviours.SynthBuilderState { Name = "Four" };
        Assert.Equal("Choose between one and four parts.", state.Problem());
        // Of the five parts requested, at most four are kept, and split parts share the 128 keys
        // evenly: 128 / 4 = 32 keys each.
        for (int i = 0; i < 5; i++) state.AddPart("f" + i, "F" + i, null, split: true);
        Assert.Equal([(0, 31), (32, 63), (64, 95), (96, 127)], state.Parts.OrderBy(p => p.KeyLow).Select(p => (p.KeyLow, p.KeyHigh)));
        Assert.False(state.CanAddPart);
        Assert.False(state.WrapsCatalogFile);
        Assert.Null(state.Problem());
        // A high end of 200 is ignored, so the part keeps 0–31. Transpose −60 is held at −48.
        state.SetEnd(state.Parts[0], low: false, 200);
        state.SetTranspose(state.Parts[0], -60);
        Assert.Equal((0, 31, -48), (state.Parts[0].KeyLow, state.Parts[0].KeyHigh, state.Parts[0].Transpose));
        // A low end of 90 is limited to the part's high end, 31, so the part becomes 31–31.
        state.SetEnd(state.Parts[0], low: true, 90);
        Assert.Equal(31, state.Parts[0].KeyLow);
        Assert.Equal("F0 31–31 -48", state.Summary.Split(" · ")[0]);

        var one = new Pages.SharedBehaviours.SynthBuilderState();
        // Adding a part without splitting leaves it 127–127. With one part left, the synthesizer
        // wraps catalog file "f", and the unnamed state reports the name rule.
        one.AddPart("f", "F", null, split: false);
        one.AddPart("g", "G", null, split: false);
        Assert.Equal((127, 127), (one.Parts[1].KeyLow, one.Parts[1].KeyHigh));
        one.Parts.RemoveAt(1);
        Assert.True(one.WrapsCatalogFile);
        Assert.Equal("f", one.ToSynthInput().SynthFileId);
        Assert.Equal("Name must contain 1–128 characters.", one.Problem());
    }

    [Fact]
    public async Task ServerRefusesOthersKeyboardsAndSynthsAndPagesTheGallery()
    {
        await SignUp("ann");
        var file = _tune.Data.Find<InstrumentSynthFile>("GeneralUserGS-000-000-Stereo_Grand")!;
        var mutation = _tune.BeginRequest<SynthMutation>();
        var ids = new List<string>();
        // 25 public synthesizers, one more than the 24 a gallery page holds.
        for (int i = 0; i < 25; i++)
            ids.Add((await mutation.SaveBuilt(new SynthInput { Name = "S" + i, SynthFileId = file.Id, Visibility = SynthVisibility.Public }, new SoundFontInput(), true).Execute()).Id);
        var annKeyboard = _tune.Me.CurrentUser.Instruments[0].Id;

        await SignUp("bob");
        var query = _tune.BeginRequest<SynthQuery>();
        var first = await query.GetSynthGallery().Execute();
        Assert.Equal(24, first.Count);
        var last = first[^1];
        // The cursor encodes the last row's CreatedAt and Id. The second page holds exactly the
        // one synthesizer the first page left out.
        var rest = await query.GetSynthGallery(Veldetro.Core.Api.CreatedAtCursor.Encode(last.CreatedAt, last.Id)).Execute();
        Assert.Equal(ids.Except(first.Select(s => s.Id)), rest.Select(s => s.Id));
        // A second user may neither use a synthesizer on another user's instrument nor delete
        // another user's synthesizer.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _tune.BeginRequest<SynthMutation>().UseOnInstrument(annKeyboard, ids[0]).Execute());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _tune.BeginRequest<SynthMutation>().DeleteSynth(ids[0]).Execute());
        // A cursor of one base64 byte is refused with FormatException.
        await Assert.ThrowsAsync<FormatException>(() => query.GetSynthGallery(Convert.ToBase64String(new byte[] { 65 })).Execute());
        var split = new SoundFontInput { Name = "x", Zones = [new SoundFontZoneInput { SourceFileId = file.Id, KeyHigh = 60 }, new SoundFontZoneInput { SourceFileId = "missing", KeyLow = 61 }] };
        // A zone naming a source file that is not in the catalog fails with KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _tune.BeginRequest<SynthMutation>().SaveBuilt(new SynthInput { Name = "x" }, split, false).Execute());
        // Without the storage folder, the status reads "Unavailable" and saving a split
        // synthesizer throws. The folder is recreated afterwards so Dispose can delete it.
        Directory.Delete(_storage, true);
        Assert.Equal("Unavailable", await query.GetStorageStatus().Execute());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _tune.BeginRequest<SynthMutation>().SaveBuilt(new SynthInput { Name = "x" }, split, false).Execute());
        Directory.CreateDirectory(_storage);
    }
}

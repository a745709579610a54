/*
 * Tests the synth catalogue: seeding from the copied resources, saving and reloading the public
 * list, and the static rules for admission, validation, summaries, share links and file access.
 * Seeded builds a fresh TestApp context with SynthSeed registered as a singleton and runs
 * SeedAsync once; that run must happen before All or the other queries are used. The later tests
 * build plain objects and call the rule classes directly, with expected messages and strings
 * pinning exact wording. The last test checks how a training step's flags are carried in JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Data;
using IZ.Core.Json;
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Grading.Training;
using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths;
using Xunit;

namespace Veldetro.Core.Tests;

public class SynthCatalogTests
{
    /// <summary>
    /// Catalogue ids of the four seeded synths, as stored in the shipped resources.
    /// </summary>
    const string Grand = "GeneralUserGS-000-000-Stereo_Grand", Yamaha = "FluidR3_GM-000-000-Yamaha_Grand_Piano",
        WoodBlock = "GeneralUserGS-000-115-Wood_Block", DrumKit = "GeneralUserGS-128-000-Standard";

    /// <summary>
    /// Each call gets its own copy of the resources, so tests that write or delete resource files
    /// do not affect one another.
    /// </summary>
    static async Task<(IZ.Core.Contexts.ZContext, SynthSeed)> Seeded()
    {
        var context = TestApp.Create(s => s.AddSingleton<SynthSeed>());
        var seed = context.GetRequiredService<SynthSeed>();
        await seed.SeedAsync(context);
        return (context, seed);
    }

    [Fact]
    public async Task SeedingStoresTheCatalogueAndAnswersItsQueries()
    {
        var (context, seed) = await Seeded();

        // Seeding marks the seed as stubbed, and All keeps the order shown rather than sorting by
        // id.
        Assert.True(seed.IsStubbed);
        Assert.Equal([Yamaha, Grand, WoodBlock, DrumKit], seed.All.Select(s => s.Id));
        // Piano and percussion each resolve to one default synth; None has no default and throws.
        Assert.Equal(Grand, seed.DefaultForInstrumentCategory(InstrumentCategory.Piano).Id);
        Assert.Equal(WoodBlock, seed.DefaultForInstrumentCategory(InstrumentCategory.Percussion).Id);
        // Only Yamaha, whose id starts with "FluidR3_GM", is returned for that sound font.
        Assert.Equal([Yamaha], seed.ForSoundFont("FluidR3_GM").Select(s => s.Id));
        Assert.Equal("Standard Drum Kit", seed.SynthesizerFileById(DrumKit)!.Name);
        // An unknown id gives null rather than throwing.
        Assert.Null(seed.SynthesizerFileById("nope"));
        Assert.Throws<InvalidOperationException>(() => seed.DefaultForInstrumentCategory(InstrumentCategory.None));

        // Restored from the saved public catalogue, then admitted synths promoted.
        var order = context.Data.Rows<InstrumentSynthesizer>().ToDictionary(s => s.Id, s => s.PublicOrder);
        // Yamaha is the only synth left at order 0.
        Assert.Equal(new Dictionary<string, int> { [Grand] = 1, [Yamaha] = 0, [WoodBlock] = -1, [DrumKit] = 1 }, order);
        Assert.Equal(4, context.Data.Rows<InstrumentSynthFile>().Count());
        // The three with a nonzero PublicOrder are returned and Yamaha at 0 is not. Order sorts
        // the ids, so only which ids come back is asserted.
        Assert.Equal([Grand, WoodBlock, DrumKit], (await SynthQuery.GetPublicSynths(context)).Select(s => s.Id).Order());

        // Seeding again keeps the stored rows.
        var again = new SynthSeed();
        await again.SeedAsync(context);
        // A second seed over the same context reuses the stored row object instead of adding a
        // copy, so the count stays at four.
        Assert.Same(context.Data.Find<InstrumentSynthesizer>(Grand), again.Models[Grand]);
        Assert.Equal(4, context.Data.Rows<InstrumentSynthesizer>().Count());
    }

    [Fact]
    public async Task SavingPublicSynthsWritesOnlyAdmittedOnesAndSeedingReadsThemBack()
    {
        var (context, seed) = await Seeded();
        context.Data.Find<InstrumentSynthesizer>(Yamaha)!.PublicOrder = 3;       // listed, but its web form differs
        context.Data.Find<InstrumentSynthesizer>(DrumKit)!.PublicOrder = 2;

        var saved = await SynthSeed.SavePublicSynths(context);

        // Yamaha is left out despite order 3, and the rest follow rising PublicOrder: WoodBlock
        // -1, Grand 1, DrumKit 2.
        Assert.Equal([WoodBlock, Grand, DrumKit], saved.Select(s => s.Id));
        var directory = context.App.Storage.Assets.ResourceDirectory;
        var catalog = File.ReadAllText(Path.Combine(directory, SynthSeed.SynthPublicCatalogJsonResourcePath));
        // The public catalogue is written on a single line, while the backup has line breaks.
        Assert.DoesNotContain("\n", catalog);
        Assert.Contains("\n", File.ReadAllText(Path.Combine(directory, SynthSeed.SynthBackupJsonResourcePath)));

        // A fresh context gets the saved catalogue in its own resource copy, so the orders read
        // back can come only from that file.
        var next = TestApp.Create(s => s.AddSingleton<SynthSeed>());
        File.WriteAllText(Path.Combine(next.App.Storage.Assets.ResourceDirectory, SynthSeed.SynthPublicCatalogJsonResourcePath), catalog);
        await next.GetRequiredService<SynthSeed>().SeedAsync(next);
        Assert.Equal(2, next.Data.Find<InstrumentSynthesizer>(DrumKit)!.PublicOrder);
        Assert.Equal(-1, next.Data.Find<InstrumentSynthesizer>(WoodBlock)!.PublicOrder);
    }

    [Fact]
    public async Task SeedWithoutItsDataLogsAndHasNoSynths()
    {
        // All throws if SeedAsync has not run.
        Assert.Throws<InvalidOperationException>(() => new SynthSeed().All);
        var context = TestApp.Create(s => s.AddSingleton<SynthSeed>());
        // With the synth files resource deleted, seeding completes without throwing and stores no
        // synth rows.
        File.Delete(Path.Combine(context.App.Storage.Assets.ResourceDirectory, SynthSeed.SynthFilesJsonResourcePath));
        await context.GetRequiredService<SynthSeed>().SeedAsync(context);
        Assert.Empty(context.Data.Rows<InstrumentSynthesizer>());
    }

    [Fact]
    public void AdmissionNeedsACatalogueFileWhoseWebFormMatches()
    {
        // Only "f" matches its web form; "g" differs and "h" has no parity entry.
        var parity = new Dictionary<string, SynthParity> { ["f"] = SynthParity.Matches, ["g"] = SynthParity.Differs };
        InstrumentSynthFile File(string id = "f") => new() { Id = id, WebId = "web" };
        Assert.True(SynthAdmission.Admits(File(), parity));
        Assert.False(SynthAdmission.Admits(File("g"), parity));
        Assert.False(SynthAdmission.Admits(File("h"), parity));
        var owned = File(); owned.UserId = "u";
        var deleted = File(); deleted.DeletedAt = DateTime.UtcNow;
        var offline = File(); offline.WebId = null;
        // Even the matching "f" is refused once it has an owning user, a deletion time or no
        // WebId.
        Assert.All(new[] { owned, deleted, offline }, f => Assert.False(SynthAdmission.Admits(f, parity)));
    }

    [Fact]
    public void StubWrapsACatalogueFileAsAOneSectionSynth()
    {
        var file = new InstrumentSynthFile { Id = "x", Name = "X", PackageName = "P", InstrumentCategory = InstrumentCategory.Piano };
        // The stub copies id, package, name and category from the file and holds that same file
        // object in its single section.
        var synth = SynthStub.FromSynthFile(file).Data;
        Assert.Equal(("x", "P", "X", InstrumentCategory.Piano), (synth.Id, synth.Package, synth.Name, synth.InstrumentCategory));
        Assert.Same(file, Assert.Single(synth.Sections).SynthFile);
        Assert.Equal("X", SynthRules.CardSummary(synth));
        // CardSummary gives the synth's name, and an empty string for a synth that has none.
        Assert.Equal("", SynthRules.CardSummary(new InstrumentSynthesizer()));
    }

    [Fact]
    public async Task SoundFontResolvesItsZonesAndFileFromTheStore()
    {
        var context = TestApp.Create();
        var source = new InstrumentSynthFile { Id = "src", Name = "Grand" };
        var font = new SoundFont { Id = "sf", Name = "Mine", FileId = "file", Context = context };
        // The second font and its zone make GetZones filter by SoundFontId.
        await context.Data.AddAsync(font, new SoundFont { Id = "other", Context = context });
        await context.Data.AddAsync(
            new SoundFontZone { SoundFontId = "sf", Order = 1, KeyLow = 60, Transpose = -2 },
            new SoundFontZone { SoundFontId = "sf", Order = 0, KeyHigh = 59, SourceFile = source },
            new SoundFontZone { SoundFontId = "other" });

        // No file row with id "file" exists yet, so GetFile gives null until the file is added on
        // the next line.
        Assert.Null(await font.GetFile());
        await context.Data.AddAsync(new InstrumentSynthFile { Id = "file", Name = "Mine.sf2" });
        Assert.Equal("Mine.sf2", (await font.GetFile())!.Name);
        Assert.Equal(2, (await font.GetZones()).Length);
        // Zones run by Order, not by insertion. The Order 0 zone is named after its source file
        // and has the default low key 0. The zone with no source uses the font name, the default
        // high key 127 and its transpose of -2.
        Assert.Equal("Grand 0–59 · Mine 60–127 -2", SynthRules.Summary(font));
        // Adding the zones stored the referenced source file as a row exactly once.
        Assert.Equal(1, context.Data.Rows<InstrumentSynthFile>().Count(f => f.Id == "src"));
        // Both the id and the loaded reference must be cleared for GetFile to give null.
        font.FileId = null; font.File = null;
        Assert.Null(await font.GetFile());
    }

    [Fact]
    public void SynthInputRulesTrimAndRefuse()
    {
        // Validate trims Name and Description in place.
        var input = new SynthInput { Name = "  Bright ", Description = " d ", SynthFileId = "f", Visibility = SynthVisibility.Link };
        SynthRules.Validate(input);
        Assert.Equal(("Bright", "d"), (input.Name, input.Description));
        // Refused in turn: a blank name, a 129-character name, a 513-character description, a
        // missing SynthFileId and an undefined visibility value.
        foreach (var bad in new[]
                 {
                     new SynthInput { Name = " ", SynthFileId = "f" }, new SynthInput { Name = new string('n', 129), SynthFileId = "f" },
                     new SynthInput { Name = "n", Description = new string('d', 513), SynthFileId = "f" }, new SynthInput { Name = "n" },
                     new SynthInput { Name = "n", SynthFileId = "f", Visibility = (SynthVisibility)7 },
                 })
            Assert.Throws<ArgumentException>(() => SynthRules.Validate(bad));
        Assert.Throws<ArgumentNullException>(() => SynthRules.Validate(null!));
    }

    [Fact]
    public void PartsMustBeOneToFourSourceSplitsInOrder()
    {
        SoundFontZoneInput Part(byte low, byte high, int transpose = 0) => new() { SourceFileId = "f", KeyLow = low, KeyHigh = high, Transpose = transpose };
        // The split is accepted with the upper part listed first, and a transpose of +48 is
        // allowed.
        SynthRules.ValidateParts([Part(60, 127), Part(0, 59, 48)]);
        // Refused in turn: a null list, an empty list, five parts, ranges that share key 59, an
        // inverted range, key 128, a transpose of -49, a part naming both a source file and a
        // sample, one naming neither, and a null part.
        List<SoundFontZoneInput>?[] bads =
                 [
                     null, [], [Part(0, 10), Part(11, 20), Part(21, 30), Part(31, 40), Part(41, 50)],
                     [Part(0, 59), Part(59, 127)], [Part(10, 5)], [Part(0, 128)], [Part(0, 1, -49)],
                     [new SoundFontZoneInput { SourceFileId = "f", SampleId = "s" }], [new SoundFontZoneInput()], [null!],
                 ];
        foreach (var bad in bads)
            Assert.Throws<ArgumentException>(() => SynthRules.ValidateParts(bad));
        // A positive transpose is shown with a plus sign, and each range with an en dash.
        Assert.Equal("Grand 0–59 · Grand 60–127 +48", SynthRules.Summary([Part(0, 59), Part(60, 127, 48)], _ => "Grand"));
        // Twenty "f 0–1" segments joined by " · " would take 20×5 + 19×3 = 157 characters; the
        // summary is cut to 128.
        Assert.Equal(128, SynthRules.Summary(Enumerable.Repeat(Part(0, 1), 20), id => id).Length);
        // The id and key are percent-escaped, with the key placed in the fragment; an empty key
        // leaves the fragment out.
        Assert.Equal("/synthesizers/a%20b#key=k%2F1", SynthRules.ShareUrl("a b", "k/1"));
        Assert.Equal("/synthesizers/a", SynthRules.ShareUrl("a", ""));
    }

    [Fact]
    public void SynthFilesAreUsableOnlyAsTheirOwnerAndVisibilityAllow()
    {
        var catalog = new InstrumentSynthFile { WebId = "w" };
        var mine = new InstrumentSynthFile { UserId = "me", Visibility = SynthVisibility.Link };
        var shared = new InstrumentSynthFile { UserId = "them", Visibility = SynthVisibility.Public };
        // A catalogue file, which has a WebId and no owner, serves a public synth only while
        // inPublicCatalog keeps its default.
        Assert.True(SynthRules.FileAllowedFor(SynthVisibility.Public, catalog, null));
        Assert.False(SynthRules.FileAllowedFor(SynthVisibility.Public, catalog, null, inPublicCatalog: false));
        // Another user's public file may be used in a public synth.
        Assert.True(SynthRules.FileAllowedFor(SynthVisibility.Public, shared, "me"));
        // The owner's Link file serves the owner's private and link synths. It does not serve a
        // public synth, another user's private synth, or anything once it is deleted.
        Assert.False(SynthRules.FileAllowedFor(SynthVisibility.Private, mine, "them"));
        Assert.True(SynthRules.FileAllowedFor(SynthVisibility.Private, mine, "me"));
        Assert.True(SynthRules.FileAllowedFor(SynthVisibility.Link, mine, "me"));
        Assert.False(SynthRules.FileAllowedFor(SynthVisibility.Public, mine, "me"));
        mine.DeletedAt = DateTime.UtcNow;
        Assert.False(SynthRules.FileAllowedFor(SynthVisibility.Private, mine, "me"));
    }

    [Fact]
    public void SourcesAreCheckedAgainstTheAdmissionPolicy()
    {
        SynthSource Source(License license, SynthSourceStatus status = SynthSourceStatus.Cataloged, string name = "a.sf2") => new()
        {
            FileName = name, License = license, Status = status, SourceUrl = "https://example.org/a", LicenseUrl = "https://example.org/l", Attribution = "Ann",
        };
        // A cataloged CC BY source with both URLs and an attribution passes with no errors.
        Assert.Empty(Source(License.CcBy).Validate());
        // A Private license with Idea status reports only the path-like name "../a".
        Assert.Equal(["fileName must be a simple nonempty name"], Source(License.Private, SynthSourceStatus.Idea, "../a").Validate());
        Assert.Equal(["a clean license needs sourceUrl and licenseUrl"], new SynthSource { FileName = "a", License = License.Cc0, Status = SynthSourceStatus.Cataloged }.Validate());
        var noCredit = Source(License.Mit); noCredit.Attribution = " ";
        Assert.Equal(["the license requires attribution"], noCredit.Validate());
        var custom = Source(License.Custom); custom.LicenseUrl = null;
        Assert.Equal(["a custom license needs licenseUrl"], custom.Validate());
        // Unknown terms pass only with Legacy status.
        Assert.Equal(["unknown terms require legacy status or a recorded derivative argument"], Source(License.Unknown).Validate());
        Assert.Empty(Source(License.Unknown, SynthSourceStatus.Legacy).Validate());
        Assert.Equal(["the license is outside catalog admission policy"], Source(License.CcByNc).Validate());
        Assert.Equal(["unrecognized source status"], Source(License.Cc0, (SynthSourceStatus)9).Validate());

        // The first two sources share the default name "a.sf2", which makes a duplicate. b.sf2 has
        // only an Idea entry, and c.sf2 has no entry.
        var errors = SynthSource.ValidateCatalog(
            [new InstrumentSynthFile { FileName = "a.sf2" }, new InstrumentSynthFile { FileName = "b.sf2" }, new InstrumentSynthFile { FileName = "c.sf2" }],
            [Source(License.CcBy), Source(License.CcBy), Source(License.CcBy, SynthSourceStatus.Idea, "b.sf2")]);
        Assert.Equal(["a.sf2: duplicate source entry", "b.sf2: cataloged file has no admitted source entry", "c.sf2: cataloged file has no admitted source entry"], errors);
    }

    [Fact]
    public void TrainingStepCarriesItsFlagsAsANumber()
    {
        // FlagVal 1 is read through Flags as Optional.
        var step = new ScorePlayableTrainingStep { PlayableId = "p1", StartingLevel = SkillLevel.Beginner, PassingLevel = SkillLevel.Advanced, FlagVal = 1 };
        Assert.Equal(TrainingStepFlags.Optional, step.Flags);
        Assert.Equal("<p1 from=Beginner to=Advanced />", step.ToString());
        // Default JSON carries only the numeric FlagVal and leaves out both Flags and the plan id.
        // The "Full" API format includes the plan id, and reading the default JSON back restores
        // Flags.
        var json = ZJson.SerializeObject(step);
        Assert.DoesNotContain("\"Flags\"", json);
        Assert.DoesNotContain("ScorePartTrainingPlanId", json);
        Assert.Contains("\"FlagVal\":1", json);
        Assert.Contains("ScorePartTrainingPlanId", ZJson.SerializeObject(step, new ZJsonSerializationOpts { ApiFormat = "Full" }));
        Assert.Equal(TrainingStepFlags.Optional, ZJson.DeserializeObject<ScorePlayableTrainingStep>(json).Flags);
    }
}

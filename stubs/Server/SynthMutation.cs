// Stand-in for the game's server: the synthesizer changes, made on the in-process store with the synth rules
// of the core library; a built instrument is composed with Sf2Composer from the source banks in SoundStorage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using IZ.Core.Data;
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Synths.Sf2;
using Veldetro.Core.Users;
using Veldetro.Core.Users.Instruments;

namespace Veldetro.Core.Synths;

public class SynthMutation : ZMutationBase
{
    public SynthMutation(IZContext context) : base(context)
    {
    }

    /// <summary>Saves a synthesizer: over a catalogue file as it is, or over a new instrument built from the parts.</summary>
    [ApiAuthorize]
    public IZResult<InstrumentSynthesizer> SaveBuilt(SynthInput input, SoundFontInput soundFont, bool wrapsCatalogFile) => Result<InstrumentSynthesizer>(nameof(SaveBuilt), async _ =>
    {
        string userId = ZContexts.CheckCurrentUserId(Context, null);
        if (Context.Data.Rows<InstrumentSynthesizer>().Count(s => s.UserId == userId) >= SynthRules.MaxSynthsPerUser)
            throw new InvalidOperationException($"You have {SynthRules.MaxSynthsPerUser} synthesizers; delete one first.");
        InstrumentSynthFile file = wrapsCatalogFile ? Allowed(input.SynthFileId ?? "", input.Visibility, userId) : await Build(soundFont, input.Visibility, userId);
        input.SynthFileId = file.Id;
        SynthRules.Validate(input);
        var synth = new InstrumentSynthesizer
        {
            Id = Guid.NewGuid().ToString("N"), UserId = userId, Package = SynthRules.UserPackage, Name = input.Name, Description = input.Description,
            InstrumentCategory = file.InstrumentCategory, Visibility = input.Visibility, CreatedAt = DateTime.UtcNow, Context = Context,
            ShareKey = input.Visibility == SynthVisibility.Link ? Convert.ToHexString(RandomNumberGenerator.GetBytes(12)) : null,
        };
        synth.Sections.Add(new InstrumentSynthSection { Id = synth.Id, SynthId = synth.Id, SynthFileId = file.Id, SynthFile = file });
        await Context.Data.AddAsync(synth);
        await Context.Data.SaveAsync();
        return synth;
    });

    /// <summary>Adds a keyboard to the caller's keyboards; it plays no synthesizer (its own sound).</summary>
    [ApiAuthorize]
    public IZResult<UserInstrument> AddInstrument(string displayName) => Result<UserInstrument>(nameof(AddInstrument), async _ =>
    {
        var instrument = new UserInstrument { UserId = ZContexts.CheckCurrentUserId(Context, null), DisplayName = displayName };
        (await DataModelLoader.LoadRequiredModelId<TuneUser>(Context, instrument.UserId, false)).Instruments.Add(instrument);
        await Context.Data.SaveAsync();
        return instrument;
    });

    /// <summary>Makes one of the caller's keyboards play a synthesizer they may play.</summary>
    [ApiAuthorize]
    public IZResult<UserInstrument> UseOnInstrument(string instrumentId, string synthId, string? key = null) => Result<UserInstrument>(nameof(UseOnInstrument), async _ =>
    {
        string userId = ZContexts.CheckCurrentUserId(Context, null);
        UserInstrument instrument = await DataModelLoader.LoadRequiredModelId<UserInstrument>(Context, instrumentId, false);
        if (instrument.UserId != userId) throw new UnauthorizedAccessException("That keyboard is someone else's.");
        instrument.SynthId = SynthQuery.Readable(Context, synthId, key).Id;
        await Context.Data.SaveAsync();
        return instrument;
    });

    /// <summary>Deletes one of the caller's synthesizers; keyboards that played it play none, its own file is marked deleted.</summary>
    [ApiAuthorize]
    public IZResult<InstrumentSynthesizer> DeleteSynth(string id) => Result<InstrumentSynthesizer>(nameof(DeleteSynth), async _ =>
    {
        string userId = ZContexts.CheckCurrentUserId(Context, null);
        InstrumentSynthesizer synth = await DataModelLoader.LoadRequiredModelId<InstrumentSynthesizer>(Context, id, false);
        if (synth.UserId != userId) throw new UnauthorizedAccessException("That synthesizer is someone else's.");
        foreach (var instrument in Context.Data.Rows<UserInstrument>().Where(i => i.SynthId == id)) instrument.SynthId = null;
        foreach (var section in synth.Sections.Where(s => s.SynthFile?.UserId == userId)) section.SynthFile.DeletedAt = DateTime.UtcNow;
        await Context.Data.RemoveAsync(synth);
        await Context.Data.SaveAsync();
        return synth;
    });

    private InstrumentSynthFile Allowed(string fileId, SynthVisibility visibility, string userId)
    {
        InstrumentSynthFile file = Context.Data.Find<InstrumentSynthFile>(fileId) ?? throw new KeyNotFoundException($"Sound {fileId} not found");
        return SynthRules.FileAllowedFor(visibility, file, userId) ? file : throw new UnauthorizedAccessException($"{file.Name} cannot be used here.");
    }

    private async Task<InstrumentSynthFile> Build(SoundFontInput input, SynthVisibility visibility, string userId)
    {
        SoundStorage storage = Context.App.Services.GetService<SoundStorage>() is { } s && Directory.Exists(s.Directory)
            ? s : throw new InvalidOperationException("Sound storage is not configured on this server.");
        if (Context.Data.Rows<SoundFont>().Count(f => f.UserId == userId && f.DeletedAt == null) >= SynthRules.MaxSoundFontsPerUser)
            throw new InvalidOperationException($"You have {SynthRules.MaxSoundFontsPerUser} sounds; delete one first.");
        SynthRules.ValidateParts(input.Zones);
        var streams = new List<Stream>();
        try
        {
            var parts = input.Zones.Select(zone =>
            {
                InstrumentSynthFile source = Allowed(zone.SourceFileId!, visibility, userId);
                var stream = File.OpenRead(storage.PathOf(source.FileName));
                streams.Add(stream);
                Sf2File bank = Sf2File.Read(stream);
                return new Sf2ComposerPart { Zone = zone, File = bank, Preset = bank.Presets.FirstOrDefault(p => p.Name == source.Name) ?? bank.Presets[0] };
            }).ToList();
            byte[] sf2 = Sf2Composer.Write(Sf2Composer.Compose(input.Name, parts), new Dictionary<string, string> { ["INAM"] = input.Name });
            string fileId = Guid.NewGuid().ToString("N");
            await File.WriteAllBytesAsync(storage.PathOf(fileId), sf2);
            var font = new SoundFont
            {
                Id = Guid.NewGuid().ToString("N"), UserId = userId, Name = input.Name, License = input.License, InstrumentCategory = input.InstrumentCategory,
                Visibility = visibility, CreatedAt = DateTime.UtcNow, FileId = fileId, ContentDigest = Convert.ToHexString(SHA256.HashData(sf2)),
                DerivedFromFileId = input.DerivedFromFileId, OperationId = input.OperationId, Context = Context,
            };
            font.Zones = input.Zones.OrderBy(z => z.KeyLow).Select((z, order) => new SoundFontZone
            {
                SoundFontId = font.Id, Order = order, SourceFileId = z.SourceFileId, SourceFile = Context.Data.Find<InstrumentSynthFile>(z.SourceFileId!),
                KeyLow = z.KeyLow, KeyHigh = z.KeyHigh, Transpose = z.Transpose,
            }).ToList();
            var file = new InstrumentSynthFile
            {
                Id = fileId, UserId = userId, Name = input.Name, InstrumentCategory = input.InstrumentCategory, FileName = fileId,
                SoundFontId = font.Id, Visibility = visibility, Context = Context,
            };
            font.File = file;
            await Context.Data.AddAsync(font);
            return file;
        }
        finally
        {
            foreach (var stream in streams) stream.Dispose();
        }
    }
}

// Stand-in for the game's server: the synthesizer queries, answered from the in-process store with the
// synth rules of the core library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using IZ.Core.Data;
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Api;

namespace Veldetro.Core.Synths;

public class SynthQuery : ZQueryBase
{
    public SynthQuery(IZContext context) : base(context)
    {
    }

    /// <summary>The catalogue synthesizers with an order: listed (above zero) and kept out (below), in their order.</summary>
    public static async Task<List<InstrumentSynthesizer>> GetPublicSynths(IZContext context)
    {
        List<InstrumentSynthesizer> synths = await DataModelLoader.LoadDataModelsAsync(
            context.QueryFor<InstrumentSynthesizer>().Filter(s => s.UserId == null && s.PublicOrder != 0));
        return synths.OrderBy(s => s.PublicOrder).ThenBy(s => s.Name).ToList();
    }

    [ApiAuthorize]
    public IZResult<List<InstrumentSynthesizer>> GetMySynths() => Result<List<InstrumentSynthesizer>>(nameof(GetMySynths), async _ =>
    {
        string userId = ZContexts.CheckCurrentUserId(Context, null);
        return (await DataModelLoader.LoadDataModelsAsync(Context.QueryFor<InstrumentSynthesizer>().Filter(s => s.UserId == userId)))
            .OrderByDescending(s => s.CreatedAt).ToList();
    });

    /// <summary>Learners' public synthesizers, newest first, a page of <see cref="SynthRules.GalleryPageSize"/> after the cursor.</summary>
    public IZResult<List<InstrumentSynthesizer>> GetSynthGallery(string? next = null) => Result<List<InstrumentSynthesizer>>(nameof(GetSynthGallery), async _ =>
    {
        var after = next == null ? ((DateTime, string)?)null : CreatedAtCursor.Decode(next);
        var shared = await DataModelLoader.LoadDataModelsAsync(
            Context.QueryFor<InstrumentSynthesizer>().Filter(s => s.UserId != null && s.Visibility == SynthVisibility.Public));
        return shared.OrderByDescending(s => s.CreatedAt).ThenByDescending(s => s.Id, StringComparer.Ordinal)
            .Where(s => after == null || s.CreatedAt < after.Value.Item1 || (s.CreatedAt == after.Value.Item1 && string.CompareOrdinal(s.Id, after.Value.Item2) < 0))
            .Take(SynthRules.GalleryPageSize).ToList();
    });

    /// <summary>A synthesizer the caller may play: the catalogue's, their own, a public one, or a link one with its key.</summary>
    public IZResult<InstrumentSynthesizer> GetSynth(string id, string? key = null) => Result<InstrumentSynthesizer>(nameof(GetSynth), _ => Task.FromResult(Readable(Context, id, key)));

    /// <summary>A sound font with its zones, for its owner or when public.</summary>
    public IZResult<SoundFont> GetSoundFont(string id) => Result<SoundFont>(nameof(GetSoundFont), async _ =>
    {
        SoundFont font = await DataModelLoader.LoadRequiredModelId<SoundFont>(Context, id, false);
        if (font.DeletedAt != null || (font.Visibility != SynthVisibility.Public && font.UserId != ZContexts.CurrentUserId(Context)))
            throw new UnauthorizedAccessException("This sound is private.");
        await font.GetZones();
        return font;
    });

    /// <summary>"Available" when the server has sound storage to write built instruments to.</summary>
    public IZResult<string> GetStorageStatus() => Result<string>(nameof(GetStorageStatus), _ =>
        Task.FromResult(Context.App.Services.GetService<SoundStorage>() is { } storage && System.IO.Directory.Exists(storage.Directory) ? "Available" : "Unavailable"));

    internal static InstrumentSynthesizer Readable(IZContext context, string id, string? key)
    {
        InstrumentSynthesizer synth = context.Data.Find<InstrumentSynthesizer>(id) ?? throw new KeyNotFoundException($"Synthesizer {id} not found");
        bool readable = synth.UserId == null || synth.UserId == ZContexts.CurrentUserId(context) || synth.Visibility == SynthVisibility.Public
                        || (synth.Visibility == SynthVisibility.Link && key != null && key == synth.ShareKey);
        return readable ? synth : throw new UnauthorizedAccessException("This synthesizer is private.");
    }
}

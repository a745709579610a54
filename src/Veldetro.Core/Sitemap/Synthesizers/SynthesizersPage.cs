namespace Veldetro.Core.Sitemap.Synthesizers;

/// <summary>What a synthesizers link shows: synthesizers (the gallery), synthesizers/new, synthesizers/sound-font-editor, synthesizers/{id}.</summary>
public enum SynthesizersRoute
{
    Gallery,
    Builder,
    SoundFontEditor,
    Synth,
}

/// <summary>The synthesizers: the gallery, one synthesizer, and the builder.</summary>
public class SynthesizersPage : TuneSitePage
{
    public override string Path => "synthesizers";
    public override string Title => "Synthesizers";
    public override TuneSiteCategory Category => TuneSiteCategory.Synthesizers;

    /// <summary>The route of a link's second part.</summary>
    public static SynthesizersRoute Classify(string? segment) => segment switch
    {
        null or "" => SynthesizersRoute.Gallery,
        "new" => SynthesizersRoute.Builder,
        "sound-font-editor" => SynthesizersRoute.SoundFontEditor,
        _ => SynthesizersRoute.Synth,
    };
}

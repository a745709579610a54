using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores.Changes;

namespace Veldetro.Core.Songs.Scores;

/// <summary>The music of one instrument: its staves, tempos and keys. The first staff's voices are the melody, the
/// second's the bass.</summary>
public class ScorePart
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public InstrumentType Instrument { get; set; }

    [JsonIgnore]
    public Score Score { get; set; }

    public List<ScoreStaff> Staves { get; set; } = new();
    public List<ScoreTempo> Tempos { get; set; } = new() { new ScoreTempo() };
    public List<ScoreKeySignature> Keys { get; set; } = new() { new ScoreKeySignature() };

    /// <summary>The levels offered to a first-time player of this part.</summary>
    public List<SkillLevel> IntroLevels { get; set; } = new() { SkillLevel.TotalBeginner, SkillLevel.Beginner };

    public IEnumerable<Note> Notes => Staves.SelectMany(s => s.Measures).SelectMany(m => m.Marks).SelectMany(m => m.Notes);

    public List<ushort> MelodyVoices => VoicesOf(Staves.Take(1));
    public List<ushort> BassVoices => VoicesOf(Staves.Skip(1));
    public List<ushort> AllVoices => VoicesOf(Staves);

    /// <summary>The tick after the last note ends.</summary>
    public long BeatDuration => Notes.Select(n => n.BeatNumber + n.Duration).DefaultIfEmpty(0).Max();

    public ScoreTempo GetTempo(int index) => Tempos[index];

    public ScoreTempo GetTempoAtBeatNumber(long beat) => Tempos.LastOrDefault(t => t.BeatNumber <= beat) ?? Tempos[0];

    public ScoreKeySignature GetKeySignature(long beat) => Keys.LastOrDefault(k => k.BeatNumber <= beat) ?? Keys[0];

    private static List<ushort> VoicesOf(IEnumerable<ScoreStaff> staves) =>
        staves.SelectMany(s => s.Measures).SelectMany(m => m.Marks).Select(m => m.Voice).Distinct().OrderBy(v => v).ToList();
}

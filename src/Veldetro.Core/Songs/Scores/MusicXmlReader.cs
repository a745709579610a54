/*
 * Turns MusicXML text into a Score. Read checks the root, takes the title and part names, and
 * hands each part element to ReadPart, which walks its measures with a running tick cursor. Ticks
 * rescales every duration from the file's current divisions to 480 a quarter, and AddTempo
 * restates each tempo in the meter's beats. Tempos, keys, measures and marks therefore share one
 * tick scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Veldetro.Core.Songs.Scores.Changes;
using Veldetro.Core.Sounds.Notes;

namespace Veldetro.Core.Songs.Scores;

/// <summary>
/// Reads a partwise MusicXML score: its title, each part's staves, measures, notes (pitch, rest, chord, voice, staff,
/// backup/forward), divisions, key, time signature and tempo; durations become ticks of <see cref="ScoreTempo.Divisions"/>.
/// </summary>
public static class MusicXmlReader
{
    /// <summary>
    /// Ticks per quarter in the result, whatever divisions the file uses.
    /// </summary>
    public const int Divisions = 480;

    /// <summary>The score; <see cref="FormatException"/> when the text is not a partwise MusicXML score.</summary>
    public static Score Read(string xml, string id)
    {
        XElement root;
        try
        {
            root = XDocument.Parse(xml).Root!;
        }
        catch (System.Xml.XmlException e)
        {
            throw new FormatException("not XML: " + e.Message);
        }
        if (root.Name.LocalName != "score-partwise") throw new FormatException("not a partwise MusicXML score");
        var score = new Score
        {
            Id = id,
            Title = (string?)root.Element("work")?.Element("work-title") ?? (string?)root.Element("movement-title") ?? id,
        };
        // Duplicate score-part ids make ToDictionary throw; a part absent from the list gets the
        // name "".
        var names = root.Element("part-list")?.Elements("score-part").ToDictionary(p => (string)p.Attribute("id")!, p => (string?)p.Element("part-name") ?? "") ?? new();
        foreach (var part in root.Elements("part")) score.Parts.Add(ReadPart(part, names.GetValueOrDefault((string?)part.Attribute("id") ?? "") ?? ""));
        if (score.Parts.Count == 0 || score.Parts.All(p => !p.Notes.Any())) throw new FormatException("the score has no notes");
        return score.Linked();
    }

    private static ScorePart ReadPart(XElement xml, string name)
    {
        var part = new ScorePart { Id = (string?)xml.Attribute("id") ?? "P1", Name = name, Tempos = new(), Keys = new() };
        var staves = new Dictionary<int, ScoreStaff>();
        // divisions is 1 until an attributes element sets it; the 4/4 meter and bpm 100 are
        // defaults that carry over between measures.
        int divisions = 1, numerator = 4, denominator = 4, number = 0;
        double bpm = 100;
        long measureStart = 0;
        foreach (var measure in xml.Elements("measure"))
        {
            number++;
            // lastStart is where chord notes start; length is the furthest the cursor gets past
            // measureStart, so a backup for a second voice never shortens the measure.
            long at = measureStart, lastStart = measureStart, length = 0;
            foreach (var item in measure.Elements())
            {
                switch (item.Name.LocalName)
                {
                    case "attributes":
                        divisions = (int?)item.Element("divisions") ?? divisions;
                        if (item.Element("time") is { } time) (numerator, denominator) = ((int?)time.Element("beats") ?? numerator, (int?)time.Element("beat-type") ?? denominator);
                        if (item.Element("key")?.Element("fifths") is { } fifths) part.Keys.Add(new ScoreKeySignature { BeatNumber = at, Fifths = (int)fifths });
                        // Every time change adds a tempo, and so does the first attributes
                        // element; each keeps the bpm in force.
                        if (item.Element("time") != null || part.Tempos.Count == 0) AddTempo(part, at, bpm, numerator, denominator);
                        break;
                    // Only a direction holding a sound tempo matches, and elements with no case
                    // are ignored; a non-numeric tempo makes double.Parse throw FormatException.
                    case "direction" when item.Descendants("sound").Select(s => (string?)s.Attribute("tempo")).FirstOrDefault(t => t != null) is { } tempo:
                        bpm = double.Parse(tempo, CultureInfo.InvariantCulture);
                        AddTempo(part, at, bpm, numerator, denominator);
                        break;
                    case "backup":
                        at -= Ticks(item, divisions);
                        break;
                    case "forward":
                        at += Ticks(item, divisions);
                        break;
                    case "note":
                        var chord = item.Element("chord") != null;
                        var start = chord ? lastStart : at;
                        var duration = Ticks(item, divisions);
                        var staffNumber = (int?)item.Element("staff") ?? 1;
                        var voice = (ushort)((int?)item.Element("voice") ?? 1);
                        var note = new Note { BeatNumber = start, Duration = duration, MarkVoice = voice };
                        if (item.Element("rest") != null) note.Flags = NoteFlag.Rest;
                        else if (item.Element("pitch") is { } pitch)
                            note.Pitch = new NotePitch { Step = ((string)pitch.Element("step")!)[0], Alter = (int?)(decimal?)pitch.Element("alter") ?? 0, Octave = (int)pitch.Element("octave")! };
                        if (!staves.TryGetValue(staffNumber, out var staff)) staves[staffNumber] = staff = new ScoreStaff { Number = staffNumber };
                        // A staff gets a measure only where it has notes, placed at the measure's
                        // start tick.
                        if (staff.Measures.LastOrDefault() is not { } m || m.Number != number)
                            staff.Measures.Add(m = new ScoreMeasure { Number = number, BeatNumber = measureStart });
                        // A chord note joins the mark with its start and voice and leaves the
                        // cursor where it is; any other note opens a new mark.
                        var mark = chord ? m.Marks.LastOrDefault(k => k.BeatNumber == start && k.Voice == voice) : null;
                        if (mark == null) m.Marks.Add(mark = new ScoreMark { BeatNumber = start, Voice = voice });
                        mark.Notes.Add(note);
                        if (!chord)
                        {
                            lastStart = at;
                            at += duration;
                        }
                        break;
                }
                // Updated after every element, so the furthest point reached sets where the next
                // measure starts.
                length = Math.Max(length, at - measureStart);
            }
            measureStart += length;
        }
        // A part with neither attributes nor a tempo direction gets its one tempo at tick 0, and a
        // part with no key gets a default key.
        if (part.Tempos.Count == 0) AddTempo(part, 0, bpm, numerator, denominator);
        if (part.Keys.Count == 0) part.Keys.Add(new ScoreKeySignature());
        part.Staves = staves.OrderBy(s => s.Key).Select(s => s.Value).ToList();
        return part;
    }

    /// <summary>
    /// The duration is cut to whole divisions, multiplied by 480 and divided by the divisions, held
    /// at least 1: duration 3 at divisions 2 gives 720, and a missing duration gives 0.
    /// </summary>
    private static long Ticks(XElement item, int divisions) => (long)((decimal?)item.Element("duration") ?? 0) * Divisions / Math.Max(1, divisions);

    /// <summary>A tempo from <paramref name="bpm"/> quarters a minute (as MusicXML's sound counts), in the meter's beats.</summary>
    private static void AddTempo(ScorePart part, long at, double bpm, int numerator, int denominator)
    {
        // A tempo at the same tick is replaced, so when attributes and a direction fall on one
        // tick, the later one is kept.
        part.Tempos.RemoveAll(t => t.BeatNumber == at);
        // Quarters a minute become beats of the meter: 6/8 at 60 gives Bpm 120 and Qpb 0.5, so a
        // beat is 240 ticks and half a second.
        part.Tempos.Add(new ScoreTempo { BeatNumber = at, Bpm = bpm * denominator / 4, Divisions = Divisions, Qpb = 4m / denominator, Numerator = numerator, Denominator = denominator });
    }
}

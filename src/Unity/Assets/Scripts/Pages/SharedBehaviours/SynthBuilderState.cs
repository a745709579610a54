using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths;

namespace Pages.SharedBehaviours
{
    /// <summary>One part of a synthesizer being built: a catalogue sound on a key range, transposed.</summary>
    public sealed class SynthBuilderPart
    {
        public string SourceFileId { get; set; } = "";
        public string SourceName { get; set; } = "";
        public string WebId { get; set; }
        public int KeyLow { get; set; }
        public int KeyHigh { get; set; } = 127;
        public int Transpose { get; set; }
    }

    /// <summary>A synthesizer being built or edited: up to <see cref="SynthRules.MaxParts"/> parts side by side on the keyboard.</summary>
    public sealed class SynthBuilderState
    {
        public string SynthId { get; set; }
        public string SoundFontId { get; set; }
        public string Name { get; set; } = "";
        public SynthVisibility Visibility { get; set; }
        public InstrumentCategory Category { get; set; } = InstrumentCategory.Piano;
        public List<SynthBuilderPart> Parts { get; } = new();

        public bool CanAddPart => Parts.Count < SynthRules.MaxParts;

        /// <summary>One part over the whole keyboard, untransposed: the synthesizer plays the catalogue file as it is.</summary>
        public bool WrapsCatalogFile => Parts.Count == 1 && Parts[0] is { KeyLow: 0, KeyHigh: 127, Transpose: 0 };

        /// <summary>Adds a part: the first takes the whole keyboard; with <paramref name="split"/>, a later one takes the upper
        /// half of the widest part, else the keys above the highest part.</summary>
        public void AddPart(string fileId, string name, string webId, bool split)
        {
            if (!CanAddPart) return;
            var part = new SynthBuilderPart { SourceFileId = fileId, SourceName = name, WebId = webId };
            var widest = Parts.OrderByDescending(p => p.KeyHigh - p.KeyLow).FirstOrDefault();
            if (widest != null && split && widest.KeyHigh > widest.KeyLow)
            {
                part.KeyLow = (widest.KeyLow + widest.KeyHigh + 1) / 2;
                part.KeyHigh = widest.KeyHigh;
                widest.KeyHigh = part.KeyLow - 1;
            }
            else if (widest != null)
            {
                part.KeyLow = Math.Min(127, Parts.Max(p => p.KeyHigh) + 1);
            }
            Parts.Add(part);
        }

        /// <summary>Moves one end of a part, within 0–127, never past its other end or into its neighbours.</summary>
        public void SetEnd(SynthBuilderPart part, bool low, int key)
        {
            var below = Parts.Where(p => p != part && p.KeyHigh < part.KeyLow).Select(p => p.KeyHigh).DefaultIfEmpty(-1).Max();
            var above = Parts.Where(p => p != part && p.KeyLow > part.KeyHigh).Select(p => p.KeyLow).DefaultIfEmpty(128).Min();
            if (low) part.KeyLow = Math.Clamp(key, below + 1, part.KeyHigh);
            else part.KeyHigh = Math.Clamp(key, part.KeyLow, above - 1);
        }

        public void SetTranspose(SynthBuilderPart part, int semitones) => part.Transpose = Math.Clamp(semitones, -48, 48);

        public string Summary => Parts.Count == 0 ? "No sounds yet." :
            SynthRules.Summary(ToZones(), id => Parts.First(p => p.SourceFileId == id).SourceName);

        /// <summary>Why the synthesizer cannot be saved, or null.</summary>
        public string Problem()
        {
            try
            {
                SynthRules.ValidateParts(ToZones());
                SynthRules.Validate(new SynthInput { Name = Name, Visibility = Visibility, SynthFileId = Parts[0].SourceFileId });
                return null;
            }
            catch (ArgumentException e)
            {
                return e.Message;
            }
        }

        public SynthInput ToSynthInput() => new()
        {
            Name = Name, Visibility = Visibility, SynthFileId = WrapsCatalogFile ? Parts[0].SourceFileId : null,
        };

        public SoundFontInput ToSoundFontInput() => new()
        {
            Id = SoundFontId, Name = Name, InstrumentCategory = Category, Visibility = Visibility, Zones = ToZones(),
        };

        private List<SoundFontZoneInput> ToZones() => Parts.OrderBy(p => p.KeyLow).Select(p => new SoundFontZoneInput
        {
            SourceFileId = p.SourceFileId, KeyLow = (byte)p.KeyLow, KeyHigh = (byte)p.KeyHigh, Transpose = p.Transpose,
        }).ToList();

        /// <summary>The state of a saved synthesizer: its sound's zones as parts, or its one catalogue file over the keyboard.</summary>
        public static SynthBuilderState Edit(InstrumentSynthesizer synth, SoundFont soundFont, Func<string, InstrumentSynthFile> catalog)
        {
            var state = new SynthBuilderState
            {
                SynthId = synth.Id, SoundFontId = soundFont?.Id, Name = synth.Name, Visibility = synth.Visibility, Category = synth.InstrumentCategory,
            };
            if (soundFont != null)
                foreach (var zone in soundFont.Zones.OrderBy(z => z.Order))
                {
                    var file = catalog(zone.SourceFileId ?? "");
                    state.Parts.Add(new SynthBuilderPart
                    {
                        SourceFileId = zone.SourceFileId, SourceName = file?.Name ?? zone.SourceFile?.Name ?? zone.SourceFileId, WebId = file?.WebId,
                        KeyLow = zone.KeyLow, KeyHigh = zone.KeyHigh, Transpose = zone.Transpose,
                    });
                }
            else if (synth.Sections.FirstOrDefault()?.SynthFile is { } wrapped)
                state.Parts.Add(new SynthBuilderPart { SourceFileId = wrapped.Id, SourceName = wrapped.Name, WebId = wrapped.WebId });
            return state;
        }
    }
}

/*
 * Holds one preset's name, bank, program number and zones, and reports the keys they cover and the
 * unbroken key run that best represents them.
 */
using System.Collections.Generic;

namespace Veldetro.Core.Synths.Sf2
{
    /// <summary>One readable preset parsed from an SF2 document.</summary>
    public sealed class Sf2Preset
    {
        public string Name { get; set; } = "Preset";
        public ushort Bank { get; set; }
        public ushort Preset { get; set; }
        public List<Sf2Zone> Zones { get; set; } = new();

        public HashSet<int> KeyCoverage()
        {
            var result = new HashSet<int>();
            foreach (var zone in Zones)
                for (int key = zone.KeyLow; key <= zone.KeyHigh; key++) result.Add(key);
            return result;
        }

        /// <summary>
        /// Returns the first run containing key 60 if there is one, else the longest run, keeping
        /// the earlier one on ties, or null when no key is covered; keys 36..48 and 50..55 give
        /// (36, 48).
        /// </summary>
        public (int Low, int High)? ContiguousRange()
        {
            var keys = KeyCoverage();
            (int Low, int High)? best = null;
            for (var key = 0; key <= 127; key++)
            {
                if (!keys.Contains(key)) continue;
                var end = key;
                while (end < 127 && keys.Contains(end + 1)) end++;
                if (key <= 60 && end >= 60) return (key, end);
                if (best == null || end - key > best.Value.High - best.Value.Low) best = (key, end);
                key = end + 1;
            }
            return best;
        }
    }
}

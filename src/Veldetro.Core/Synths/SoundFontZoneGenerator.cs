using System;
using System.Collections.Generic;

namespace Veldetro.Core.Synths;

/// <summary>One generator that a zone exposes as a field: its SF2 id and how to read and write it.</summary>
public sealed class SoundFontZoneGenerator {
  public static readonly IReadOnlyList<SoundFontZoneGenerator> All =
  [
    new(17, z => z.Pan, (z, v) => z.Pan = v),
    new(57, z => z.ExclusiveClass, (z, v) => z.ExclusiveClass = v),
  ];

  private readonly Func<ISoundFontZoneGenerators, short?> _get;
  private readonly Action<ISoundFontZoneGenerators, short?> _set;

  private SoundFontZoneGenerator(ushort id, Func<ISoundFontZoneGenerators, short?> get, Action<ISoundFontZoneGenerators, short?> set) {
    Id = id;
    _get = get;
    _set = set;
  }

  public ushort Id { get; }

  public short? Get(ISoundFontZoneGenerators zone) => _get(zone);

  public void Set(ISoundFontZoneGenerators zone, short value) => _set(zone, value);
}

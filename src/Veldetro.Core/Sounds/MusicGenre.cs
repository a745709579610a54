using System;

namespace Veldetro.Core.Sounds;

/// <summary>The genres a song belongs to; a song may carry several.</summary>
[Flags]
public enum MusicGenre {
	Unknown = 0,
	Classical = 1 << 0,
	Pop = 1 << 1,
	Rock = 1 << 2,
	Jazz = 1 << 3,
	Blues = 1 << 4,
	Folk = 1 << 5,
	Children = 1 << 6,
	Holiday = 1 << 7,
	FilmAndGame = 1 << 8,
	Religious = 1 << 9,
}

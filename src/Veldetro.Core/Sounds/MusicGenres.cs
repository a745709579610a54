/*
 * Extension helpers for the MusicGenre enum: display names, a list of every genre except Unknown,
 * and conversion between an array of genres and one combined flags value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Utils;

namespace Veldetro.Core.Sounds;

public static class MusicGenres {
	public static string ToName(this MusicGenre genre) {
		// Only Children gets a custom name; every other genre goes through ToProperTitle.
		if (genre == MusicGenre.Children) return "Children's Song";
		return genre.ToProperTitle();
	}

	public static MusicGenre[] GetAll() {
		var list = new List<MusicGenre>();
		foreach (MusicGenre genre in Enum.GetValues(typeof(MusicGenre))) {
			if (genre != MusicGenre.Unknown) list.Add(genre);
		}
		return list.ToArray();
	}
	public static MusicGenre ToFlags(this MusicGenre[] genres) {
		var flags = MusicGenre.Unknown;
		foreach (var genre in genres) flags |= genre;
		return flags;
	}

	public static List<MusicGenre> GetAllGenres(this MusicGenre genres) {
		// Expands a combined value back into the listed genres whose flags it contains.
		return GetAll().Where(g => genres.HasFlag(g)).ToList();
	}
}

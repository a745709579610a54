/*
 * Exercises the license text, keyword assignment and genre helpers through their static entry
 * points, and the expected strings pin their exact wording. The keyword tests build candidate
 * lists with K and pass an owner lookup that reports which keywords another page already holds.
 * Choose picks the lines for a page from nothing, while Augment only extends an existing list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs;
using Veldetro.Core.Sounds;
using Veldetro.Core.Synths;
using Veldetro.Core.WebPages.Generators;
using Xunit;

namespace Veldetro.Core.Tests;

public class LicenseKeywordGenreTests
{
    /// <summary>
    /// Minimal IAmLicensed holder so Describe can be fed any license with any attribution line,
    /// including null or blank ones.
    /// </summary>
    sealed class Work(License license, string? credit) : IAmLicensed
    {
        public License License { get; } = license;
        public string? AttributionLine { get; } = credit;
    }

    [Fact]
    public void LicenseIsDescribedInPlainWords()
    {
        // The credit "  Ann Lee " comes back trimmed as "Credit: Ann Lee". On the next line a
        // blank credit gives a null Credit, and the reserved license has no Must line.
        Assert.Equal(new LicenseDescription("Creative Commons Attribution-ShareAlike (CC BY-SA)", "You may: play, remix, share, sell",
            "You must: credit the author, share alike", "Credit: Ann Lee"), LicenseText.Describe(new Work(License.CcBySa, "  Ann Lee ")));
        Assert.Equal(new LicenseDescription("All rights reserved", "You may: play it here", null, null), LicenseText.Describe(new Work(License.Reserved, " ")));
        Assert.Equal("You may: play, share", LicenseText.Describe(new Work(License.CcByNcNd, null)).May);
        Assert.Null(LicenseText.Describe(new Work(License.Cc0, null)).Must);
        Assert.Equal("License unknown", LicenseText.Name((License)99));
        // Unknown is mapped to an empty string so that only the named values are checked; any of
        // them falling back to "License unknown" fails.
        Assert.All(Enum.GetValues<License>(), l => Assert.NotEqual("License unknown", l == License.Unknown ? "" : LicenseText.Name(l)));
    }

    /// <summary>
    /// Volume 10 and difficulty 10 by default, so each candidate stays ordinary unless a test
    /// overrides one value.
    /// </summary>
    static KeywordCandidate K(string keyword, int volume = 10, int difficulty = 10, string? page = null, bool excluded = false) =>
        new() { Keyword = keyword, Volume = volume, Difficulty = difficulty, AssignedPage = page, IsExcluded = excluded };

    [Fact]
    public void PageGetsAnEasyUnownedPrimaryThenItsBestSecondaries()
    {
        var candidates = new[]
        {
            K("c major scale", 900, difficulty: 80),
            K("c major scale piano", 500),
            K("scale c major", 500, difficulty: 5),
            K("piano scales", 700, page: "lessons/c-major-scale"),
            K("c minor scale", 5000),
            K("\"c major\" scale", 5000),
            K("major scale c", 300, excluded: true),
            K("learn c major scale", 0),
        };
        // Only "piano scales" is reported as held by another page.
        Func<string, string?> owner = k => k == "piano scales" ? "other" : null;

        var lines = KeywordAssigner.Choose("lessons/c-major-scale", "The C Major Scale", candidates, owner);

        // Trace: "c major scale" has the top volume but difficulty 80, and "c major scale piano"
        // leads instead. "c minor scale" names another scale, the quoted form is not well formed
        // and "major scale c" is excluded. "piano scales", already assigned to this page, comes
        // next even though the owner lookup reports it taken. The rest follow by falling volume
        // (900, 500, 0), and the zero-volume line has no ":0" suffix.
        Assert.Equal(["c major scale piano:500", "piano scales:700", "c major scale:900", "scale c major:500", "learn c major scale"], lines);
        // A deeper path under the page with an unrelated title gets nothing, and so does a page
        // whose every keyword is taken.
        Assert.Empty(KeywordAssigner.Choose("lessons/c-major-scale/piano", "x", candidates, owner));
        Assert.Empty(KeywordAssigner.Choose("lessons/c-major-scale", "x", candidates, _ => "taken"));
    }

    [Fact]
    public void AugmentOnlyFillsTheRoomLeft()
    {
        var candidates = new[]
        {
            K("how long does it take to learn piano", 400),
            K("Learn  PIANO", 300),
            K("learn piano online", 200),
            K("piano", 9000),
            K("why learn guitar", 800),
        };
        // The blank line is dropped. "Learn  PIANO" is skipped as the same keyword as "learn
        // piano" once case and spacing are set aside. "piano" and "why learn guitar" are not
        // added.
        var lines = KeywordAssigner.Augment("learn-piano", "Learn Piano", ["learn piano:300", " "], candidates, _ => null);
        Assert.Equal(["learn piano:300", "how long does it take to learn piano:400", "learn piano online:200"], lines);
        // Augment adds nothing to an empty list, and a list that already holds six lines comes
        // back unchanged.
        Assert.Empty(KeywordAssigner.Augment("learn-piano", "Learn Piano", [], candidates, _ => null));
        var full = Enumerable.Range(0, 6).Select(i => "k" + i).ToList();
        Assert.Equal(full, KeywordAssigner.Augment("learn-piano", "Learn Piano", full, candidates, _ => null));
    }

    [Fact]
    public void KeywordRulesTellWellFormedAndMatchingWords()
    {
        // Dots inside a word are accepted, but "piano.com", a leading dot, brackets and a blank
        // string are not.
        Assert.True(KeywordAssigner.IsWellFormed("c.e.g chord"));
        Assert.False(KeywordAssigner.IsWellFormed("piano.com"));
        Assert.False(KeywordAssigner.IsWellFormed(".chord"));
        Assert.False(KeywordAssigner.IsWellFormed("[chord]"));
        Assert.False(KeywordAssigner.IsWellFormed(" "));

        // Tokens come from both the slug and the title. A match needs every page word, including
        // "g", and it allows extra words and a plural; a lone "the" does not match.
        var page = KeywordAssigner.PageTokens("chords/g-major-chord", "G Major Chord on Piano");
        Assert.True(KeywordAssigner.Matches("g major chords", page));
        Assert.True(KeywordAssigner.Matches("easy g major chord", page));
        Assert.False(KeywordAssigner.Matches("g minor chord", page));
        Assert.False(KeywordAssigner.Matches("major chord", page));
        Assert.False(KeywordAssigner.Matches("the", page));
        // The bare page words plus "used" are refused, "when is g major chord used" is accepted,
        // and "g minor" still fails.
        Assert.False(KeywordAssigner.MatchesRelated("g major chord used", "chords/g-major-chord", "G Major Chord"));
        Assert.False(KeywordAssigner.MatchesRelated("when is g minor chord used", "chords/g-major-chord", "G Major Chord"));
        Assert.True(KeywordAssigner.MatchesRelated("when is g major chord used", "chords/g-major-chord", "G Major Chord"));
        // Only a trailing colon and number are removed, after trimming, so "a:b:12" keeps "a:b"
        // and "3:4x" stays whole.
        Assert.Equal("a:b", KeywordAssigner.KeywordOf(" a:b:12 "));
        Assert.Equal("time 3:4x", KeywordAssigner.KeywordOf("time 3:4x"));
    }

    [Fact]
    public void GenresConvertBetweenFlagsListsAndNames()
    {
        // ToName gives display names, such as the apostrophe in "Children's Song".
        Assert.Equal("Children's Song", MusicGenre.Children.ToName());
        Assert.Equal("Film And Game", MusicGenre.FilmAndGame.ToName());
        Assert.DoesNotContain(MusicGenre.Unknown, MusicGenres.GetAll());
        var flags = new[] { MusicGenre.Jazz, MusicGenre.Blues }.ToFlags();
        Assert.Equal(MusicGenre.Jazz | MusicGenre.Blues, flags);
        // Flags expand back into single genres, here in the order Jazz then Blues, and Unknown
        // yields none.
        Assert.Equal([MusicGenre.Jazz, MusicGenre.Blues], flags.GetAllGenres());
        Assert.Empty(MusicGenre.Unknown.GetAllGenres());
    }
}

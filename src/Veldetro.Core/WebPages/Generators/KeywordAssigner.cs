using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.WebPages.Generators
{
    /// <summary>
    /// Chooses the keywords a generated page carries: a primary keyword plus up to
    /// <see cref="MaxSecondaries"/> related ones, taken from the candidate list.
    /// </summary>
    public static partial class KeywordAssigner
    {
        /// <summary>A keyword above this is not a target the page can be expected to win.</summary>
        public const int MaxDifficultyForPrimary = 60;

        /// <summary>The most a page is ever given beyond its primary.</summary>
        public const int MaxSecondaries = 5;

        /// <summary>
        /// Rejects empty keywords, keywords with quotes or brackets, keywords that start or
        /// end with a dot, and keywords where a dot follows three or more letters or digits.
        /// </summary>
        public static bool IsWellFormed(string keyword)
        {
            // Null, empty and whitespace-only keywords are rejected before any other check.
            if (string.IsNullOrWhiteSpace(keyword)) return false;
            // Quotes and brackets are looked for in the untrimmed keyword, so surrounding spaces
            // do not hide them.
            if (keyword.IndexOf('"') >= 0 || keyword.IndexOf('[') >= 0 || keyword.IndexOf(']') >= 0) return false;
            string k = keyword.Trim();
            // The leading/trailing dot check uses the trimmed keyword, so " .net" is rejected too.
            if (k.StartsWith(".", System.StringComparison.Ordinal) || k.EndsWith(".", System.StringComparison.Ordinal)) return false;

            for (int i = 0; i < k.Length; i++)
            {
                if (k[i] != '.') continue;
                int letters = 0;
                // Counts the letters or digits directly before this dot: "c.e" and "1.5" pass,
                // "abc.de" fails on three letters.
                for (int j = i - 1; j >= 0 && char.IsLetterOrDigit(k[j]); j--) letters++;
                if (letters >= 3) return false;
            }

            return true;
        }

        /// <summary>The content words of a keyword or a page title.</summary>
        public static HashSet<string> Tokens(string text)
        {
            var tokens = new HashSet<string>();
            var current = new List<char>();

            void Flush()
            {
                if (current.Count > 0)
                {
                    string word = new string(current.ToArray());
                    current.Clear();

                    // A trailing 's' is trimmed from longer words, unless the word is distinctive.
                    if (!Distinctive.Contains(word) && word.Length > 3 && word.EndsWith("s", System.StringComparison.Ordinal))
                        word = word[..^1];

                    if (!Stopwords.Contains(word)) tokens.Add(word);
                }
            }

            // Any character that is not a letter or digit ends a word, so "c#-major" gives {c,
            // major}.
            string lower = text.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (char.IsLetterOrDigit(c)) current.Add(c);
                else Flush();
            }
            // Flushes the last word, which no separator follows.
            Flush();
            return tokens;
        }

        /// <summary>
        /// Everything a page is about - the words of its slug and of its title.
        /// </summary>
        public static HashSet<string> PageTokens(string pageId, string title)
        {
            var tokens = SlugTokens(pageId);
            // A null title adds nothing; only the slug words remain.
            foreach (string w in Tokens(title ?? "")) tokens.Add(w);
            return tokens;
        }

        /// <summary>
        /// Every distinctive word on one side must also be on the other.
        /// </summary>
        private static bool DistinctiveWordsAgree(HashSet<string> words, HashSet<string> pageTokens) =>
            !pageTokens.Any(t => Distinctive.Contains(t) && !words.Contains(t))
            && !words.Any(t => Distinctive.Contains(t) && !pageTokens.Contains(t));

        /// <summary>A part page gets no keywords of its own.</summary>
        public static bool IsPartPage(string pageId) =>
            pageId.EndsWith("/piano", System.StringComparison.Ordinal);

        /// <summary>
        /// A keyword matches a page when its distinctive words agree with the page and all of
        /// its words appear on the page - or all but one, for keywords of three or more words.
        /// </summary>
        public static bool Matches(string keyword, HashSet<string> pageTokens)
        {
            if (keyword.Contains('"')) return false;

            HashSet<string> words = Tokens(keyword);
            // A keyword made only of stopwords has no words left and never matches.
            if (words.Count <= 0) return false;
            // Distinctive words must agree both ways: keyword "a minor" misses page "c minor", and
            // keyword "c chord" misses page "c major chord".
            if (!DistinctiveWordsAgree(words, pageTokens)) return false;

            int covered = words.Count(pageTokens.Contains);
            // With three words, two on the page are enough; with one or two, every word must be
            // present.
            return covered == words.Count || (words.Count >= 3 && covered >= words.Count - 1);
        }

        /// <summary>The page's slug as words.</summary>
        public static HashSet<string> SlugTokens(string pageId)
        {
            // Only the last path segment counts: "chords/c-major" gives {c, major}.
            string slug = pageId.Contains('/') ? pageId[(pageId.LastIndexOf('/') + 1)..] : pageId;
            return Tokens(slug);
        }

        /// <summary>
        /// The keyword lines for a page: the primary first, then up to
        /// <see cref="MaxSecondaries"/> others. Keywords assigned to the page come before
        /// matching ones, each group by volume and then by keyword.
        /// </summary>
        public static List<string> Choose(string pageId, string title, IEnumerable<KeywordCandidate> candidates, System.Func<string, string> primaryOwner)
        {
            // Part pages always get an empty list, whatever the candidates.
            if (IsPartPage(pageId)) return new List<string>();

            HashSet<string> tokens = PageTokens(pageId, title);

            var usable = candidates.Where(c => IsWellFormed(c.Keyword) && !c.IsExcluded).ToList();

            var explicitOnes = usable
                .Where(c => string.Equals(c.AssignedPage, pageId, System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.Volume).ThenBy(c => c.Keyword, System.StringComparer.Ordinal).ToList();

            // Assigned candidates are left out here, so none appears twice in the ordered list.
            var rest = usable.Where(c => !explicitOnes.Contains(c) && Matches(c.Keyword, tokens))
                             .OrderByDescending(c => c.Volume).ThenBy(c => c.Keyword, System.StringComparer.Ordinal).ToList();

            var ordered = explicitOnes.Concat(rest).ToList();
            if (ordered.Count <= 0) return new List<string>();

            // The primary must be easy enough and not already owned by another page.
            KeywordCandidate primary = ordered.FirstOrDefault(c => c.Difficulty <= MaxDifficultyForPrimary && primaryOwner(c.Keyword) == null);
            // Without an eligible primary the page gets no keywords, not even secondaries.
            if (primary == null) return new List<string>();

            var result = new List<string> { Line(primary) };
            // Secondaries are not checked for difficulty or ownership, only kept apart from the
            // primary's keyword.
            result.AddRange(ordered.Where(c => c != primary && c.Keyword != primary.Keyword).Select(Line).Distinct().Take(MaxSecondaries));
            return result;
        }

        /// <summary>
        /// Keeps what a page already carries and adds keywords only into the room left
        /// below <see cref="MaxSecondaries"/> secondaries.
        /// </summary>
        public static List<string> Augment(string pageId, string title, IEnumerable<string> existing, IEnumerable<KeywordCandidate> candidates, System.Func<string, string> primaryOwner)
        {
            var kept = existing.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToList();
            // An empty list stays empty; Augment never picks a primary.
            if (kept.Count <= 0) return kept;

            // The first kept line is the primary: 4 kept lines are 3 secondaries, so room is 2.
            int room = MaxSecondaries - (kept.Count - 1);
            if (room <= 0) return kept;

            var have = new HashSet<string>();
            // Keywords are compared by QueryKey, so case and spacing differences count as the same
            // keyword.
            foreach (string line in kept) have.Add(WebPageGeneratorContext.QueryKey(KeywordOf(line)));

            HashSet<string> tokens = PageTokens(pageId, title);
            var usable = candidates.Where(c => IsWellFormed(c.Keyword) && !c.IsExcluded);

            // Candidates not assigned to this page need at least two content words.
            var ordered = usable
                .Where(c => string.Equals(c.AssignedPage, pageId, System.StringComparison.OrdinalIgnoreCase) || Tokens(c.Keyword).Count >= 2)
                .Where(c => !have.Contains(WebPageGeneratorContext.QueryKey(c.Keyword)))
                .Where(c => primaryOwner(c.Keyword) == null)
                .Where(c => string.Equals(c.AssignedPage, pageId, System.StringComparison.OrdinalIgnoreCase) || Matches(c.Keyword, tokens) || MatchesRelated(c.Keyword, pageId, title))
                .OrderByDescending(c => c.Volume).ThenBy(c => c.Keyword, System.StringComparer.Ordinal).ToList();

            foreach (KeywordCandidate c in ordered)
            {
                // Also drops a candidate whose QueryKey an earlier candidate in this loop already
                // added.
                if (!have.Add(WebPageGeneratorContext.QueryKey(c.Keyword))) continue;
                kept.Add(Line(c));
                if (--room <= 0) break;
            }
            return kept;
        }

        /// <summary>Bare keyword, then ":volume" only when it is actually known.</summary>
        public static string Line(KeywordCandidate c) =>
            c.Volume > 0 ? c.Keyword + ":" + c.Volume : c.Keyword;

        private static readonly HashSet<string> Stopwords = new HashSet<string>
        {
            "the", "an", "of", "for", "and", "to", "in", "on", "with", "how", "is", "what", "your"
        };

        private static readonly HashSet<string> QuestionWords = new HashSet<string>
        {
            "many", "much", "long", "you", "are", "be", "been", "when", "which", "why", "who", "can",
            "could", "should", "would", "there", "does", "did", "it", "its", "was", "were", "have", "has"
        };

        /// <summary>
        /// Note names and chord qualities; these are never plural-trimmed and must agree between
        /// keyword and page.
        /// </summary>
        private static readonly HashSet<string> Distinctive = new HashSet<string>
        {
            "a", "b", "c", "d", "e", "f", "g", "flat", "sharp", "major", "minor", "dominant",
            "diminished", "augmented", "seventh", "7th", "sus2", "sus4", "add9", "blues",
            "pentatonic", "chromatic"
        };
    }
}

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veldetro.Core.WebPages.Generators
{
    public static partial class KeywordAssigner
    {
        /// <summary>The keyword of a line that <see cref="Line"/> wrote: a trailing ":volume" is dropped.</summary>
        public static string KeywordOf(string line)
        {
            string trimmed = line.Trim();
            int colon = trimmed.LastIndexOf(':');
            if (colon > 0 && int.TryParse(trimmed[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return trimmed[..colon];
            return trimmed;
        }

        /// <summary>
        /// A question keyword ("how long does it take to learn piano") is related to a page when it
        /// asks about the page's subject: every word of the page's slug is in it, and its
        /// distinctive words agree with the page.
        /// </summary>
        public static bool MatchesRelated(string keyword, string pageId, string title)
        {
            if (keyword.Contains('"')) return false;

            string spaced = new string(keyword.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
            if (!spaced.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Any(QuestionWords.Contains)) return false;

            HashSet<string> words = Tokens(keyword);
            HashSet<string> slug = SlugTokens(pageId);
            return slug.Count > 0 && slug.IsSubsetOf(words) && DistinctiveWordsAgree(words, PageTokens(pageId, title));
        }
    }
}

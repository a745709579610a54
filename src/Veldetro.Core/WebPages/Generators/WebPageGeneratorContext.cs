using System.Collections.Generic;

namespace Veldetro.Core.WebPages.Generators
{
    /// <summary>
    /// What page generation shares: the key under which a search query is compared.
    /// </summary>
    public static class WebPageGeneratorContext
    {
        /// <summary>The same query however it is cased or spaced.</summary>
        public static string QueryKey(string query) =>
            string.Join(" ", (query ?? "").ToLowerInvariant().Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// A page that generated pages can link to, with its keywords and whether it is published.
    /// </summary>
    public class LinkedPage
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Starts empty, so a new page has a list to add to.
        /// </summary>
        public List<string> Keywords { get; set; } = new();

        /// <summary>
        /// The keyword rows a page already had, by key.
        /// </summary>
        public Dictionary<string, List<string>> Existing { get; set; } = new();
        /// <summary>
        /// The Id up to its last slash: "chords/c/major" gives "chords/c"; an Id without a slash
        /// gives "".
        /// </summary>
        public string Parent => Id.Contains('/') ? Id[..Id.LastIndexOf('/')] : "";
        public bool Published { get; set; }

        public override string ToString() => "<" + Id + " />";
    }
}

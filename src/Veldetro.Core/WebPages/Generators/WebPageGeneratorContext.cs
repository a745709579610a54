using System.Collections.Generic;

namespace Veldetro.Core.WebPages.Generators
{
    /// <summary>
    /// A page that generated pages can link to, with its keywords and whether it is published.
    /// </summary>
    public class LinkedPage
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<string> Keywords { get; set; } = new();

        /// <summary>
        /// The keyword rows a page already had, by key.
        /// </summary>
        public Dictionary<string, List<string>> Existing { get; set; } = new();
        public string Parent => Id.Contains('/') ? Id[..Id.LastIndexOf('/')] : "";
        public bool Published { get; set; }

        public override string ToString() => "<" + Id + " />";
    }
}

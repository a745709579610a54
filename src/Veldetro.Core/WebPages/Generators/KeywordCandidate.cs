namespace Veldetro.Core.WebPages.Generators
{
    /// <summary>
    /// A search keyword that a generated page might carry, with its monthly volume, its
    /// difficulty (0-100), the page it is assigned to, if any, and whether it is excluded.
    /// </summary>
    public class KeywordCandidate
    {
        public string Keyword { get; set; }
        public int Volume { get; set; }
        public int Difficulty { get; set; }
        public string AssignedPage { get; set; }
        public bool IsExcluded { get; set; }
    }
}

using IZ.Core.Contexts;
using IZ.Core.Data;

namespace Veldetro.Core.Songs.Args;

/// <summary>A search of the sheet music by title.</summary>
public class SearchSongsArgs : TransientObject
{
    public IZContext Context { get; set; }
    public string Query { get; set; } = "";
}

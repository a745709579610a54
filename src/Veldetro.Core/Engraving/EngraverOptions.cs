using IZ.Core.Utils.Drawing;
using Veldetro.Core.Engraving.Engravings;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Engraving;

/// <summary>Where one engraved thing goes: its position in its container, its length (lines), its note.</summary>
public class EngraverOptions {
	public IEngravedContainer? Container { get; set; }
	public ZPoint Position { get; set; }
	public float Length { get; set; }
	public Note? Note { get; set; }
}

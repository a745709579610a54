using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Sounds.Backing;

/// <summary>A kind of backing the player can choose.</summary>
public record BackingStyle(string Id, string Name);

public static class BackingStyles {
	public const string None = "none";

	/// <summary>The score's other parts play along.</summary>
	public const string OtherParts = "other-parts";

	public static readonly IReadOnlyList<BackingStyle> All = new[] {
		new BackingStyle(None, "No backing"),
		new BackingStyle(OtherParts, "The other parts"),
	};

	public static BackingStyle? ById(string id) => All.FirstOrDefault(s => s.Id == id);
}

namespace Veldetro.Core.Engraving;

/// <summary>How play shows the music.</summary>
public enum EngravingVisualization {
	InfiniteScroll,
}

/// <summary>What an engraved container holds.</summary>
public enum EngravingStyle {
	Part,
	Staff,
}

public enum GlyphName {
	NoteheadBlack,
	Rest,
}

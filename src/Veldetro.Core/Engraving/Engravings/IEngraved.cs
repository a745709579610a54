namespace Veldetro.Core.Engraving.Engravings;

/// <summary>What a renderer made of an engraved container (a part, a staff).</summary>
public interface IEngravedContainer {
}

public interface IEngravedGlyph {
}

public interface IEngravedLine {
}

public interface IEngravedPath {
}

public interface IEngravedText {
}

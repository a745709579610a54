using System;

namespace Veldetro.Core.Songs.Scores.Playables;

/// <summary>What a play session plays: "SCORE_ID" or "SCORE_ID/PART_ID" (the first part when none is named).</summary>
public class PlayableIdentifier
{
    public PlayableIdentifier(string id)
    {
        var parts = id.Split('/');
        if (parts.Length > 2 || parts[0].Length == 0 || (parts.Length == 2 && parts[1].Length == 0))
            throw new FormatException("Not a playable id: " + id);
        ScoreId = parts[0];
        PartId = parts.Length == 2 ? parts[1] : null;
    }

    public string ScoreId { get; }
    public string? PartId { get; }

    public override string ToString() => PartId == null ? ScoreId : ScoreId + "/" + PartId;
}

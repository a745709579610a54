namespace Veldetro.Core.WebPages;

/// <summary>A button of a page section: a link, or a download (a PDF may cost coins).</summary>
public class WebPageAction
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public WebPageActionType ActionType { get; set; }
    public string Url { get; set; } = "";
    public int Order { get; set; }
    public int CoinCost { get; set; }
    public string? FileId { get; set; }
    public string? DesignId { get; set; }
    public string? Tooltip { get; set; }

    /// <summary>The tooltip: its own, else what the action does (and costs).</summary>
    public string GetTooltipText() => Tooltip ?? ActionType switch
    {
        WebPageActionType.Link => "Open " + Title,
        WebPageActionType.DownloadMidi => "Download the MIDI file",
        _ => CoinCost > 0 ? $"Download the PDF for {CoinCost} coins" : "Download the PDF free",
    };
}

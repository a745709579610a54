namespace Veldetro.Core.WebPages;

/// <summary>A product a section recommends, with its (affiliate) link.</summary>
public class ProductCard
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string LinkText { get; set; } = "View product";
    public string Url { get; set; } = "";

    /// <summary>Shown in the app as well as on the website.</summary>
    public bool InApp { get; set; } = true;
}

namespace Veldetro.Core.Api;

/// <summary>Something shown as a card: a title and a line under it.</summary>
public interface ICardItem
{
    string CardTitle { get; }

    string? CardSubtitle { get; }
}

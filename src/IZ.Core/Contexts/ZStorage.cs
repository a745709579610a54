namespace IZ.Core.Contexts;

/// <summary>Where the app keeps its files.</summary>
public class ZStorage
{
    public ZStorage(ZAssets assets)
    {
        Assets = assets;
    }

    /// <summary>The data files that ship with the app.</summary>
    public ZAssets Assets { get; }
}

// Stand-in for Unity's text font asset.
namespace UnityEngine.TextCore.Text
{
    public sealed class FontAsset : Object
    {
    }
}

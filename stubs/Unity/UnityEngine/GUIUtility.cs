// Stand-in for Unity's UnityEngine.GUIUtility: the system clipboard is kept in the player.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}

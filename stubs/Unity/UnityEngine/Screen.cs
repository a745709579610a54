// Stand-in for Unity's UnityEngine.Screen: the size the player renders at (the host may change it).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }
}

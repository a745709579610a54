// Stand-in for Unity's UnityEngine.Screen: the size the player renders at.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
    }
}

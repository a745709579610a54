// Stand-in for Unity's UnityEngine.Mathf.
namespace UnityEngine
{
    public static class Mathf
    {
        public static float Round(float f) => (float)System.Math.Round(f, System.MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)System.Math.Round(f, System.MidpointRounding.ToEven);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }
}

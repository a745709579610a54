// Stand-in for Unity's UnityEngine.Color and ColorUtility.
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color black => new(0f, 0f, 0f);
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color) =>
            Byte(color.r) + Byte(color.g) + Byte(color.b) + Byte(color.a);

        static string Byte(float channel) => ((int)System.Math.Round(System.Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2");
    }
}

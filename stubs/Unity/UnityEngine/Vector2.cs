// Stand-in for Unity's UnityEngine.Vector2.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public static Vector2 zero => default;

        public float magnitude => (float)System.Math.Sqrt(x * x + y * y);

        public Vector2 normalized => magnitude > 1e-5f ? new Vector2(x / magnitude, y / magnitude) : zero;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);

        /// <summary>
        /// Formats with the current culture, unlike Unity, which uses the invariant culture.
        /// </summary>
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }
}

using UnityEngine;

namespace Pages.Play
{
    /// <summary>A scroll of the music to a beat, made in <see cref="Seconds"/> whatever the distance.</summary>
    public class ScrubTo
    {
        public const float Seconds = 0.3f;

        public ScrubTo(long beat, Vector2 from, Vector2 to)
        {
            Beat = beat;
            ToPosition = to;
            Speed = (to - from).magnitude / Seconds;
        }

        public long Beat { get; }
        public Vector2 ToPosition { get; }
        public float Speed { get; }

        public override string ToString() => $"scrub to beat {Beat} at {ToPosition}";
    }
}

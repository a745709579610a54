using System;
using System.Linq;

namespace Lib
{
    /// <summary>The capture-frame diagnostic of a smoke launch with --smoke-capture: a screenshot, as PNG, with the
    /// boxes of private elements painted over.</summary>
    public static class SmokeCaptureFrame
    {
        public const string Argument = "--smoke-capture";

        /// <summary>A private element's box, in screen pixels from the top left.</summary>
        public readonly record struct PrivateBox(float X, float Y, float Width, float Height);

        /// <summary>Paints each box opaque black over RGBA pixels laid out bottom row first (as a texture reads them),
        /// then encodes them.</summary>
        public static byte[] Encode(byte[] rgba, int width, int height, PrivateBox[] boxes, Func<byte[], int, int, byte[]> encode)
        {
            // Painting happens on a copy, and the caller's buffer is not written.
            var pixels = (byte[])rgba.Clone();
            foreach (var box in boxes)
            {
                // Box edges are widened to whole pixels and clamped to the image. For example, X
                // 10.5 with width 3 covers columns 10 to 13.
                int left = Math.Max(0, (int)Math.Floor(box.X)), right = Math.Min(width, (int)Math.Ceiling(box.X + box.Width));
                int top = Math.Max(0, (int)Math.Floor(box.Y)), bottom = Math.Min(height, (int)Math.Ceiling(box.Y + box.Height));
                for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                {
                    // Boxes count rows from the top and the buffer from the bottom, so in a
                    // 100-row image, box row 0 is buffer row 99. Each pixel is 4 bytes.
                    var at = ((height - 1 - y) * width + x) * 4;
                    pixels[at] = pixels[at + 1] = pixels[at + 2] = 0;
                    // Alpha 255 makes the black opaque.
                    pixels[at + 3] = 255;
                }
            }
            try
            {
                return encode(pixels, width, height);
            }
            finally
            {
                // The painted copy is zeroed after encoding, even when encode throws.
                Array.Clear(pixels);
            }
        }

        /// <summary>One armed capture input: one capture at a time, numbered from 1, until revoked.</summary>
        public sealed class Session
        {
            /// <summary>
            /// Ids start at 1; the out id is 0 when none is given.
            /// </summary>
            private int _next = 1;
            private bool _busy, _revoked;

            /// <summary>
            /// Returns a session only with --smoke-capture on a smoke launch, when attended or
            /// allowed outside an attended run; otherwise null.
            /// </summary>
            public static Session Arm(string[] args, string identifier, bool allowOutsideAttended, bool attended, long nowMilliseconds, string env) =>
                args.Contains(Argument) && RemoteControlLaunch.IsSmokeLaunch(args, env) && (attended || allowOutsideAttended) ? new Session() : null;

            public bool TryBegin(long nowMilliseconds, out int id)
            {
                id = 0;
                // No id is given while a capture is under way or after revocation.
                if (_busy || _revoked)
                    return false;
                _busy = true;
                id = _next++;
                return true;
            }

            /// <summary>
            /// Frees the session for the next capture; the ids keep counting up.
            /// </summary>
            public void End() => _busy = false;

            public void Revoke() => _revoked = true;
        }
    }
}

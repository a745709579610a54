// Stand-in for Unity's ScreenCapture. The headless player renders nothing, so a capture is a blank (opaque
// white) screen-sized texture.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var texture = new Texture2D(Screen.width, Screen.height);
            System.Array.Fill(texture.rawData, (byte)255);
            return texture;
        }
    }
}

// Stand-in for Unity's textures, sprites and fonts: a Texture2D is RGBA32 pixels in memory, rows top first.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            Resize(width, height);
        }

        /// <summary>RGBA32, <see cref="Texture.width"/> × <see cref="Texture.height"/>, the top row first.</summary>
        public byte[] rawData { get; private set; }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            rawData = new byte[width * height * 4];
        }

        /// <summary>The pixels, bottom row first (as Unity reads a texture).</summary>
        public Color32[] GetPixels32()
        {
            var pixels = new Color32[width * height];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var at = ((height - 1 - y) * width + x) * 4;
                pixels[y * width + x] = new Color32(rawData[at], rawData[at + 1], rawData[at + 2], rawData[at + 3]);
            }
            return pixels;
        }

        /// <summary>Sets the pixels, given bottom row first.</summary>
        public void SetPixels32(Color32[] pixels)
        {
            var bytes = new byte[pixels.Length * 4];
            for (var i = 0; i < pixels.Length; i++)
                (bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]) = (pixels[i].r, pixels[i].g, pixels[i].b, pixels[i].a);
            LoadRawTextureData(bytes);
        }

        /// <summary>Sets the pixels from RGBA32 bytes, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            var row = width * 4;
            for (var y = 0; y < height; y++)
                System.Array.Copy(data, y * row, rawData, (height - 1 - y) * row, row);
        }

        /// <summary>Unity uploads the pixels to the GPU here; the headless player draws nothing, so the bytes stay as they are.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Font : Object
    {
    }
}

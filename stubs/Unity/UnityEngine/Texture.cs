// Stand-in for Unity's textures, sprites and fonts: a Texture2D is RGBA32 pixels in memory, rows top first.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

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

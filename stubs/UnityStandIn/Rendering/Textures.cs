// Stand-in for Unity's rendering API (not the engine): textures (size only, pixels are not
// kept), render textures, sprites and fonts. Nothing is drawn.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        internal int Width;
        internal int Height;

        protected Texture()
        {
        }

        public virtual int width => Width;
        public virtual int height => Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            name = "";
            Width = width;
            Height = height;
        }

        // Pixels are not kept: nothing reads them back.
        public void SetPixel(int x, int y, Color color)
        {
        }

        // Nothing is drawn, so there is nothing to upload.
        public void Apply()
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            name = "";
            Width = width;
            Height = height;
        }

        // No GPU memory is held, so release has nothing to free.
        public void Release()
        {
        }
    }

    public sealed class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // Pivot is given normalised (0..1) and kept in pixels, as Unity reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                name = "",
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public class Font : Object
    {
        public Font()
        {
            name = "";
        }

        public Font(string name)
        {
            this.name = name;
        }

        // Names of the font files this machine has (file names without extension).
        public static string[] GetOSInstalledFontNames()
        {
            var names = new SortedSet<string>();
            string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
            string[] roots = { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), windows };
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                foreach (string file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".ttf" || ext == ".otf" || ext == ".ttc") names.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            return new List<string>(names).ToArray();
        }

        // Always gives a font: like Unity's dynamic fonts, a missing OS font falls back when drawn.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname);
        }
    }
}

// Stand-in for the Unity engine's Resources, textures, Sprite and Graphics (not the real engine): assets are what the project's scene code registers; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> Assets = new Dictionary<string, List<Object>>();

        /// <summary>Makes an asset loadable under a path (stand-in only); a registered GameObject is a prefab, outside the scene.</summary>
        public static void Register(string path, Object asset)
        {
            if (!Assets.TryGetValue(path, out List<Object> list))
            {
                Assets[path] = list = new List<Object>();
            }

            list.RemoveAll(a => a.GetType() == asset.GetType());
            list.Add(asset);
            if (asset is GameObject prefab)
            {
                prefab.Subtree().ForEach(g => g.asset = true);
            }
        }

        internal static void Clear() => Assets.Clear();

        public static Object Load(string path) => Load<Object>(path);

        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out List<Object> list) ? list.OfType<T>().FirstOrDefault(a => a) : null;

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load<T>(path));
    }

    public enum TextureFormat
    {
        RGB24 = 3
    }

    public class Texture : Object
    {
        internal int w, h;

        public int width => w;

        public int height => h;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            w = width;
            h = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            w = width;
            h = height;
        }

        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.w, textureToCopy.h, 0)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>There is no GPU memory to free.</summary>
        public void Release()
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public static class Graphics
    {
        /// <summary>Nothing is rendered, so there are no pixels to copy.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }
}

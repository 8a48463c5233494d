// Stand-in for the Unity engine's assets: Texture2D, Sprite, Resources and AssetBundle. A placeholder
// asset bundle is a text file, one asset a line: "Type name [component types...]" (see README);
// "GameObject Root/child [component types...]" adds a child object to the prefab Root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4) { name = "UnityWhite" };

        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Reads the size from a PNG header; false when the data is no PNG.</summary>
        internal bool Load(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only the size in a PNG header is read, and any other format gives false; Unity's
            // LoadImage also takes JPG data and decodes the pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllObjects().OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Each call makes a new asset named after the file name in the path, unlike Unity,
            // which hands back the engine's own built-in asset.
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }
    }

    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly List<Object> m_assets = new List<Object>();

        public static AssetBundle LoadFromStream(Stream stream) { using MemoryStream ms = new MemoryStream(); stream.CopyTo(ms); return LoadFromMemory(ms.ToArray()); }
        public static AssetBundle LoadFromMemory(byte[] data) => LoadFromMemory(data, "");

        private static AssetBundle LoadFromMemory(byte[] data, string bundleName)
        {
            AssetBundle bundle = new AssetBundle { name = bundleName };
            // Any bytes give a bundle here, with unreadable lines skipped; Unity returns null for
            // data that is not an asset bundle, and also for a bundle that is already loaded.
            foreach (string raw in Encoding.UTF8.GetString(data).Split('\n'))
            {
                string[] parts = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#")) continue;
                string[] path = parts[1].Split('/', 2);
                if (parts[0] == nameof(GameObject) && path.Length == 2)
                {
                    // "Root/child": a child object of a prefab named on an earlier line.
                    MakePrefab(path[1], parts.Skip(2)).transform.SetParent(bundle.LoadAsset<GameObject>(path[0]).transform, false);
                    continue;
                }
                Object asset = parts[0] == nameof(GameObject) ? MakePrefab(parts[1], parts.Skip(2)) : MakeAsset(parts[0], parts[1]);
                if (asset != null) bundle.m_assets.Add(asset);
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        private static GameObject MakePrefab(string prefabName, IEnumerable<string> componentTypes)
        {
            GameObject go = new GameObject(prefabName, true);
            foreach (string typeName in componentTypes)
            {
                Type type = TypeByName.Find(typeName, typeof(Component));
                // A type that no assembly has stays as a missing script, as in the engine.
                if (type == null) go.AddMissingScript();
                else if (go.GetComponent(type) == null) go.AddComponent(type);
            }
            return go;
        }

        private static Object MakeAsset(string typeName, string assetName)
        {
            Type type = TypeByName.Find(typeName, typeof(Object));
            if (type == null) return null;
            Object asset = (Object)Activator.CreateInstance(type, true);
            asset.name = assetName;
            return asset;
        }

        public T LoadAsset<T>(string assetName) where T : Object => (T)LoadAsset(assetName, typeof(T));
        public Object LoadAsset(string assetName) => LoadAsset(assetName, typeof(Object));
        public Object LoadAsset(string assetName, Type type)
        {
            string wanted = Path.GetFileNameWithoutExtension(assetName);
            return m_assets.FirstOrDefault(a => type.IsInstanceOfType(a) && string.Equals(a.name, wanted, StringComparison.OrdinalIgnoreCase));
        }

        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();
        public Object[] LoadAllAssets() => m_assets.ToArray();
        public bool Contains(string assetName) => LoadAsset(assetName) != null;
    }

    internal static class TypeByName
    {
        private static readonly Dictionary<string, Type> s_cache = new Dictionary<string, Type>();

        /// <summary>A type of that simple name in any loaded assembly, the game's (global namespace) first.</summary>
        internal static Type Find(string name, Type baseType)
        {
            if (s_cache.TryGetValue(name, out Type cached) && (cached == null || baseType.IsAssignableFrom(cached))) return cached;
            Type[] candidates = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                .Where(t => t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract)
                .ToArray();
            Type found = candidates.FirstOrDefault(t => t.Namespace == null) ?? candidates.FirstOrDefault();
            s_cache[name] = found;
            return found;
        }
    }
}

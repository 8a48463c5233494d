// Stand-in for the ItemManager library: loads an asset bundle embedded in the calling assembly as
// "<assembly>.<folder>.<bundle>" (once per name) and holds an item's prefab.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ItemManager
{
    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> s_bundles = new Dictionary<string, AssetBundle>();

        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
            => LoadBundle(assetBundleFileName, folderName, Assembly.GetCallingAssembly());

        internal static AssetBundle LoadBundle(string assetBundleFileName, string folderName, Assembly assembly)
        {
            if (s_bundles.TryGetValue(assetBundleFileName, out AssetBundle loaded)) return loaded;
            string resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + folderName + "." + assetBundleFileName, StringComparison.Ordinal));
            if (resource == null) return null;
            using Stream stream = assembly.GetManifestResourceStream(resource);
            AssetBundle bundle = AssetBundle.LoadFromStream(stream);
            bundle.name = assetBundleFileName;
            return s_bundles[assetBundleFileName] = bundle;
        }
    }

    public class Item
    {
        public readonly GameObject Prefab;

        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            // Only the prefab is loaded in this stub; the ItemManager class also puts the item
            // into the game's object database and prefab lists.
            AssetBundle bundle = PrefabManager.LoadBundle(assetBundleFileName, folderName, Assembly.GetCallingAssembly());
            Prefab = bundle?.LoadAsset<GameObject>(prefabName)
                ?? throw new ArgumentException($"Prefab {prefabName} not found in asset bundle {assetBundleFileName}");
        }
    }
}

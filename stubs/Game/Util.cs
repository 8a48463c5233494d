// Stand-in for the game's helpers (StringExtensionMethods, Utils).
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same in every run (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>A prefab's name without the "(Clone)" suffix that instances carry.</summary>
    public static string GetPrefabName(string name)
    {
        int index = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return index >= 0 ? name.Substring(0, index) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    /// <summary>The first descendant of that name, searched depth first or level by level.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            foreach (Transform child in aParent)
            {
                if (child.name == aName) return child;
                Transform found = FindChild(child, aName, searchType);
                if (found != null) return found;
            }
            return null;
        }
        System.Collections.Generic.Queue<Transform> queue = new System.Collections.Generic.Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
            foreach (Transform child in queue.Dequeue())
            {
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        return null;
    }
}

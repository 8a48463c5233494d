/*
 * Scans a prefab hierarchy for components whose scripts can't be loaded and logs a warning for
 * each one. Report visits every transform, inactive ones included, and builds a key of source
 * name, hierarchy path and component index. A static set stops the same key from being logged
 * twice. GetPath builds the slash-separated name path from the root down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cytanix
{
    internal static class MissingScriptReporter
    {
        /// <summary>
        /// The set is static and never cleared, so each key is reported at most once while the
        /// process runs.
        /// </summary>
        private static readonly HashSet<string> s_reportedPaths = new HashSet<string>();

        public static void Report(GameObject prefab, string sourceName)
        {
            if (prefab == null)
            {
                return;
            }

            // Passing true includes inactive children.
            Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform current = transforms[i];
                Component[] components = current.GetComponents<Component>();
                for (int componentIndex = 0; componentIndex < components.Length; componentIndex++)
                {
                    // A component whose script is missing shows up as a null entry in the array.
                    if (components[componentIndex] != null)
                    {
                        continue;
                    }

                    // The component index tells apart several missing scripts on the same object.
                    string path = string.Format("{0}/{1}#{2}", sourceName, GetPath(prefab.transform, current), componentIndex);
                    if (!s_reportedPaths.Add(path))
                    {
                        continue;
                    }

                    CytanixPlugin.CytanixLogger.LogWarning(
                        string.Format(
                            "[VSR MissingScript] Prefab '{0}' tiene un script faltante en '{1}' componente #{2}. ",
                            sourceName,
                            GetPath(prefab.transform, current),
                            componentIndex) +
                        "Ese componente viene serializado en el assetbundle/prefab y hay que quitarlo o reemplazarlo en Unity.");
                }
            }
        }

        /// <summary>
        /// Collects names while walking up the parents until it reaches root, then reverses them;
        /// for transforms passed in by Report, the path always starts with the root's name.
        /// </summary>
        private static string GetPath(Transform root, Transform current)
        {
            if (root == null || current == null)
            {
                return string.Empty;
            }

            if (current == root)
            {
                return current.name;
            }

            List<string> parts = new List<string>();
            Transform cursor = current;
            while (cursor != null)
            {
                parts.Add(cursor.name);
                if (cursor == root)
                {
                    break;
                }
                cursor = cursor.parent;
            }

            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}

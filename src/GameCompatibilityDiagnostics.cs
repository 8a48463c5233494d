/*
 * When the title screen's Start method finishes, this logs which Harmony patches from any mod are
 * attached to two game methods. Each log line gives the patch owner, the patch method, and its
 * assembly name and path. It runs once per process, and a failure during inspection becomes a
 * warning instead of an exception.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace Cytanix
{
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class GameCompatibilityDiagnostics
    {
        private static bool _reported;

        private static void Postfix()
        {
            // The static flag keeps later returns to the title screen from logging the same report
            // again.
            if (_reported) return;
            _reported = true;

            Report(typeof(PieceTable), nameof(PieceTable.UpdateAvailable));
            Report(typeof(Attack), nameof(Attack.FindAmmo));
        }

        private static void Report(Type type, string name)
        {
            try
            {
                MethodInfo method = AccessTools.Method(type, name);
                Patches patches = Harmony.GetPatchInfo(method);
                // Harmony returns null for a method that has no patches, so an unpatched method
                // logs nothing.
                if (patches == null) return;

                foreach (Patch patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers))
                {
                    Assembly assembly = patch.PatchMethod.Module.Assembly;
                    string path;
                    // Location throws NotSupportedException for dynamic assemblies, which are then
                    // labelled as in-memory.
                    try { path = assembly.Location; }
                    catch (NotSupportedException) { path = "in-memory assembly"; }
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[Compatibility] {type.Name}.{name}: owner={patch.owner}; patch={patch.PatchMethod.DeclaringType?.FullName}.{patch.PatchMethod.Name}; assembly={assembly.GetName().Name}; path={path}");
                }
            }
            catch (Exception ex)
            {
                // Also covers a target method that AccessTools could not resolve.
                CytanixPlugin.CytanixLogger.LogWarning(
                    $"[Compatibility] Could not inspect {type.Name}.{name}: {ex.Message}");
            }
        }
    }
}

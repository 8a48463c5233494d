/*
 * Hides body geometry under equipped items by swapping each body model's mesh for a clone with
 * triangles removed. The Harmony postfixes at the end pass refresh requests and slot hashes to
 * StarWarsBodyHiding, while the controller itself is driven through SetHash and FullUpdate.
 * FullUpdate merges the bone lists of all stored item hashes and rebuilds the clone only when the
 * bone set, the model index or the mesh on the model has changed. Setup must run first: until it
 * has filled the three mesh arrays, FullUpdate, Apply and Restore do nothing.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cytanix
{
    internal sealed class StarWarsBodyHidingController : MonoBehaviour
    {
        /// <summary>
        /// Current item hash per slot; a slot has an entry only while it holds a nonzero hash, so
        /// GetActiveBones sees only stored items.
        /// </summary>
        private readonly Dictionary<BodyHidingSlot, int> _equippedHashes = new Dictionary<BodyHidingSlot, int>();
        /// <summary>
        /// int.MinValue here and -1 for the model index mean the first FullUpdate never matches the
        /// cache; after an empty bone set the bone hash is set to 0.
        /// </summary>
        private int _lastBonesHash = int.MinValue;
        private int _lastModelIndex = -1;

        private VisEquipment _vis;
        /// <summary>
        /// All three arrays are indexed by model: clones of the meshes taken at Setup, the mesh the
        /// current clone was pruned from, and the pruned clone that Apply and Restore destroy when
        /// it is replaced.
        /// </summary>
        private Mesh[] _originalMeshes;
        private Mesh[] _sourceMeshes;
        private Mesh[] _generatedMeshes;

        internal void Setup(VisEquipment vis)
        {
            if (vis == null)
            {
                return;
            }

            _vis = vis;

            // The cache is built only once; later calls still update _vis but keep the first
            // arrays, and a missing m_models array leaves them null so the other methods return
            // early.
            if (_originalMeshes != null || vis.m_models == null)
            {
                return;
            }

            // Cache the original mesh assets once. Removed triangles live only in
            // temporary clones, so the source prefab assets are never mutated.
            _originalMeshes = new Mesh[vis.m_models.Length];
            _sourceMeshes = new Mesh[vis.m_models.Length];
            _generatedMeshes = new Mesh[vis.m_models.Length];

            for (int index = 0; index < vis.m_models.Length; index++)
            {
                // Models without a mesh stay null in _originalMeshes, and Restore then leaves that
                // model alone.
                if (vis.m_models[index].m_mesh != null)
                {
                    _originalMeshes[index] = Instantiate(vis.m_models[index].m_mesh);
                }
            }
        }

        internal void SetHash(BodyHidingSlot slot, int itemHash)
        {
            // Zero means the slot was emptied, so its entry is dropped rather than stored.
            if (itemHash == 0)
            {
                _equippedHashes.Remove(slot);
                return;
            }

            _equippedHashes[slot] = itemHash;
        }

        internal void FullUpdate()
        {
            if (_vis == null || _originalMeshes == null || _sourceMeshes == null || _generatedMeshes == null || _vis.m_models == null)
            {
                return;
            }

            // Clamped so an index outside the array picks the nearest model, e.g. 5 with two
            // models gives 1.
            int modelIndex = Mathf.Clamp(_vis.GetModelIndex(), 0, _vis.m_models.Length - 1);
            int[] bonesToHide = GetActiveBones();

            // With nothing to hide, the clone is dropped and the cache reset; the next non-empty
            // set always reaches Apply, because _generatedMeshes is null for that model by then.
            if (bonesToHide.Length == 0)
            {
                Restore(modelIndex);
                _lastBonesHash = 0;
                _lastModelIndex = modelIndex;
                return;
            }

            // Bones are sorted, so the hash depends only on the set: helmet {3,5} plus chest {5,1}
            // give [1,3,5] in whichever order the slots are read.
            int bonesHash = GetHash(bonesToHide);

            // Vanilla can replace the rendered mesh during equipment refresh
            // without changing slot/bone/model hashes. Detect that replacement
            // so the mesh is still pruned.
            bool currentMeshIsNotOurGeneratedMesh =
                _generatedMeshes[modelIndex] == null ||
                _vis.m_models[modelIndex].m_mesh != _generatedMeshes[modelIndex];

            // Skips only when the bones, the model and our own clone on that model are all
            // unchanged.
            if (_lastBonesHash == bonesHash && _lastModelIndex == modelIndex && !currentMeshIsNotOurGeneratedMesh)
            {
                return;
            }

            Apply(modelIndex, bonesToHide);
            _lastBonesHash = bonesHash;
            _lastModelIndex = modelIndex;
        }

        private int[] GetActiveBones()
        {
            // The HashSet merges bones shared by several items; hashes with no bone list are
            // skipped.
            HashSet<int> bones = new HashSet<int>();

            foreach (int hash in _equippedHashes.Values)
            {
                if (!StarWarsBodyHiding.TryGetBones(hash, out int[] itemBones))
                {
                    continue;
                }

                foreach (int bone in itemBones)
                {
                    bones.Add(bone);
                }
            }

            return bones.OrderBy(bone => bone).ToArray();
        }

        private void Apply(int modelIndex, int[] bones)
        {
            if (_vis == null || _originalMeshes == null || _sourceMeshes == null || _generatedMeshes == null)
            {
                return;
            }

            // Triangles of an unreadable mesh cannot be read from script, so the model is left as
            // it is.
            Mesh sourceMesh = GetApplySource(modelIndex);
            if (sourceMesh == null || !sourceMesh.isReadable)
            {
                return;
            }

            Mesh generatedMesh = _generatedMeshes[modelIndex];
            // The previous clone is destroyed before the new one replaces it, so each model has at
            // most one generated mesh.
            if (generatedMesh != null)
            {
                Destroy(generatedMesh);
            }

            Mesh clone = Instantiate(sourceMesh);
            // Instantiate appends "(Clone)" to the name; copying the source name back keeps the
            // two names equal.
            clone.name = sourceMesh.name;
            BoneWeight[] weights = clone.boneWeights;
            HashSet<int> hidden = new HashSet<int>(bones);

            for (int subMesh = 0; subMesh < clone.subMeshCount; subMesh++)
            {
                List<int> keptTriangles = new List<int>();
                int[] triangles = clone.GetTriangles(subMesh);

                // Steps one triangle of three indices at a time; only triangles that pass the bone
                // test are written back.
                for (int index = 0; index + 2 < triangles.Length; index += 3)
                {
                    if (!TriangleBelongsToHiddenBone(triangles, index, weights, hidden))
                    {
                        keptTriangles.Add(triangles[index]);
                        keptTriangles.Add(triangles[index + 1]);
                        keptTriangles.Add(triangles[index + 2]);
                    }
                }

                // An empty list clears the submesh, which happens when every triangle in it is
                // hidden.
                clone.SetTriangles(keptTriangles, subMesh);
            }

            // Keeping the unpruned source lets GetApplySource prune it again instead of pruning
            // this clone a second time.
            _sourceMeshes[modelIndex] = sourceMesh;
            _generatedMeshes[modelIndex] = clone;
            _vis.m_models[modelIndex].m_mesh = clone;
        }

        private Mesh GetApplySource(int modelIndex)
        {
            if (_vis == null || _originalMeshes == null || _sourceMeshes == null || _generatedMeshes == null)
            {
                return null;
            }

            // The checks run in order: our own clone still shown maps back to its source, any
            // other mesh is used as-is, and otherwise the cached original is used.
            Mesh current = _vis.m_models[modelIndex].m_mesh;
            Mesh original = _originalMeshes[modelIndex];
            Mesh generated = _generatedMeshes[modelIndex];

            // If vanilla already restored our previous output, clean that source
            // again instead of skipping. This is what makes equip/unequip/re-equip
            // deterministic.
            if (current == generated && _sourceMeshes[modelIndex] != null)
            {
                return _sourceMeshes[modelIndex];
            }

            // Any other mesh is the current source, including temporary composite
            // body meshes created after chest/legs/outfit visual changes.
            if (current != null && current != generated && current != original)
            {
                return current;
            }

            return original;
        }

        private void Restore(int modelIndex)
        {
            if (_vis == null || _originalMeshes == null || _sourceMeshes == null || _generatedMeshes == null || modelIndex < 0 || modelIndex >= _originalMeshes.Length || _originalMeshes[modelIndex] == null)
            {
                return;
            }

            Mesh generated = _generatedMeshes[modelIndex];
            if (generated == null)
            {
                return;
            }

            // Only our clone is swapped back; if another mesh already replaced it, that mesh stays
            // and the clone is just destroyed.
            if (_vis.m_models[modelIndex].m_mesh == generated)
            {
                _vis.m_models[modelIndex].m_mesh = _sourceMeshes[modelIndex] ?? _originalMeshes[modelIndex];
            }

            Destroy(generated);
            // With both entries cleared, the next Apply picks its source through the later
            // branches of GetApplySource.
            _sourceMeshes[modelIndex] = null;
            _generatedMeshes[modelIndex] = null;
        }

        private static bool TriangleBelongsToHiddenBone(int[] triangles, int start, BoneWeight[] weights, HashSet<int> hidden)
        {
            // Require a strong match on at least one vertex.
            for (int offset = 0; offset < 3; offset++)
            {
                // Each vertex index selects that vertex's skinning weights, and its four weights
                // are compared with the largest of them.
                BoneWeight weight = weights[triangles[start + offset]];
                float largestWeight = Mathf.Max(weight.weight0, weight.weight1, weight.weight2, weight.weight3);

                // A vertex whose weights are all zero has no ratio to test and cannot mark the
                // triangle.
                if (largestWeight <= 0f)
                {
                    continue;
                }

                // A hidden bone counts only above 90% of the vertex's largest weight: 0.48 against
                // a largest of 0.5 gives 0.96 and hides the triangle, while 0.4 against 0.5 gives
                // 0.8 and keeps it.
                if ((hidden.Contains(weight.boneIndex0) && weight.weight0 / largestWeight > 0.9f) ||
                    (hidden.Contains(weight.boneIndex1) && weight.weight1 / largestWeight > 0.9f) ||
                    (hidden.Contains(weight.boneIndex2) && weight.weight2 / largestWeight > 0.9f) ||
                    (hidden.Contains(weight.boneIndex3) && weight.weight3 / largestWeight > 0.9f))
                {
                    return true;
                }
            }

            return false;
        }

        private static int GetHash(IEnumerable<int> bones)
        {
            // Unchecked makes the multiply wrap on overflow even under checked builds. For [1,3]:
            // 17*31+1 = 528, then 528*31+3 = 16371.
            unchecked
            {
                int hash = 17;

                foreach (int bone in bones)
                {
                    hash = (hash * 31) + bone;
                }

                return hash;
            }
        }
    }

    [HarmonyPatch]
    internal static class StarWarsBodyHidingPatches
    {
        /// <summary>
        /// The hash is forwarded only when the patched setter returned true; a false result skips
        /// the refresh.
        /// </summary>
        private static void RefreshHash(VisEquipment vis, BodyHidingSlot slot, int hash, bool result)
        {
            if (!result)
            {
                return;
            }

            StarWarsBodyHiding.RefreshEquipmentHash(vis, slot, hash);
        }

        [HarmonyPatch(typeof(VisEquipment), "Awake")]
        [HarmonyPostfix]
        private static void OnVisEquipmentAwake(VisEquipment __instance)
        {
            StarWarsBodyHiding.Refresh(__instance);
        }

        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on the same method, so the refresh
        /// sees their changes to the models.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void OnEquipmentVisualsUpdated(VisEquipment __instance)
        {
            StarWarsBodyHiding.Refresh(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterRightHand(VisEquipment __instance)
        {
            StarWarsBodyHiding.Refresh(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterLeftHand(VisEquipment __instance)
        {
            StarWarsBodyHiding.Refresh(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterChest(VisEquipment __instance, int hash, bool __result)
        {
            RefreshHash(__instance, BodyHidingSlot.Chest, hash, __result);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterLegs(VisEquipment __instance, int hash, bool __result)
        {
            RefreshHash(__instance, BodyHidingSlot.Legs, hash, __result);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterHelmet(VisEquipment __instance, int hash, bool __result)
        {
            RefreshHash(__instance, BodyHidingSlot.Helmet, hash, __result);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterShoulder(VisEquipment __instance, int hash, bool __result)
        {
            RefreshHash(__instance, BodyHidingSlot.Shoulder, hash, __result);
        }

        [HarmonyPatch(typeof(VisEquipment), "SetUtilityEquipped")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterUtility(VisEquipment __instance, int hash, bool __result)
        {
            RefreshHash(__instance, BodyHidingSlot.Utility, hash, __result);
        }
    }
}

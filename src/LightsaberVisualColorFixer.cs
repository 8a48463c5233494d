/*
 * Recolors lightsaber blades, hit effects and the SUN_Espadamandoclan blade through two Harmony
 * postfixes, on ObjectDB.Awake and ZoneSystem.Start, that both call Apply. Apply scans every
 * loaded Material and GameObject and matches their cleaned names against three tables of
 * ColorProfile presets. It then rewrites shaders, colors, particle settings and point lights.
 * Blade and VFX materials on prefabs are cloned and tagged with a name suffix before editing, and
 * later passes see the suffix and edit the clone in place. Because the added light is found again
 * by name, running Apply twice neither clones twice nor adds a second light.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cytanix
{
    public static class LightsaberVisualColorFixer
    {
        /// <summary>
        /// Fixed colors and light settings for one blade color. In this class BaseColor is read
        /// only by ApplyMaterialProfile, while the blade and VFX paths derive their colors from
        /// TintColor (through BladeColor) and EmissionIntensity.
        /// </summary>
        private readonly struct ColorProfile
        {
            public readonly Color BaseColor;
            public readonly Color TintColor;
            public readonly Color EmissionColor;
            public readonly float EmissionIntensity;
            public readonly float LightIntensity;
            public readonly float LightRange;

            /// <summary>
            /// Scales each tint channel by 1.05, clamps it to 0..1 and fixes alpha at 0.78; for Red
            /// (1, 0.04, 0.015) that gives (1, 0.042, 0.01575, 0.78).
            /// </summary>
            public Color ParticleColor => ClampParticleColor(TintColor);
            public Color BladeColor => TintColor;
            public Color LightColor => EmissionColor;
            /// <summary>
            /// A white floor of 0.35 plus 1.65 times the blade color, scaled by EmissionIntensity;
            /// Blue gives (0.482, 1.142, 2.0), so channels may exceed 1. Alpha is reset because the
            /// sum also adds alpha channels (0.35 + 1.65 = 2.0).
            /// </summary>
            public Color VfxParticleColor
            {
                get
                {
                    Color color = Color.white * 0.35f + BladeColor * 1.65f;
                    color *= EmissionIntensity;
                    color.a = 1f;
                    return color;
                }
            }

            private static Color ClampParticleColor(Color color)
            {
                return new Color(
                    Mathf.Clamp01(color.r * 1.05f),
                    Mathf.Clamp01(color.g * 1.05f),
                    Mathf.Clamp01(color.b * 1.05f),
                    0.78f);
            }

            private ColorProfile(Color baseColor, Color tintColor, Color emissionColor, float emissionIntensity, float lightIntensity, float lightRange)
            {
                BaseColor = baseColor;
                TintColor = tintColor;
                EmissionColor = emissionColor;
                EmissionIntensity = emissionIntensity;
                LightIntensity = lightIntensity;
                LightRange = lightRange;
            }

            /// <summary>
            /// Red, Blue and Purple share intensity 1, light intensity 1.25 and range 3.5, while
            /// Green, White and Pink use lower values, so those blades glow less and light a
            /// smaller area.
            /// </summary>
            public static readonly ColorProfile Red = new ColorProfile(
                Color.white,
                new Color(1f, 0.04f, 0.015f, 1f),
                new Color(1f, 0.04f, 0.015f, 1f),
                1f,
                1.25f,
                3.5f);

            /// <summary>
            /// Same settings as Red, with slightly less green and blue in the tint.
            /// </summary>
            public static readonly ColorProfile UnstableRed = new ColorProfile(
                Color.white,
                new Color(1f, 0.035f, 0.008f, 1f),
                new Color(1f, 0.035f, 0.008f, 1f),
                1.0f,
                1.25f,
                3.5f);

            public static readonly ColorProfile Green = new ColorProfile(
                Color.white,
                new Color(0.08f, 0.68f, 0.20f, 1f),
                new Color(0.08f, 0.68f, 0.20f, 1f),
                0.44f,
                0.46f,
                1.65f);

            public static readonly ColorProfile Blue = new ColorProfile(
                Color.white,
                new Color(0.08f, 0.48f, 1f, 1f),
                new Color(0.08f, 0.48f, 1f, 1f),
                1f,
                1.25f,
                3.5f);

            public static readonly ColorProfile White = new ColorProfile(
                Color.white,
                new Color(0.62f, 0.72f, 0.88f, 1f),
                new Color(0.62f, 0.72f, 0.88f, 1f),
                0.24f,
                0.28f,
                1.20f);

            public static readonly ColorProfile Purple = new ColorProfile(
                Color.white,
                new Color(0.58f, 0.12f, 1f, 1f),
                new Color(0.58f, 0.12f, 1f, 1f),
                1f,
                1.25f,
                3.5f);

            public static readonly ColorProfile Pink = new ColorProfile(
                Color.white,
                new Color(0.82f, 0.10f, 0.48f, 1f),
                new Color(0.82f, 0.10f, 0.48f, 1f),
                0.38f,
                0.40f,
                1.45f);

            /// <summary>
            /// Unlike the other presets, the two darksaber presets have a non-white BaseColor,
            /// which ApplyMaterialProfile writes to _Color and _MainColor: near-black for the core
            /// and pale blue-white for the glow. The glow's emission works out to (0.55, 0.78, 1) ×
            /// 3.1 = (1.705, 2.418, 3.1).
            /// </summary>
            public static readonly ColorProfile DarksaberCore = new ColorProfile(
                new Color(0.015f, 0.018f, 0.022f, 1f),
                new Color(0.020f, 0.024f, 0.030f, 1f),
                new Color(0.030f, 0.040f, 0.055f, 1f),
                0.75f,
                1.0f,
                4.0f);

            public static readonly ColorProfile DarksaberGlow = new ColorProfile(
                new Color(0.82f, 0.94f, 1f, 1f),
                new Color(0.90f, 0.98f, 1f, 1f),
                new Color(0.55f, 0.78f, 1f, 1f),
                3.1f,
                1.85f,
                5.0f);
        }

        /// <summary>
        /// Exact material names, after CleanName and compared case-insensitively, mapped to
        /// presets; several names can share one preset, as the two White entries do. Used by
        /// ApplyKnownMaterials, TryGetMaterialProfile and IsEnergyBladeRenderer.
        /// </summary>
        private static readonly Dictionary<string, ColorProfile> MaterialProfiles = new Dictionary<string, ColorProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["Briilorojo"] = ColorProfile.Red,
            ["Briiloverde"] = ColorProfile.Green,
            ["BrilhoAzul"] = ColorProfile.Blue,
            ["BrilhoBranco"] = ColorProfile.White,
            ["Brilloblanco"] = ColorProfile.White,
            ["BrilloMorado"] = ColorProfile.Purple,
            ["BrilloRosa"] = ColorProfile.Pink,
            ["SABLEINESTABLE"] = ColorProfile.UnstableRed
        };

        /// <summary>
        /// Hit-effect object names; these take the VFX path, which recolors every renderer,
        /// particle system and light under the object rather than only blade-like parts.
        /// </summary>
        private static readonly Dictionary<string, ColorProfile> HitProfiles = new Dictionary<string, ColorProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["vfx_HitAzul"] = ColorProfile.Blue,
            ["vfx_HitBlanco"] = ColorProfile.White,
            ["vfx_HitMorado"] = ColorProfile.Purple,
            ["vfx_HitRedblaster"] = ColorProfile.Red,
            ["vfx_HitVerde"] = ColorProfile.Green
        };

        /// <summary>
        /// Weapon prefab names mapped to the preset used only for blade materials whose own names
        /// don't select a color. A prefab listed as Blue still shows red on a slot whose material
        /// name resolves to Red.
        /// </summary>
        private static readonly Dictionary<string, ColorProfile> PrefabProfiles = new Dictionary<string, ColorProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["SUN_SableVerde"] = ColorProfile.Green,
            ["SUN_SableAzul"] = ColorProfile.Blue,
            ["SUN_SableRojo"] = ColorProfile.Red,
            ["SUN_SableMorado"] = ColorProfile.Purple,
            ["SUN_SableRosado"] = ColorProfile.Pink,
            ["SUN_Sablecruzazul"] = ColorProfile.Blue,
            ["SUN_SablecruzMorado"] = ColorProfile.Purple,
            ["SUN_SablecruzVerde"] = ColorProfile.Green,
            ["SUN_SablecruzRojo"] = ColorProfile.UnstableRed,
            ["SUN_Sablesrevan"] = ColorProfile.Purple,
            ["SUN_SableDobleRojo"] = ColorProfile.Red,
            ["SUN_SableDobleRojoAzul"] = ColorProfile.Blue,
            ["SUN_SableDobleBlanco"] = ColorProfile.White,
            ["SUN_SableDobleVerde2"] = ColorProfile.Green,
            ["SUN_SableDobleAzul2"] = ColorProfile.Blue,
            ["SUN_Darthmaulsable"] = ColorProfile.Red,
            ["SUN_Sabledobleazul"] = ColorProfile.Blue,
            ["SUN_Sabledobleverde"] = ColorProfile.Green,
            ["SUN_Obiwansable"] = ColorProfile.Blue,
            ["SUN_Darthvadersable"] = ColorProfile.Red
        };

        /// <summary>
        /// Set by the first Apply that matched anything, so the summary is logged once per process
        /// even though two hooks call Apply; it stays false while passes find nothing.
        /// </summary>
        private static bool s_loggedOnce;

        /// <summary>
        /// Both postfixes call Apply, so a full pass can run more than once; the suffix checks and
        /// the light lookup by name make a repeat pass edit the same objects again instead of
        /// stacking new ones.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix()
            {
                Apply();
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class ZoneSystemStartPatch
        {
            private static void Postfix()
            {
                Apply();
            }
        }

        public static void Apply()
        {
            // Skips all work when Unity runs without a graphics device, as in batch mode with
            // -nographics, since no materials are drawn there.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            // Materials run before prefabs, so the clones made in ApplyLightsaberPrefabProfile
            // copy materials already recolored from the table.
            int materialCount = ApplyKnownMaterials();
            int prefabCount = ApplyKnownPrefabs();

            if (!s_loggedOnce && (materialCount > 0 || prefabCount > 0))
            {
                s_loggedOnce = true;
                CytanixPlugin.CytanixLogger.LogInfo(string.Format(
                    "Lightsaber visual colors applied to {0} materials and {1} prefabs.",
                    materialCount,
                    prefabCount));
            }
        }

        private static int ApplyKnownMaterials()
        {
            int count = 0;
            // FindObjectsOfTypeAll also returns loaded assets and inactive objects outside any
            // scene, so prefab materials are reached before anything is instantiated.
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();

            foreach (Material material in materials)
            {
                if (material == null) continue;

                string materialName = CleanName(material.name);
                // Matching materials are changed as shared assets, so every renderer using them
                // picks up the new look. On a later pass, a clone named X_StarwarsBlade cleans
                // back to X and is matched and rewritten as well.
                if (!MaterialProfiles.TryGetValue(materialName, out ColorProfile profile)) continue;

                ApplyLightsaberBladeMaterial(material, profile);
                count++;
            }

            return count;
        }

        private static int ApplyKnownPrefabs()
        {
            int count = 0;
            // Returns every loaded GameObject, children included, so a name match can hit a nested
            // object as well as a prefab root.
            GameObject[] prefabs = Resources.FindObjectsOfTypeAll<GameObject>();

            foreach (GameObject root in prefabs)
            {
                if (root == null) continue;

                string prefabName = CleanName(root.name);
                // The three checks are independent, so an object matching more than one adds more
                // than one to the count.
                if (PrefabProfiles.TryGetValue(prefabName, out ColorProfile prefabProfile))
                {
                    ApplyLightsaberPrefabProfile(root, prefabProfile);
                    count++;
                }

                if (HitProfiles.TryGetValue(prefabName, out ColorProfile hitProfile))
                {
                    ApplyObjectProfile(root, hitProfile);
                    count++;
                }

                // This prefab is handled through fixed child names rather than a table entry.
                if (prefabName.Equals("SUN_Espadamandoclan", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyDarksaberProfile(root);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// For each renderer, inactive children included, recolors only the slots judged
        /// blade-like. The color comes from the material name when TryGetMaterialProfile recognizes
        /// it, and otherwise from the prefab's preset: on SUN_SableAzul a slot named BrilloRosa
        /// stays Pink, while a slot named Blade1 gets Blue.
        /// </summary>
        private static void ApplyLightsaberPrefabProfile(GameObject root, ColorProfile fallbackProfile)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                // sharedMaterials returns a copy of the array, so slot replacements take effect
                // only when the array is assigned back below.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;

                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null) continue;
                    if (!IsLightsaberBladeMaterial(renderer, material)) continue;

                    ColorProfile profile = TryGetMaterialProfile(material, out ColorProfile materialProfile)
                        ? materialProfile
                        : fallbackProfile;

                    // The first pass clones the material and tags its name, so other users of the
                    // original are untouched and the next pass edits the clone in place. CleanName
                    // strips the tag, so the clone still matches the tables.
                    if (material.name.IndexOf("_StarwarsBlade", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        Material instanced = new Material(material);
                        instanced.name = material.name + "_StarwarsBlade";
                        ApplyLightsaberBladeMaterial(instanced, profile);
                        materials[i] = instanced;
                    }
                    else
                    {
                        ApplyLightsaberBladeMaterial(material, profile);
                    }

                    // Called once per matching slot. Because the light is looked up by name, a
                    // renderer keeps a single light, set from the last matching slot's preset.
                    AddLightsaberBladeLight(renderer, profile);
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Recolors only renderers on objects named blade2 (core) and bladeGlow (glow), editing
        /// their shared materials directly without cloning, so every renderer using those materials
        /// sees the change. Afterwards every light under the object gets the glow preset.
        /// </summary>
        private static void ApplyDarksaberProfile(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                string name = CleanName(renderer.gameObject.name);
                if (name.Equals("blade2", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyRendererMaterials(renderer, ColorProfile.DarksaberCore);
                    continue;
                }

                if (name.Equals("bladeGlow", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyRendererMaterials(renderer, ColorProfile.DarksaberGlow);
                    continue;
                }

            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;

                light.color = ColorProfile.DarksaberGlow.LightColor;
                light.intensity = ColorProfile.DarksaberGlow.LightIntensity;
                light.range = ColorProfile.DarksaberGlow.LightRange;
            }
        }

        /// <summary>
        /// A renderer counts as a blade when its object name has a blade keyword, or else when any
        /// material name is in MaterialProfiles or has one. A handle word in the object name
        /// rejects the renderer outright, while one in a material name only skips that material.
        /// </summary>
        private static bool IsEnergyBladeRenderer(Renderer renderer)
        {
            string rendererName = CleanName(renderer.gameObject.name);
            if (IsHandleName(rendererName)) return false;
            if (ContainsAny(rendererName, "blade", "glow", "laser", "hoja", "brillo", "brilho")) return true;

            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null) continue;
                string materialName = CleanName(material.name);
                if (IsHandleName(materialName)) continue;
                if (MaterialProfiles.ContainsKey(materialName) || ContainsAny(materialName, "blade", "glow", "brillo", "brilho", "laser", "hoja")) return true;
            }

            return false;
        }

        /// <summary>
        /// Handle words in either name veto the slot before any blade keyword is checked, so
        /// "blade_hilt" is rejected. Otherwise a blade keyword in either name, or a material name
        /// that resolves to a preset, accepts it.
        /// </summary>
        private static bool IsLightsaberBladeMaterial(Renderer renderer, Material material)
        {
            string rendererName = CleanName(renderer.name).ToLowerInvariant();
            string materialName = CleanName(material.name).ToLowerInvariant();

            if (IsHandleName(rendererName) || IsHandleName(materialName)) return false;
            return ContainsAny(rendererName, "laser", "blade", "hoja", "brillo", "brilho", "glow") ||
                   ContainsAny(materialName, "laser", "blade", "hoja", "brillo", "brilho", "glow") ||
                   TryGetMaterialProfile(material, out _);
        }

        /// <summary>
        /// Resolves a preset in a fixed priority: exact table name, then rejection of handle names,
        /// then a required blade keyword, then color words tested in the order blue, green, red,
        /// purple, pink, white. So "glow_azul_verde" resolves to Blue, and "hoja_inestable" falls
        /// in the red group and gets UnstableRed.
        /// </summary>
        private static bool TryGetMaterialProfile(Material material, out ColorProfile profile)
        {
            string materialName = CleanName(material.name);
            if (MaterialProfiles.TryGetValue(materialName, out profile))
            {
                return true;
            }

            if (IsHandleName(materialName))
            {
                profile = default;
                return false;
            }

            string lowerName = materialName.ToLowerInvariant();
            if (!ContainsAny(lowerName, "laser", "blade", "hoja", "brillo", "brilho", "glow"))
            {
                profile = default;
                return false;
            }

            if (ContainsAny(lowerName, "azul", "blue"))
            {
                profile = ColorProfile.Blue;
                return true;
            }

            if (ContainsAny(lowerName, "verde", "green"))
            {
                profile = ColorProfile.Green;
                return true;
            }

            if (ContainsAny(lowerName, "rojo", "red", "unstable", "inestable"))
            {
                profile = ContainsAny(lowerName, "unstable", "inestable") ? ColorProfile.UnstableRed : ColorProfile.Red;
                return true;
            }

            if (ContainsAny(lowerName, "morado", "purple", "violet"))
            {
                profile = ColorProfile.Purple;
                return true;
            }

            if (ContainsAny(lowerName, "rosa", "pink"))
            {
                profile = ColorProfile.Pink;
                return true;
            }

            if (ContainsAny(lowerName, "blanco", "branco", "white"))
            {
                profile = ColorProfile.White;
                return true;
            }

            profile = default;
            return false;
        }

        /// <summary>
        /// This is a substring test, so any name merely containing one of these fragments, such as
        /// "Guardia" or "grips", counts as a handle.
        /// </summary>
        private static bool IsHandleName(string name)
        {
            return ContainsAny(name, "mango", "handle", "hilt", "grip", "empu", "pommel", "guard");
        }

        /// <summary>
        /// Case-insensitive ordinal substring search; a null or empty value gives false, and the
        /// first needle found ends the scan.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value)) return false;

            for (int i = 0; i < needles.Length; i++)
            {
                if (value.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every renderer under the object gets cloned VFX materials. Each particle system's start
        /// color, and its color over lifetime when that module is enabled, becomes
        /// VfxParticleColor, and every light gets the preset's color, intensity and range.
        /// </summary>
        private static void ApplyObjectProfile(GameObject root, ColorProfile profile)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                ApplyEmissiveVfxRenderer(renderer, profile);
            }

            Color particleColor = profile.VfxParticleColor;
            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Module structs write through to their particle system, so assigning on this
                // local copy changes the system.
                ParticleSystem.MainModule main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(particleColor);

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particle.colorOverLifetime;
                // A disabled color-over-lifetime module is left off rather than switched on.
                if (colorOverLifetime.enabled)
                {
                    colorOverLifetime.color = new ParticleSystem.MinMaxGradient(particleColor);
                }
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;

                light.color = profile.LightColor;
                light.intensity = profile.LightIntensity;
                light.range = profile.LightRange;
            }
        }

        /// <summary>
        /// Unlike the blade path, every non-null slot is cloned or updated with no name filter.
        /// CleanName does not strip the _StarwarsVfx tag; the tag only marks clones for in-place
        /// edits on later passes.
        /// </summary>
        private static void ApplyEmissiveVfxRenderer(Renderer renderer, ColorProfile profile)
        {
            if (renderer == null) return;

            Material[] materials = renderer.sharedMaterials;
            bool changed = false;

            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null) continue;

                if (material.name.IndexOf("_StarwarsVfx", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Material instanced = new Material(material);
                    instanced.name = material.name + "_StarwarsVfx";
                    ApplyEmissiveVfxMaterial(instanced, profile);
                    materials[i] = instanced;
                }
                else
                {
                    ApplyEmissiveVfxMaterial(material, profile);
                }

                changed = true;
            }

            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }

        private static void ApplyRendererMaterials(Renderer renderer, ColorProfile profile)
        {
            if (renderer == null) return;

            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                ApplyMaterialProfile(material, profile);
            }
        }

        /// <summary>
        /// Switches to an unlit shader when one is found and otherwise keeps the current shader. It
        /// then writes an over-bright color, 1.6 white plus 3.2 × EmissionIntensity times the blade
        /// color, to each common color property the shader has. For Red that is (4.8, 1.728,
        /// 1.648), with emission 1.1 white plus 5.5× giving (6.6, 1.32, 1.1825).
        /// </summary>
        private static void ApplyLightsaberBladeMaterial(Material material, ColorProfile profile)
        {
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Particles/Standard Unlit");
            if (shader != null)
            {
                material.shader = shader;
            }

            Color bladeColor = profile.BladeColor;
            Color color = Color.white * 1.6f + bladeColor * (3.2f * profile.EmissionIntensity);
            Color emissionColor = Color.white * 1.1f + bladeColor * (5.5f * profile.EmissionIntensity);
            // Alpha is reset because the weighted sums also add the alpha channels (1.6 + 3.2 for
            // Red).
            color.a = 1f;
            emissionColor.a = 1f;

            SetColorIfExists(material, "_Color", color);
            SetColorIfExists(material, "_TintColor", color);
            SetColorIfExists(material, "_MainColor", color);
            SetColorIfExists(material, "_BaseColor", color);
            SetColorIfExists(material, "_EmissionColor", emissionColor);
            SetColorIfExists(material, "_GlowColor", emissionColor);
            // Specular, metal, gloss and bump values are zeroed so that, on shaders that have
            // them, the blade shows no lit highlights or surface detail.
            SetColorIfExists(material, "_SpecColor", Color.black);
            SetFloatIfExists(material, "_Metallic", 0f);
            SetFloatIfExists(material, "_Glossiness", 0f);
            SetFloatIfExists(material, "_Smoothness", 0f);
            SetFloatIfExists(material, "_BumpScale", 0f);
            SetFloatIfExists(material, "_EmissionIntensity", 1f);

            // Removes the normal map texture to go with the disabled _NORMALMAP keyword below.
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", null);
            }

            material.EnableKeyword("_EMISSION");
            material.DisableKeyword("_NORMALMAP");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            // A value of -1 makes the material use its shader's own render queue.
            material.renderQueue = -1;
        }

        /// <summary>
        /// Makes the same property writes as the blade path, but tries a particle shader first and
        /// uses dimmer weights: Blue gives color 0.45 + 2.25 × tint = (0.63, 1.53, 2.7) and
        /// emission 0.25 + 4.5 × tint = (0.61, 2.41, 4.75). It leaves _SpecColor, the bump texture
        /// and the render queue unchanged.
        /// </summary>
        private static void ApplyEmissiveVfxMaterial(Material material, ColorProfile profile)
        {
            Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                material.shader = shader;
            }

            Color bladeColor = profile.BladeColor;
            Color color = Color.white * 0.45f + bladeColor * (2.25f * profile.EmissionIntensity);
            Color emissionColor = Color.white * 0.25f + bladeColor * (4.5f * profile.EmissionIntensity);
            color.a = 1f;
            emissionColor.a = 1f;

            SetColorIfExists(material, "_Color", color);
            SetColorIfExists(material, "_TintColor", color);
            SetColorIfExists(material, "_MainColor", color);
            SetColorIfExists(material, "_BaseColor", color);
            SetColorIfExists(material, "_EmissionColor", emissionColor);
            SetColorIfExists(material, "_GlowColor", emissionColor);
            SetFloatIfExists(material, "_Metallic", 0f);
            SetFloatIfExists(material, "_Glossiness", 0f);
            SetFloatIfExists(material, "_Smoothness", 0f);
            SetFloatIfExists(material, "_BumpScale", 0f);
            SetFloatIfExists(material, "_EmissionIntensity", 1f);
            material.EnableKeyword("_EMISSION");
            material.DisableKeyword("_NORMALMAP");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        /// <summary>
        /// Reuses a direct child named StarwarsBladeLight if there is one. Otherwise it creates one
        /// and parents it with worldPositionStays false, so it sits at the renderer's origin.
        /// Either way the light is then set up as an unshadowed point light from the preset.
        /// </summary>
        private static void AddLightsaberBladeLight(Renderer renderer, ColorProfile profile)
        {
            Transform existing = renderer.transform.Find("StarwarsBladeLight");
            GameObject lightObject = existing ? existing.gameObject : new GameObject("StarwarsBladeLight");
            if (!existing)
            {
                lightObject.transform.SetParent(renderer.transform, false);
            }

            Light light = lightObject.GetComponent<Light>() ?? lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = profile.LightColor;
            light.intensity = profile.LightIntensity;
            light.range = profile.LightRange;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Writes only properties that the material's shader declares, so one list of calls serves
        /// different shaders; a null material is ignored. SetColorIfExists below follows the same
        /// rule.
        /// </summary>
        private static void SetFloatIfExists(Material material, string name, float value)
        {
            if (material != null && material.HasProperty(name))
            {
                material.SetFloat(name, value);
            }
        }

        private static void SetColorIfExists(Material material, string name, Color value)
        {
            if (material != null && material.HasProperty(name))
            {
                material.SetColor(name, value);
            }
        }

        /// <summary>
        /// Writes raw preset colors with no white floor: BaseColor to _Color and _MainColor,
        /// TintColor to _TintColor, and EmissionColor × EmissionIntensity to emission and glow.
        /// That product scales all four channels, alpha included.
        /// </summary>
        private static void ApplyMaterialProfile(Material material, ColorProfile profile)
        {
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", profile.BaseColor);
            }

            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", profile.TintColor);
            }

            if (material.HasProperty("_MainColor"))
            {
                material.SetColor("_MainColor", profile.BaseColor);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", profile.EmissionColor * profile.EmissionIntensity);
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }

            if (material.HasProperty("_EmissionIntensity"))
            {
                material.SetFloat("_EmissionIntensity", profile.EmissionIntensity);
            }

            if (material.HasProperty("_GlowColor"))
            {
                material.SetColor("_GlowColor", profile.EmissionColor * profile.EmissionIntensity);
            }
        }

        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Removes the suffixes Unity adds to instanced materials and cloned objects, and the one
            // added to blade clones, so names match the tables; null gives an empty string.
            return name.Replace(" (Instance)", "").Replace("(Clone)", "").Replace("_StarwarsBlade", "").Trim();
        }
    }
}

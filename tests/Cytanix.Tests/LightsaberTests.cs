/*
 * Builds small sabre, hit-effect and darksaber prefabs whose materials start gray, wakes a new
 * object database, and checks the colours, shaders, cloned materials and lights that are then
 * applied. A second pass, started when a zone system starts, must edit the existing clones in
 * place without adding another light. With a null graphics device nothing may change. Material and
 * Part give each renderer one named material, so the results can be found by name and checked by
 * property.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Cytanix.Tests
{
    [Collection("Game")]
    public class LightsaberTests
    {
        private static Material Material(string name, params string[] colors)
        {
            Material material = new Material(Shader.Find("Standard")) { name = name };
            // Each listed colour starts at gray, so any other expected value shows that the colour
            // was replaced.
            foreach (string property in colors) material.SetColor(property, Color.gray);
            return material;
        }

        private static GameObject Part(GameObject parent, string name, Material material)
        {
            GameObject go = new GameObject(name, typeof(MeshRenderer));
            go.transform.SetParent(parent.transform, false);
            go.GetComponent<Renderer>().sharedMaterials = new[] { material };
            return go;
        }

        private static GameObject Prefab(string name) => HostLoop.MakePrefab(new GameObject(name));

        [Fact]
        public void Colours_AppliedWhenTheDatabaseWakesAndTheZoneStarts_OnceAndNotHeadless()
        {
            Material known = Material("Briiloverde", "_Color", "_EmissionColor");
            GameObject sabre = Prefab("SUN_SableAzul");
            Part(sabre, "hilt_mango", Material("metal", "_Color"));
            GameObject blade = Part(sabre, "blade", Material("BladeMat", "_Color"));
            GameObject hit = Prefab("vfx_HitVerde");
            Part(hit, "sparks", Material("spark", "_Color"));
            ParticleSystem particles = hit.AddComponent<ParticleSystem>();
            Light hitLight = hit.AddComponent<Light>();
            GameObject darksaber = Prefab("SUN_Espadamandoclan");
            Material core = Part(darksaber, "blade2", Material("core", "_Color", "_EmissionColor")).GetComponent<Renderer>().sharedMaterials[0];
            Material glow = Part(darksaber, "bladeGlow", Material("glow", "_EmissionColor")).GetComponent<Renderer>().sharedMaterials[0];

            // Waking the database starts the first colouring pass.
            GameFixture.WakeObjectDB();

            // Only the green channels are compared here, to four decimals.
            Assert.Equal(1.6f + 0.68f * 3.2f * 0.44f, known.GetColor("_Color").g, 4);
            Assert.Equal(1.1f + 0.68f * 5.5f * 0.44f, known.GetColor("_EmissionColor").g, 4);
            Assert.Equal("Unlit/Color", known.shader.name);
            Assert.True(known.IsKeywordEnabled("_EMISSION"));

            // The blade's material is replaced by a clone with the _StarwarsBlade suffix and gets
            // a child light, while the hilt keeps its own material.
            Material bladeMaterial = blade.GetComponent<Renderer>().sharedMaterials[0];
            Assert.Equal("BladeMat_StarwarsBlade", bladeMaterial.name);
            Assert.Equal(1.6f + 0.48f * 3.2f, bladeMaterial.GetColor("_Color").g, 4);
            Assert.Equal("metal", sabre.transform.Find("hilt_mango").GetComponent<Renderer>().sharedMaterials[0].name);
            Light bladeLight = blade.transform.Find("StarwarsBladeLight").GetComponent<Light>();
            Assert.Equal(new Color(0.08f, 0.48f, 1f, 1f), bladeLight.color);

            // Hit-effect renderers get clones with the _StarwarsVfx suffix, and the particle start
            // colour and the light are tinted as well.
            Assert.Equal("spark_StarwarsVfx", hit.transform.Find("sparks").GetComponent<Renderer>().sharedMaterials[0].name);
            Assert.Equal(new Color((0.35f + 0.08f * 1.65f) * 0.44f, (0.35f + 0.68f * 1.65f) * 0.44f, (0.35f + 0.2f * 1.65f) * 0.44f, 1f), particles.main.startColor.color);
            Assert.Equal(new Color(0.08f, 0.68f, 0.20f, 1f), hitLight.color);

            // The darksaber's core turns almost black and its glow gets a scaled emission colour.
            Assert.Equal(new Color(0.015f, 0.018f, 0.022f, 1f), core.GetColor("_Color"));
            Assert.Equal(new Color(0.55f, 0.78f, 1f, 1f) * 3.1f, glow.GetColor("_EmissionColor"));

            // A second run (the zone system starts) edits the clones in place and adds no light.
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            HostLoop.Step();
            // The same material object shows that the second pass edited the clone and made no new
            // one.
            Assert.Same(bladeMaterial, blade.GetComponent<Renderer>().sharedMaterials[0]);
            Assert.Single(blade.GetComponentsInChildren<Light>(true));
            Assert.Equal("spark_StarwarsVfx", hit.transform.Find("sparks").GetComponent<Renderer>().sharedMaterials[0].name);

            // A headless server touches nothing.
            HostLoop.SetGraphicsDevice(GraphicsDeviceType.Null);
            try
            {
                // A prefab added while the device is null keeps its material name and gets no
                // blade light.
                GameObject other = Prefab("SUN_SableRojo");
                GameObject otherBlade = Part(other, "blade", Material("BladeMat", "_Color"));
                GameFixture.WakeObjectDB();
                Assert.Equal("BladeMat", otherBlade.GetComponent<Renderer>().sharedMaterials[0].name);
                Assert.Null(otherBlade.transform.Find("StarwarsBladeLight"));
            }
            finally { HostLoop.SetGraphicsDevice(GraphicsDeviceType.OpenGLCore); }
        }
    }
}

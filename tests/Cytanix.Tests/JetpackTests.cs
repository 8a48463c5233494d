/*
 * Drives the jetpack through the shared booted game by pressing keys and stepping the host loop
 * with a fixed time step. It then checks velocity, altitude, fuel, skill, animation overrides,
 * effects, HUD text and log output. Keys holds an input for a number of steps and then releases
 * every key, and TakeOff and Land run one more step after the release. Fuel is used only while a
 * battery item is registered in the object database. FuelledPlayer registers that item and spawns
 * a fresh player, and Dispose unregisters it, resets both players and gives local control back to
 * the shared player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cytanix.Tests
{
    [Collection("Game")]
    public class JetpackTests : IDisposable
    {
        private readonly GameFixture _game;
        private readonly List<UnityEngine.Object> _spawned = new List<UnityEngine.Object>();
        /// <summary>
        /// The player under test: the fixture's local player unless FuelledPlayer has spawned
        /// another, and Dispose resets both.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Spawn height for fuelled players; the altitude test also puts the water level 20 above
        /// it.
        /// </summary>
        private static readonly float Ground = 32f;

        public JetpackTests(GameFixture game)
        {
            _game = game;
            _player = game.LocalPlayer;
        }

        public void Dispose()
        {
            // Releases any keys a failed test left held before the players are reset.
            HostLoop.ReleaseAll();
            foreach (Player player in new[] { _player, _game.LocalPlayer })
            {
                player.m_dead = false;
                // Turning the component off and on again runs its disable and enable handling; the
                // glide test shows that disabling also removes the flight HUD.
                Jet(player).enabled = false;
                Jet(player).enabled = true;
                // Puts the player back at the origin on the ground height with no velocity, so the
                // next test starts grounded and at rest.
                player.transform.position = new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f);
                player.m_body.linearVelocity = Vector3.zero;
            }
            // Gives local control back to the shared player after a test that spawned another one.
            _game.LocalPlayer.SetLocalPlayer();
            foreach (UnityEngine.Object o in _spawned) UnityEngine.Object.Destroy(o);
            // Unregistering the battery item takes the other tests back to flight without fuel,
            // which the first test depends on.
            ObjectDB.instance.m_items.RemoveAll(i => i.name == "STA_Energybatery");
            ObjectDB.instance.UpdateRegisters();
            HostLoop.Step();
        }

        private static Jetpack Jet(Player player) => player.GetComponent<Jetpack>();
        private Vector3 Velocity => _player.m_body.linearVelocity;
        /// <summary>
        /// Height above the zone's ground height, used by the altitude-cap checks.
        /// </summary>
        private float Altitude => _player.transform.position.y - ZoneSystem.instance.m_groundHeight;
        /// <summary>
        /// Text of the newest queued HUD message, or null when the queue is empty.
        /// </summary>
        private string LastMessage() => MessageHud.instance.m_msgQeue.LastOrDefault()?.m_text;

        /// <summary>
        /// With the default dt of 0.02 s, 50 steps are one simulated second.
        /// </summary>
        private static void Keys(KeyCode[] keys, int steps, float dt = 0.02f)
        {
            foreach (KeyCode key in keys) HostLoop.Press(key);
            HostLoop.Steps(steps, dt);
            HostLoop.ReleaseAll();
        }

        /// <summary>
        /// Shift with Jump takes off and Alt with Jump lands; one more step runs after the keys are
        /// up.
        /// </summary>
        private static void TakeOff() { Keys(new[] { KeyCode.LeftShift, KeyCode.Space }, 1); HostLoop.Step(); }
        private static void Land() { Keys(new[] { KeyCode.LeftAlt, KeyCode.Space }, 1); HostLoop.Step(); }

        /// <summary>The jets that art puts on the jetpack: a particle system and a light under Jet_L and Jet_R.</summary>
        private (ParticleSystem, Light) Jets(Player player)
        {
            foreach (string side in new[] { "Jet_L", "Jet_R" })
                if (player.transform.Find(side) == null)
                {
                    // Adds the jet children when the player lacks them; only the left jet's
                    // particle system and light are returned, to check play state and light.
                    GameObject jet = new GameObject(side, typeof(ParticleSystem), typeof(Light));
                    jet.transform.SetParent(player.transform, false);
                }
            Transform left = player.transform.Find("Jet_L");
            return (left.GetComponent<ParticleSystem>(), left.GetComponent<Light>());
        }

        /// <summary>A new local player spawned with batteries in the object database, so its jetpack uses fuel.</summary>
        private Player FuelledPlayer(int batteries)
        {
            GameObject battery = HostLoop.MakePrefab(new GameObject("STA_Energybatery"));
            // Inventory counts match on this shared name, "$item_energybattery".
            battery.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_energybattery";
            ObjectDB.instance.m_items.Add(battery);
            ObjectDB.instance.UpdateRegisters();
            _player = Game.instance.SpawnPlayer(new Vector3(50f, Ground, 50f));
            // Kept in _spawned so Dispose destroys the spawned player.
            _spawned.Add(_player.gameObject);
            HostLoop.Step();
            // With zero batteries the player carries none, which the fuel test uses to show that
            // take-off is refused.
            if (batteries > 0)
                _player.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = batteries, m_shared = battery.GetComponent<ItemDrop>().m_itemData.m_shared });
            return _player;
        }

        private List<string> Overrides()
        {
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            ((AnimatorOverrideController)_player.m_animator.runtimeAnimatorController).GetOverrides(pairs);
            // Lists the overridden clips as "original>replacement" and skips entries with no
            // replacement, so tests can see which flight clip is active.
            return pairs.Where(p => p.Value != null).Select(p => p.Key.name + ">" + p.Value.name).ToList();
        }

        [Fact]
        public void StartAndLandByKeys_OwnerOnly_WithoutFuelItemUnlimited_DeathResets()
        {
            (ParticleSystem particles, Light light) = Jets(_player);
            RuntimeAnimatorController baseController = _player.m_animator.runtimeAnimatorController;
            // While the network object is owned by id 99 this client is not the owner, so the
            // take-off keys must do nothing.
            _player.m_nview.GetZDO().SetOwner(99L);
            TakeOff();
            Assert.False(Jet(_player).ControlsFlightMotion);
            _player.m_nview.ClaimOwnership();

            TakeOff();
            Assert.True(Jet(_player).ControlsFlightMotion);
            Assert.Equal("<color=orange>Jetpack activado</color>", LastMessage());
            Assert.False(_player.m_body.useGravity);
            Assert.False(_player.m_animator.applyRootMotion);
            Assert.IsType<AnimatorOverrideController>(_player.m_animator.runtimeAnimatorController);
            Assert.True(particles.isPlaying);
            Assert.True(light.enabled);
            Assert.Equal(2.5f, light.intensity);

            // The player never climbed here, and landing is expected to undo every take-off change
            // at once; the glide test covers landing from a climb.
            Land();
            Assert.False(Jet(_player).ControlsFlightMotion);
            Assert.Same(baseController, _player.m_animator.runtimeAnimatorController);
            Assert.True(_player.m_body.useGravity);
            Assert.False(particles.isPlaying);
            Assert.False(light.enabled);

            TakeOff();
            // Dying in flight is expected to disable the component and give back gravity and the
            // base animator.
            _player.OnDeath();
            HostLoop.Step();
            Assert.False(Jet(_player).enabled);
            Assert.True(_player.m_body.useGravity);
            Assert.Same(baseController, _player.m_animator.runtimeAnimatorController);
        }

        [Fact]
        public void FlightMotion_CameraRelativeFlat_ClimbDescend_BoostOnlyWhenMoving_AltitudeCap_NoFall()
        {
            Transform camera = GameCamera.instance.transform;
            TakeOff();
            // One 0.02 s step of W gives a forward speed of about 0.8 to 0.97, so speed builds up
            // instead of jumping to full.
            Keys(new[] { KeyCode.W }, 1);
            Assert.InRange(Velocity.z, 0.79f, 0.97f);
            // The range 17.99 to 21.61 covers a top speed of 18 up to 18 × 1.2 = 21.6, which the
            // skill test expects at level 100.
            Keys(new[] { KeyCode.W }, 60);
            Assert.InRange(Velocity.z, 17.99f, 21.61f);
            Assert.Equal(0f, Velocity.y, 3);

            // The camera pitches 45° down and faces +x; motion follows only its yaw, so all the
            // speed moves to x with no vertical part.
            camera.rotation = Quaternion.Euler(45f, 90f, 0f);
            try
            {
                Keys(new[] { KeyCode.W }, 80);
                Assert.InRange(Velocity.x, 17.99f, 21.61f);
                Assert.Equal(0f, Velocity.z, 2);
                Assert.Equal(0f, Velocity.y, 3);
            }
            finally { camera.rotation = Quaternion.identity; }
            Keys(Array.Empty<KeyCode>(), 40);

            float before = Velocity.z;
            // One step of W with Shift adds about 1.8 to whatever speed was left after the idle
            // steps.
            Keys(new[] { KeyCode.W, KeyCode.LeftShift }, 1);
            Assert.InRange(Velocity.z - before, 1.79f, 1.81f);
            // Shift alone for 60 steps ends at exact zero: boost adds nothing without a move key,
            // and the idle jetpack comes to rest.
            Keys(new[] { KeyCode.LeftShift }, 60);
            Assert.Equal(Vector3.zero, Velocity);

            // Jump held first, then Alt: climbing wins; Alt alone descends.
            HostLoop.Press(KeyCode.Space);
            // Jump goes down one step before Alt, so Jump counts as held first.
            HostLoop.Step();
            Keys(new[] { KeyCode.Space, KeyCode.LeftAlt }, 20);
            Assert.True(Velocity.y > 0f);
            // Alt alone settles at a descent speed of exactly 22.
            Keys(new[] { KeyCode.LeftAlt }, 60);
            Assert.Equal(-22f, Velocity.y, 2);

            // The cap: 60 above the ground, or above the water where it is higher.
            Keys(new[] { KeyCode.Space }, 400);
            // 400 steps are 8 s of climbing; the altitude ends no lower than 55 and at most 0.05
            // above 60.
            Assert.InRange(Altitude, 55f, 60.05f);
            // Water 20 above the ground becomes the higher reference, so the cap is measured from
            // the water level.
            ZoneSystem.instance.m_waterLevel = Ground + 20f;
            try
            {
                Keys(new[] { KeyCode.Space }, 400);
                Assert.InRange(Altitude - 20f, 55f, 60.05f);
            }
            finally { ZoneSystem.instance.m_waterLevel = 30f; }
            // Above the cap it sinks, even with Jump held, until it is back under the recovery band.
            Keys(new[] { KeyCode.Space }, 10);
            // With the water level back down, the player is about 20 above the cap and sinks
            // although Jump is held.
            Assert.True(Velocity.y < 0f);
            Keys(new[] { KeyCode.Space }, 600);
            Assert.InRange(Altitude, 55f, 60.05f);

            float health = _player.m_health;
            Land();
            // Forty seconds of 0.1 s steps let the player drop to the ground; unchanged health
            // shows that the drop did no damage.
            Keys(Array.Empty<KeyCode>(), 400, 0.1f);
            Assert.True(_player.IsOnGround());
            Assert.Equal(health, _player.m_health);
        }

        [Fact]
        public void Fuel_ABatteryLasts30Seconds_BoostDrains2AndAHalfTimes_WarningOnTheLast_EmptyLands()
        {
            Player player = FuelledPlayer(0);
            TakeOff();
            // The battery item is registered but the player holds none, so take-off is refused.
            Assert.False(Jet(player).ControlsFlightMotion);

            player.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = 2, m_shared = ObjectDB.instance.GetItemPrefab("STA_Energybatery").GetComponent<ItemDrop>().m_itemData.m_shared });
            TakeOff();
            Assert.True(Jet(player).ControlsFlightMotion);
            // 295 steps of 0.1 s are 29.5 s, so no battery is used yet; ten more reach 30.5 s and
            // use one.
            Keys(Array.Empty<KeyCode>(), 295, 0.1f);
            Assert.Equal(2, player.GetInventory().CountItems("$item_energybattery"));
            Keys(Array.Empty<KeyCode>(), 10, 0.1f);
            Assert.Equal(1, player.GetInventory().CountItems("$item_energybattery"));
            const string warning = "<color=yellow>Baterías: 1, aterrizaje recomendado.</color>";
            Assert.Equal(warning, LastMessage());
            int warnings = MessageHud.instance.m_msgQeue.Count(m => m.m_text == warning);
            // In the next 5 s no new warning is queued, but within 11 s another one is, so the
            // warning repeats at an interval between 5 and 11 s.
            Keys(Array.Empty<KeyCode>(), 50, 0.1f);
            Assert.Equal(warnings, MessageHud.instance.m_msgQeue.Count(m => m.m_text == warning));
            Keys(Array.Empty<KeyCode>(), 60, 0.1f);
            Assert.Equal(warnings + 1, MessageHud.instance.m_msgQeue.Count(m => m.m_text == warning));

            // Boosting, the rest of the last battery (about 18 s of hovering) goes in about 7 s.
            Keys(new[] { KeyCode.W, KeyCode.LeftShift }, 65, 0.1f);
            // The last battery started at 30 s and 11.5 s of hovering have passed since, leaving
            // about 18.5 s; at 2.5 times the rate that is 7.4 s, after the 6.5 s here and before
            // the 7.5 s reached ten steps later.
            Assert.Equal(1, player.GetInventory().CountItems("$item_energybattery"));
            Keys(new[] { KeyCode.W, KeyCode.LeftShift }, 10, 0.1f);
            Assert.Equal(0, player.GetInventory().CountItems("$item_energybattery"));
            // With no batteries left, one more step ends flight.
            HostLoop.Step();
            Assert.False(Jet(player).ControlsFlightMotion);
        }

        [Fact]
        public void Skill_SpeedsUpAndSavesFuel_TrainsOncePerTenSecondsOfFlight()
        {
            Player player = FuelledPlayer(3);
            JetpackSkill.Factor(player);
            Skills.Skill skill = player.GetSkills().GetSkill(SkillManager.Skill.FromName(JetpackSkill.Id));
            TakeOff();
            // 480 steps of 0.02 s are 9.6 s of flight and give no skill gain; 30 more reach 10.2 s
            // and give a single gain of 0.5.
            Keys(new[] { KeyCode.W }, 480);
            Assert.Equal(0f, skill.m_accumulator + skill.m_level);
            Keys(new[] { KeyCode.W }, 30);
            Assert.Equal(0.5f, skill.m_accumulator);

            // At level 100 the top speed is 18 × 1.2 = 21.6, and fuel drains at 0.75 of the normal
            // rate: 10 s of hovering take 7.5 off m_fuelTimer.
            skill.m_level = 100f;
            Keys(new[] { KeyCode.W }, 80);
            Assert.Equal(18f * 1.2f, Velocity.z, 2);
            float timer = Jet(player).m_fuelTimer;
            Keys(Array.Empty<KeyCode>(), 100, 0.1f);
            Assert.Equal(timer - 10f * 0.75f, Jet(player).m_fuelTimer, 2);
        }

        [Fact]
        public void Animations_OverrideAtTakeOff_PoseReplacesTheMappedClips_LandingRestores_RifleSuspended()
        {
            // Uses the registered rifle prefab if there is one, or else makes an empty one and
            // registers it, so the equipped weapon has a drop prefab with that name.
            GameObject rifle = ObjectDB.instance.GetItemPrefab("STA_E11BLASTER") ?? HostLoop.MakePrefab(new GameObject("STA_E11BLASTER", typeof(ItemDrop)));
            if (!ObjectDB.instance.m_items.Contains(rifle)) { ObjectDB.instance.m_items.Add(rifle); ObjectDB.instance.UpdateRegisters(); }
            ItemDrop.ItemData weapon = new ItemDrop.ItemData { m_dropPrefab = rifle, m_shared = { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon } };
            _player.EquipItem(weapon);
            HostLoop.Steps(4);
            // Reads the private _upperGraphValid flag by reflection to tell whether the rifle's
            // upper-body animation is running.
            bool Graph() => (bool)AccessTools.Field(typeof(RifleAnimationController), "_upperGraphValid").GetValue(_player.GetComponent<RifleAnimationController>());
            Assert.True(Graph());
            try
            {
                TakeOff();
                Assert.False(Graph());
                // At take-off the idle, jump and falling clips all map to the flight idle clip;
                // each movement after that moves every mapped clip to one pose.
                Assert.Equal(new[] { "Idle>Anim_Jetpack_Flight_idle", "Jump>Anim_Jetpack_Flight_idle", "Falling>Anim_Jetpack_Flight_idle" }, Overrides());
                Keys(new[] { KeyCode.W }, 2);
                Assert.All(Overrides(), o => Assert.EndsWith(">Anim_Jetpack_Flight_Forward", o));
                Keys(new[] { KeyCode.W, KeyCode.LeftShift }, 2);
                Assert.All(Overrides(), o => Assert.EndsWith(">Anim_Jetpack_Flight_Boost", o));
                Keys(new[] { KeyCode.Space }, 2);
                Assert.All(Overrides(), o => Assert.EndsWith(">Anim_Jetpack_Flight_Up_01", o));
                Keys(new[] { KeyCode.LeftAlt }, 30);
                Assert.All(Overrides(), o => Assert.EndsWith(">Anim_Jetpack_Flight_Down_02", o));

                Land();
                // Twenty seconds of 0.1 s steps let the landing finish; after it there is no
                // override controller, or one without jetpack clips, and the rifle animation runs
                // again.
                Keys(Array.Empty<KeyCode>(), 200, 0.1f);
                Assert.True(!(_player.m_animator.runtimeAnimatorController is AnimatorOverrideController) || Overrides().All(o => !o.Contains("Anim_Jetpack")));
                Assert.True(Graph());
            }
            finally { _player.UnequipItem(weapon); HostLoop.Steps(2); }
        }

        [Fact]
        public void LandingGlide_EasesDown_ThenStopEffects_JetsOff_HudHiddenThenRemoved()
        {
            GameObject stopEffect = HostLoop.MakePrefab(new GameObject("sfx_jetpack_stop"));
            // m_stopEffects is static, so this test sets its prefab and the finally block empties
            // it again for the other tests.
            Jetpack.m_stopEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = stopEffect } };
            (ParticleSystem particles, _) = Jets(_player);
            try
            {
                TakeOff();
                Keys(new[] { KeyCode.Space }, 50);
                Transform hud = Hud.instance.transform.Find("VOR_JetpackFlightHUD");
                // The array is read once and holds the HUD's Text components, inactive ones
                // included; later checks read their current text.
                Text[] texts = hud.GetComponentsInChildren<Text>(true);
                Assert.Contains(texts, t => t.text == "JETPACK | VUELO | Baterias: 0");
                Assert.Contains(texts, t => t.text == "BOOST INACTIVO");
                Keys(new[] { KeyCode.Space, KeyCode.LeftShift }, 6);
                Assert.Contains(texts, t => t.text == "BOOST ACTIVO");

                float climbing = Velocity.y;
                Land();
                // Landing from a climb eases the vertical speed toward −3, closing at least 5% of
                // the gap in one step: from a climb of 10 it is at most 10 − 0.05 × 13 = 9.35, and
                // never below −3.
                Assert.InRange(Velocity.y, -3f, climbing - 0.05f * (climbing + 3f) + 0.01f);
                HostLoop.Steps(5);
                Assert.Contains(texts, t => t.text == "JETPACK | ATERRIZANDO | Baterias: 0");
                Assert.True(particles.isPlaying);
                // 300 steps of 0.05 s (15 s) finish the glide; only then are the jets stopped,
                // gravity restored, the stop effect spawned and the HUD hidden.
                Keys(Array.Empty<KeyCode>(), 300, 0.05f);
                Assert.True(_player.IsOnGround());
                Assert.False(particles.isPlaying);
                Assert.True(_player.m_body.useGravity);
                Assert.NotNull(GameObject.Find("sfx_jetpack_stop(Clone)"));
                Assert.False(hud.gameObject.activeSelf);

                // Disabling the component removes the hidden HUD object entirely.
                Jet(_player).enabled = false;
                HostLoop.Step();
                Assert.Null(Hud.instance.transform.Find("VOR_JetpackFlightHUD"));
            }
            finally
            {
                Jetpack.m_stopEffects.m_effectPrefabs = new EffectList.EffectData[0];
                UnityEngine.Object.Destroy(GameObject.Find("sfx_jetpack_stop(Clone)"));
            }
        }

        [Fact]
        public void PerformanceLog_OneLineEveryFiveSecondsOfTheLocalPlayersFlight()
        {
            TakeOff();
            int mark = _game.LogMark();
            // Steps, up to 300 times, until the first performance line appears, so the five-second
            // count starts just after a log line.
            for (int i = 0; i < 300 && !_game.LogSince(mark).Any(l => l.Contains("[JetpackPerf]")); i++) HostLoop.Step();
            mark = _game.LogMark();
            // 245 steps are 4.9 s and give no line; ten more reach 5.1 s and give exactly one.
            Keys(new[] { KeyCode.W }, 245);
            Assert.DoesNotContain(_game.LogSince(mark), l => l.Contains("[JetpackPerf]"));
            Keys(new[] { KeyCode.W }, 10);
            // The Replace makes the expected text "[JetpackPerf] flying=True landing=False
            // boost=False".
            Assert.Single(_game.LogSince(mark), l => l.Contains("[JetpackPerf] flying=True boost=False".Replace(" boost", " landing=False boost")));
        }
    }
}

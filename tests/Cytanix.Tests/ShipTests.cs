/*
 * Exercises flight-capable ships. Each test spawns a registered ship prefab with test art added:
 * child renderers, audio sources with clips and thruster materials, collider and anchor children
 * for STA_SLAVE, and an animator for the interceptor. The local player is seated at the helm
 * through Interact, and flight is driven with keys through HostLoop: Tap counts a press inside one
 * frame, while Hold keeps a key down for a number of steps. Assertions read rigidbody velocity,
 * renderer and object activity, the message queue and config. Dispose releases keys, detaches the
 * player, destroys the ships found in the scene and moves the player back to the origin.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using Cytanix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cytanix.Tests
{
    /// <summary>
    /// Shares the serial "Game" collection with the rifle tests, since both use the single local
    /// player and scene.
    /// </summary>
    [Collection("Game")]
    public class ShipTests : IDisposable
    {
        private readonly GameFixture _game;
        private readonly Player _player;
        /// <summary>
        /// The key under which the ship's ZDO stores the flight state, read back after take-off.
        /// </summary>
        private static readonly int FlightModeHash = "VSR_ShipFlightMode".GetStableHashCode();

        public ShipTests(GameFixture game)
        {
            _game = game;
            _player = game.LocalPlayer;
        }

        /// <summary>
        /// Keys are released and the player detached before ships are destroyed. One frame then
        /// passes so the destruction completes before the player returns to the origin at ground
        /// height.
        /// </summary>
        public void Dispose()
        {
            HostLoop.ReleaseAll();
            _player.StopDoodadControl();
            _player.AttachStop();
            // Catches ships built by hand as well as spawned ones.
            foreach (Ship ship in UnityEngine.Object.FindObjectsOfType<Ship>()) UnityEngine.Object.Destroy(ship.gameObject);
            HostLoop.Step();
            _player.transform.position = new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f);
        }

        // ---- what the art would hold ----

        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            // Returns an existing child by name without adding components, so Prefab can run on
            // the same prefab in every test without duplicating children.
            Transform existing = parent.transform.Find(name);
            if (existing != null) return existing.gameObject;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        /// <summary>
        /// Gives each sound source a clip named after its sound, so the source can actually play.
        /// </summary>
        private static AudioClip Clip(string name) => AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes("AudioClip " + name)).LoadAsset<AudioClip>(name);

        /// <summary>
        /// Edits the registered prefab in place, so everything added here stays on it for later
        /// tests and later spawns, including spawns with art off.
        /// </summary>
        private static GameObject Prefab(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            Child(prefab, "visual_ground", typeof(MeshRenderer));
            Child(prefab, "visual_flight", typeof(MeshRenderer));
            ShipFlightSoundEffects sounds = prefab.GetComponent<ShipFlightSoundEffects>();
            // Child names come from the component's own sound-name properties, so the test follows
            // whatever names the component uses.
            foreach (string sound in new[] { sounds.StartSoundName, sounds.LoopSoundName, sounds.BoostSoundName, sounds.StopSoundName })
            {
                AudioSource source = Child(prefab, sound, typeof(AudioSource)).GetComponent<AudioSource>();
                // The ??= keeps a clip that an earlier call already assigned.
                source.clip ??= Clip(sound);
            }
            ShipFlightDualThrusterMeshEffects thrusters = prefab.GetComponent<ShipFlightDualThrusterMeshEffects>();
            // Only ships with dual thrusters get these. Each root gets its own Standard material
            // with a white main texture, so the thruster test can read its texture offset.
            if (thrusters != null)
                foreach (string root in new[] { thrusters.IdleThrusterRootName, thrusters.BoostThrusterRootName })
                {
                    Material material = new Material(Shader.Find("Standard"));
                    material.SetTexture("_MainTex", Texture2D.whiteTexture);
                    Child(prefab, root, typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterials = new[] { material };
                }
            // STA_SLAVE gets a 4 x 2 x 8 box named "hull" under each of its three collider roots,
            // plus empty GUI and helm anchors.
            if (name == "STA_SLAVE")
            {
                foreach (string root in new[] { "collider_ground", "collider_flight", "smallboat_colliders" })
                    Child(Child(prefab, root), "hull", typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(4f, 2f, 8f);
                foreach (string anchor in new[] { "ControlGui", "ControlGui_ground", "ControlGui_flight", "control_attach", "control_attach_ground", "control_attach_flight" })
                    Child(prefab, anchor);
                // The ground helm sits at height 6, the flight helm at 23 and the flight GUI at
                // 24. The boarding test walks to (0, 23, 1) to retake the helm in flight.
                prefab.transform.Find("control_attach_ground").localPosition = new Vector3(0f, 6f, 1f);
                prefab.transform.Find("control_attach_flight").localPosition = new Vector3(0f, 23f, 1f);
                prefab.transform.Find("ControlGui_flight").localPosition = new Vector3(0f, 24f, 2f);
            }
            if (name == "STA_Eta2_ActisInterceptor")
            {
                // An animator whose base layer has an "Idle" and a "DroidSpin" state, for the
                // droid test.
                Animator animator = Child(prefab, "Arturitoroot", typeof(Animator)).GetComponent<Animator>();
                animator.runtimeAnimatorController ??= new RuntimeAnimatorController
                {
                    m_layers = { new RuntimeAnimatorController.Layer { m_name = "Base Layer", m_states = { new RuntimeAnimatorController.State { m_name = "Idle" }, new RuntimeAnimatorController.State { m_name = "DroidSpin" } } } }
                };
            }
            return prefab;
        }

        /// <summary>A ship from its registered prefab, with the art a test adds unless <paramref name="art"/> is false.</summary>
        private Ship Spawn(string name, float x = 40f, bool art = true)
        {
            // Spawns at the given x, at ground height and z 0. Two frames then let the ship's
            // components start.
            GameObject go = UnityEngine.Object.Instantiate(art ? Prefab(name) : ZNetScene.instance.GetPrefab(name), new Vector3(x, ZoneSystem.instance.m_groundHeight, 0f), Quaternion.identity);
            HostLoop.Steps(2);
            return go.GetComponent<Ship>();
        }

        private Ship TakeHelm(string name)
        {
            Ship ship = Spawn(name);
            // Standing at the ship's origin puts the player within reach of the controls.
            _player.transform.position = ship.transform.position;
            _player.Interact(ship.m_shipControlls.gameObject, false, false);
            Assert.Equal(ship, _player.GetControlledShip());
            return ship;
        }

        /// <summary>
        /// Uses a tolerance of 0.001 and puts both vectors in the failure message.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");

        /// <summary>Presses the key for one frame that runs <paramref name="fixedSteps"/> physics steps, then releases it for one frame.</summary>
        private static void Tap(KeyCode key, int fixedSteps = 1) { HostLoop.Press(key); HostLoop.Step(fixedSteps: fixedSteps); HostLoop.Release(key); HostLoop.Step(); }

        private Ship TakeOff(string name)
        {
            Ship ship = TakeHelm(name);
            Tap(KeyCode.F);
            // Take-off must succeed from a single F tap at the helm.
            Assert.True(ship.GetComponent<ShipFlight>().IsFlying());
            return ship;
        }

        /// <summary>
        /// Unlike Tap, it does not step after the release.
        /// </summary>
        private static void Hold(KeyCode key, int steps) { HostLoop.Press(key); HostLoop.Steps(steps); HostLoop.Release(key); }

        /// <summary>
        /// Null when no message is queued.
        /// </summary>
        private string LastMessage() => MessageHud.instance.m_msgQeue.LastOrDefault()?.m_text;

        private static ItemDrop EnsureHammer()
        {
            // When no hammer is registered, builds a minimal one whose shared data points at a new
            // PieceTable, so piece registration has a table to fill.
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Starwarshammer");
            if (hammer == null)
            {
                hammer = HostLoop.MakePrefab(new GameObject("Starwarshammer"));
                hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
                ObjectDB.instance.m_items.Add(hammer);
                ObjectDB.instance.UpdateRegisters();
            }
            return hammer.GetComponent<ItemDrop>();
        }

        // ---- jobs ----

        [Fact]
        public void PieceRegistration_PutsEveryPieceInTheHammerTable_WithCostsCategoryAndStation()
        {
            ItemDrop hammer = EnsureHammer();
            int mark = _game.LogMark();
            // Waking the database runs piece registration into the hammer table, which must then
            // hold eighteen pieces.
            GameFixture.WakeObjectDB();

            PieceTable table = hammer.m_itemData.m_shared.m_buildPieces;
            Assert.Equal(18, table.m_pieces.Count);
            Piece laati = table.m_pieces.Single(p => p.name == "STA_LAATi").GetComponent<Piece>();
            Assert.Equal("LAAT/i Gunship", Localization.instance.Localize(laati.m_name));
            Assert.Equal(Piece.PieceCategory.Misc, laati.m_category);
            Assert.Equal("$piece_workbench", laati.m_craftingStation.m_name);
            // Costs come in listed order, each recoverable on deconstruction. ORV_Plastoide is
            // requested for STA_LAATi but does not exist here, so the test expects a log line
            // about it and only the two existing costs.
            Assert.Equal(new[] { "Iron:55", "BlackMetal:35" }, laati.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.All(laati.m_resources, r => Assert.True(r.m_recover));
            Piece crate = table.m_pieces.Single(p => p.name == "STA_Imperialcrateexp").GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Crafting, crate.m_category);
            Assert.Same(ZNetScene.instance.GetPrefab("ForjaEstelar").GetComponent<CraftingStation>(), crate.m_craftingStation);
            Assert.Contains(_game.LogSince(mark), l => l.Contains("'ORV_Plastoide' for STA_LAATi does not exist"));

            // Reads the private static list of build pieces by reflection. Only STA_LAATi may be
            // admin-only.
            var pieces = (System.Collections.IEnumerable)typeof(PieceManager.BuildPiece).GetField("s_pieces", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Equal(new[] { "STA_LAATi" }, pieces.Cast<PieceManager.BuildPiece>().Where(p => p.SpecialProperties.AdminOnly).Select(p => p.Prefab.name));
        }

        [Fact]
        public void PieceSettings_CostsAndStationInTheCfg_AnEditReachesThePiece_LockFollows()
        {
            EnsureHammer();
            GameFixture.WakeObjectDB();
            // The generated cfg holds the Slave's section, with its costs written as
            // item:amount:recover entries.
            string cfg = File.ReadAllText(_game.ConfigPath);
            Assert.Contains("[STA Slave Patrol Craft]", cfg);
            Assert.Contains("Crafting Costs = Iron:45:True,BlackMetal:30:True,ORV_Plastoide:45:True,STA_Energybatery:160:True", cfg);

            Assert.True(_game.Plugin.Config.TryGetEntry("STA Slave Patrol Craft", "Crafting Costs", out ConfigEntry<string> costs));
            string original = costs.Value;
            // The edit is made to the file on disk, not to the entry. The loop therefore steps and
            // sleeps 20 ms up to 250 times (about five seconds) until Silver reaches the piece.
            File.WriteAllText(_game.ConfigPath, cfg.Replace("Crafting Costs = Iron:45:True,BlackMetal:30:True", "Crafting Costs = Silver:7:False,BlackMetal:30:True"));
            Piece slave = ZNetScene.instance.GetPrefab("STA_SLAVE").GetComponent<Piece>();
            for (int i = 0; i < 250 && slave.m_resources[0].m_resItem.name != "Silver"; i++) { Thread.Sleep(20); HostLoop.Step(); }
            Assert.Equal("Silver", slave.m_resources[0].m_resItem.name);
            // The False in the edited entry turns off recovery for that resource.
            Assert.False(slave.m_resources[0].m_recover);
            costs.Value = original;

            Assert.True(_game.Plugin.Config.TryGetEntry("1 - General", "Lock Configuration", out ConfigEntry<CytanixPlugin.Toggle> lockEntry));
            // The lock setting drives ConfigSync.IsLocked directly, with no frame stepped.
            lockEntry.Value = CytanixPlugin.Toggle.Off;
            Assert.False(PieceManager.BuildPiece.ConfigSync.IsLocked);
            lockEntry.Value = CytanixPlugin.Toggle.On;
            Assert.True(PieceManager.BuildPiece.ConfigSync.IsLocked);
        }

        [Fact]
        public void TakeTheHelm_PlainShipGrants_BoardingShipRequestsItself_AndOwnerRefuses()
        {
            // A ship without boarding rules grants the helm straight away.
            TakeHelm("STA_LAATi");
            _player.StopDoodadControl();

            Ship slave = Spawn("STA_SLAVE", -40f);
            ShipControlls controls = slave.m_shipControlls;
            _player.transform.position = slave.transform.position;
            // The boarding ship's controls report success and store the player's id as the user.
            Assert.True(controls.Interact(_player, false, false));
            Assert.Equal(slave, _player.GetControlledShip());
            Assert.Equal(_player.GetPlayerID(), controls.GetUser());
            _player.StopDoodadControl();

            // Another player aboard holds the helm: the reply is false.
            Player other = UnityEngine.Object.Instantiate(FejdStartup.instance.m_playerPrefab).GetComponent<Player>();
            // The other player is placed aboard and given the user id, so the owner refuses and
            // shows the in-use message.
            slave.m_players.Add(other);
            controls.m_nview.GetZDO().Set(ZDOVars.s_user, other.GetPlayerID());
            controls.Interact(_player, false, false);
            Assert.Null(_player.GetControlledShip());
            Assert.Equal("[msg_inuse]", LastMessage());
            UnityEngine.Object.Destroy(other.gameObject);

            // A peer that does not own the ship swallows the request.
            controls.m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
            controls.m_nview.GetZDO().SetOwner(99L);
            // Comparing the queue length before and after shows that no message was added.
            int messages = MessageHud.instance.m_msgQeue.Count;
            controls.Interact(_player, false, false);
            Assert.Null(_player.GetControlledShip());
            Assert.Equal(messages, MessageHud.instance.m_msgQeue.Count);

            // The ZDO is gone: refused.
            controls.m_nview.ClaimOwnership();
            controls.m_nview.GetZDO().Reset();
            controls.Interact(_player, false, false);
            Assert.Null(_player.GetControlledShip());
            Assert.Equal("[msg_inuse]", LastMessage());
        }

        [Fact]
        public void Flight_ToggleMoveBoostHoverAndSwapVisuals()
        {
            Ship ship = TakeHelm("STA_LAATi");
            ShipFlight flight = ship.GetComponent<ShipFlight>();
            Renderer ground = ship.transform.Find("visual_ground").GetComponent<Renderer>();
            Renderer flying = ship.transform.Find("visual_flight").GetComponent<Renderer>();
            Assert.True(ground.enabled);
            Assert.False(flying.enabled);
            // On the ground, only rotation about X and Z is frozen.
            Assert.Equal(RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ, ship.m_body.constraints);

            // A press counts once, in a frame that runs no physics step too.
            Tap(KeyCode.F, fixedSteps: 0);
            // The flight flag is written to the ZDO, a message is shown, gravity is turned off and
            // the visuals swap.
            Assert.True(flight.IsFlying());
            Assert.True(ship.GetComponent<ZNetView>().GetZDO().GetBool(FlightModeHash));
            Assert.Equal("<color=orange>Modo vuelo activado</color>", LastMessage());
            Assert.False(ship.m_body.useGravity);
            Assert.False(ground.enabled);
            Assert.True(flying.enabled);

            // One step moves the velocity toward the target by at most dt * acceleration.
            HostLoop.Press(KeyCode.W);
            HostLoop.Step();
            // The bounds are 0.02 × 48 = 0.96 and 25 percent above that, 1.2.
            Assert.InRange(ship.m_body.linearVelocity.z, 0.02f * 48f, 0.02f * 48f * 1.25f);
            HostLoop.Steps(150);
            // After 150 more steps the cruise speed lies between 38.4 and 20 percent above it,
            // 46.08.
            Assert.InRange(ship.m_body.linearVelocity.z, 38.4f, 38.4f * 1.2f);
            HostLoop.Press(KeyCode.LeftShift);
            HostLoop.Steps(95);
            // After 95 steps of Shift the boost level sits at half, and the forward speed lies
            // between 45 and 70.4.
            Assert.InRange(flight.GetBoost01(), 0.49f, 0.51f);
            Assert.InRange(ship.m_body.linearVelocity.z, 45f, 70.4f);
            HostLoop.ReleaseAll();
            HostLoop.Press(KeyCode.R);
            HostLoop.Steps(100);
            // Precision 1 compares after rounding to one decimal place. R climbs at 26, and
            // Control with D then gives a descent of 24 and a rightward strafe of 20.
            Assert.Equal(26f, ship.m_body.linearVelocity.y, 1);
            HostLoop.Release(KeyCode.R);
            HostLoop.Press(KeyCode.LeftControl);
            HostLoop.Press(KeyCode.D);
            HostLoop.Steps(100);
            Assert.Equal(-24f, ship.m_body.linearVelocity.y, 1);
            Assert.Equal(20f, ship.m_body.linearVelocity.x, 1);
            HostLoop.ReleaseAll();

            // Let go: the ship keeps flying and damps toward a hover.
            _player.StopDoodadControl();
            // Within 150 steps the speed falls below 0.5.
            HostLoop.Steps(150);
            Assert.True(flight.IsFlying());
            Assert.InRange(ship.m_body.linearVelocity.magnitude, 0f, 0.5f);

            TakeHelmAt(ship);
            // Landing is tapped with two physics steps in the press frame, and gravity and the
            // ground visual return.
            Tap(KeyCode.F, fixedSteps: 2);
            Assert.False(flight.IsFlying());
            Assert.Equal("<color=yellow>Modo vuelo desactivado</color>", LastMessage());
            Assert.True(ship.m_body.useGravity);
            Assert.True(ground.enabled);
        }

        [Fact]
        public void Flight_AltitudeLimitHoldsTheRaiderUnderTheCap()
        {
            Ship ship = TakeOff("STA_Naveraider1_fly");
            Hold(KeyCode.R, 400);
            float altitude = ship.transform.position.y - ZoneSystem.instance.m_groundHeight;
            // Holding R for 400 steps stops the raider between 20 and 30.5 above the ground, with
            // at most 0.5 upward speed.
            Assert.InRange(altitude, 20f, 30.5f);
            Assert.True(ship.m_body.linearVelocity.y <= 0.5f);

            // Over the cap it is pulled down until it is back inside the recovery band.
            ship.transform.position += Vector3.up * 10f;
            // After a 10 unit lift, three steps are enough for a downward velocity.
            HostLoop.Steps(3);
            Assert.True(ship.m_body.linearVelocity.y < 0f);
        }

        [Fact]
        public void Flight_PilotingSkillTrainsOncePerFiveSecondsOfRealFlight()
        {
            Ship ship = TakeOff("STA_SLAVE");
            float before = PilotingSkill.Factor(_player);
            Skills.Skill skill = _player.GetSkills().GetSkill(SkillManager.Skill.FromName(PilotingSkill.Id));
            // The skill's accumulator and level are captured before flying, and Factor must not
            // drop afterwards.
            float accumulator = skill.m_accumulator, level = skill.m_level;
            // 240 steps of flight train nothing. Thirty more must raise the accumulator or the
            // level.
            Hold(KeyCode.W, 240);
            Assert.Equal(accumulator, skill.m_accumulator);
            Assert.Equal(level, skill.m_level);
            Hold(KeyCode.W, 30);
            Assert.True(skill.m_accumulator > accumulator || skill.m_level > level);
            Assert.True(PilotingSkill.Factor(_player) >= before);
        }

        [Fact]
        public void InputBlocking_WhilePilotingTheVanillaInputsReachSetControlsAsFalse()
        {
            KeyCode[] keys = { KeyCode.Space, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 };
            foreach (KeyCode key in keys) HostLoop.Press(key);
            HostLoop.Step();
            // Unmounted, Space and the left and right mouse buttons set jump, attack and secondary
            // attack.
            Assert.True(_player.m_jump && _player.m_attack && _player.m_secondaryAttack);
            HostLoop.ReleaseAll();
            HostLoop.Step();

            TakeHelm("STA_SLAVE");
            foreach (KeyCode key in keys) HostLoop.Press(key);
            HostLoop.Press(KeyCode.LeftControl);
            HostLoop.Step();
            // At the helm, the same keys plus LeftControl leave jump, crouch, attack, secondary
            // attack and block all false.
            Assert.False(_player.m_jump || _player.m_crouch || _player.m_attack || _player.m_secondaryAttack || _player.m_block);
        }

        [Fact]
        public void PassiveDamageGuard_SkipsShipsWithFlight()
        {
            Ship flying = Spawn("STA_Razor");
            // A plain ship built on the spot with a body, WearNTear and Ship, but no flight
            // component.
            GameObject boatGo = new GameObject("Karve", typeof(Rigidbody), typeof(WearNTear), typeof(Ship));
            Ship boat = boatGo.GetComponent<Ship>();
            foreach (Ship ship in new[] { flying, boat })
            {
                // Both ships are flipped upside down and set falling at 10. Each then gets one
                // call of water force, upside damage and ash damage.
                ship.transform.rotation = Quaternion.Euler(180f, 0f, 0f);
                ship.m_body.linearVelocity = new Vector3(0f, -10f, 0f);
                ship.UpdateWaterForce(1f, Time.time);
                ship.UpdateUpsideDmg(1f);
                ship.TakeAshlandsDamage(1f);
            }
            Assert.Equal(100f, flying.m_wearNTear.m_health);
            // The flying Razor keeps full health, while the plain boat loses 10, 20 and 15 for 55
            // left, compared to three decimals.
            Assert.Equal(100f - 10f - 20f - 15f, boat.m_wearNTear.m_health, 3);
        }

        [Fact]
        public void Boarding_ProxiesBoardWithUse_LeaveWithG_RetakeInFlight_ReleaseThroughProxy()
        {
            Ship ship = Spawn("STA_SLAVE");
            ShipBoardingProxy[] proxies = ship.GetComponentsInChildren<ShipBoardingProxy>(true);
            // Only two of the three hull colliders get a boarding proxy. The test uses the ones
            // under collider_ground and collider_flight.
            Assert.Equal(new[] { "hull", "hull" }, proxies.Select(p => p.name));
            ShipBoardingProxy groundProxy = ship.transform.Find("collider_ground/hull").GetComponent<ShipBoardingProxy>();

            // At 20 units behind, the hover text says too far. At 5 units it offers entry with the
            // Use key.
            _player.transform.position = ship.transform.position + new Vector3(0f, -0.1f, -20f);
            Assert.Equal("<color=#888888>[piece_toofar]</color>", groundProxy.GetHoverText());
            _player.transform.position = ship.transform.position + new Vector3(0f, -0.1f, -5f);
            Assert.Equal("[<color=yellow><b>[KEY_Use]</b></color>] Entrar a la nave", groundProxy.GetHoverText());

            Assert.True(_player.Interact(groundProxy.gameObject, false, false));
            // Boarding moves the player to ship-local (-0.42, 6.5, -1.6) and adds the player to
            // the ship's players.
            AssertNear(ship.transform.TransformPoint(new Vector3(-0.42f, 6.5f, -1.6f)), _player.transform.position);
            Assert.Contains(_player, ship.m_players);

            // One G press puts the player at ship-local (-4.5, 1.25, -5.5) and removes the player
            // from the players.
            HostLoop.Press(KeyCode.G);
            HostLoop.Step();
            HostLoop.Release(KeyCode.G);
            AssertNear(ship.transform.TransformPoint(new Vector3(-4.5f, 1.25f, -5.5f)), _player.transform.position);
            Assert.DoesNotContain(_player, ship.m_players);

            // In flight, Use near the helm retakes it.
            _player.Interact(ship.m_shipControlls.gameObject, false, false);
            Tap(KeyCode.F);
            _player.StopDoodadControl();
            HostLoop.Steps(30);
            // After the helm is let go in flight, the exit hint appears within 30 frames.
            Assert.Equal("Presiona G para salir de la nave", LastMessage());
            // This is the flight helm anchor position set in Prefab, and Use there retakes the
            // helm.
            _player.transform.position = ship.transform.TransformPoint(new Vector3(0f, 23f, 1f));
            Tap(KeyCode.E);
            Assert.Equal(ship, _player.GetControlledShip());

            // Using a proxy while piloting lets go of the helm, and the exit hint shows.
            ShipBoardingProxy flightProxy = ship.transform.Find("collider_flight/hull").GetComponent<ShipBoardingProxy>();
            _player.transform.position = flightProxy.transform.position;
            // The proxy reports success and releases the helm in the same call. The hint shows a
            // frame later.
            Assert.True(flightProxy.Interact(_player, false, false));
            Assert.Null(_player.GetControlledShip());
            HostLoop.Step();
            Assert.Equal("Presiona G para salir de la nave", LastMessage());
        }

        [Fact]
        public void PassengerSeats_FourSeatsToSitIn_MovingToTheFlightSet()
        {
            Ship ship = Spawn("STA_SLAVE");
            // Four Chair seats are found under slave_passenger_seats, each on the piece_nonsolid
            // layer.
            Chair[] seats = ship.transform.Find("slave_passenger_seats").GetComponentsInChildren<Chair>();
            Assert.Equal(4, seats.Length);
            Assert.All(seats, s => Assert.Equal(LayerMask.NameToLayer("piece_nonsolid"), s.gameObject.layer));
            // On the ground, seat 1 sits at ship-local (0.68, 6.15, -5.05).
            AssertNear(new Vector3(0.68f, 6.15f, -5.05f), ship.transform.InverseTransformPoint(seats[1].transform.position));

            _player.transform.position = seats[1].m_attachPoint.position;
            _player.Interact(seats[1].gameObject, false, false);
            // Sitting attaches the player to that seat's attach point.
            Assert.True(_player.IsAttached());
            Assert.Same(seats[1].m_attachPoint, _player.GetAttachPoint());

            _player.AttachStop();
            TakeHelmAt(ship);
            Tap(KeyCode.F);
            HostLoop.Step();
            // After take-off seat 1 is at ship-local (0.7153, 23.3701, -5.1602), and landing
            // brings it back to its ground place.
            AssertNear(new Vector3(0.7153f, 23.3701f, -5.1602f), ship.transform.InverseTransformPoint(seats[1].transform.position));
            Tap(KeyCode.F);
            HostLoop.Step();
            AssertNear(new Vector3(0.68f, 6.15f, -5.05f), ship.transform.InverseTransformPoint(seats[1].transform.position));
        }

        private void TakeHelmAt(Ship ship)
        {
            // Does what TakeHelm does, for a ship that is already spawned.
            _player.transform.position = ship.transform.position;
            _player.Interact(ship.m_shipControlls.gameObject, false, false);
            Assert.Equal(ship, _player.GetControlledShip());
        }

        [Fact]
        public void ColliderSwap_PoseSwap_AndLocalPilotVisuals_SwitchWithFlight()
        {
            Ship ship = TakeHelm("STA_SLAVE");
            GameObject groundColliders = ship.transform.Find("collider_ground").gameObject;
            GameObject flightColliders = ship.transform.Find("collider_flight").gameObject;
            Transform gui = ship.transform.Find("ControlGui");
            Renderer flightVisual = ship.transform.Find("visual_flight").GetComponent<Renderer>();
            // On the ground only collider_ground is active, and smallboat_colliders stays off.
            Assert.True(groundColliders.activeSelf);
            Assert.False(flightColliders.activeSelf);
            Assert.False(ship.transform.Find("smallboat_colliders").gameObject.activeSelf);
            Vector3 guiGround = gui.position;

            Tap(KeyCode.F);
            Assert.False(groundColliders.activeSelf);
            Assert.True(flightColliders.activeSelf);
            // In flight the collider sets swap and ControlGui moves to ControlGui_flight. The helm
            // attach point, still the object named control_attach, moves to control_attach_flight
            // while the player stays attached to it.
            Assert.Equal(ship.transform.Find("ControlGui_flight").position, gui.position);
            Transform attach = ship.m_shipControlls.m_attachPoint;
            Assert.Equal("control_attach", attach.name);
            Assert.Equal(ship.transform.Find("control_attach_flight").position, attach.position);
            Assert.Same(attach, _player.GetAttachPoint());
            // For this ship, the flight visual stays hidden while the local player pilots it.
            Assert.False(flightVisual.enabled);

            Tap(KeyCode.F);
            HostLoop.Step();
            // Landing returns the colliders, GUI and attach point to their ground places.
            Assert.True(groundColliders.activeSelf);
            Assert.Equal(guiGround, gui.position);
            Assert.Equal(ship.transform.Find("control_attach_ground").position, attach.position);
            Assert.False(flightVisual.enabled);
            _player.StopDoodadControl();
            HostLoop.Step();
            // After the player leaves the helm, the ground visual shows and the flight visual
            // stays off.
            Assert.False(flightVisual.enabled);
            Assert.True(ship.transform.Find("visual_ground").GetComponent<Renderer>().enabled);
        }

        [Fact]
        public void PlaceholderSlave_TheHelmIsItsControlsChild_FlownAndLandedItStaysWhereItLanded()
        {
            Ship ship = Spawn("STA_SLAVE", art: false);
            // Without test art, the helm is the child named "controls".
            Assert.Equal("controls", ship.m_shipControlls.name);
            // Like the placeholder, the helm has no ground anchor (an earlier test may have given the prefab one).
            Transform groundAnchor = ship.transform.Find("control_attach_ground");
            if (groundAnchor != null) UnityEngine.Object.Destroy(groundAnchor.gameObject);
            TakeHelmAt(ship);
            Tap(KeyCode.F);
            Hold(KeyCode.W, 60);
            // 60 steps of W must carry the ship more than 10 along z.
            float flown = ship.transform.position.z;
            Assert.True(flown > 10f);
            Tap(KeyCode.F);
            HostLoop.Steps(5);
            Assert.False(ship.GetComponent<ShipFlight>().IsFlying());
            // Landing must not move the ship back behind where it stopped, and the controls child
            // stays at its local origin.
            Assert.True(ship.transform.position.z >= flown, $"z {ship.transform.position.z} after landing at {flown}");
            AssertNear(Vector3.zero, ship.m_shipControlls.transform.localPosition);
        }

        [Fact]
        public void Thrusters_IdleInFlight_BoostWhileBoostingOrFast_NoneOnTheGround()
        {
            Ship ship = TakeHelm("STA_Razor");
            // The Razor's idle and boost thruster objects, both off on the ground.
            GameObject idle = ship.transform.Find("vfx_razor_fire_idle").gameObject;
            GameObject boost = ship.transform.Find("vfx_razor_fire_boost").gameObject;
            Assert.False(idle.activeSelf || boost.activeSelf);

            Tap(KeyCode.F);
            Assert.True(idle.activeSelf);
            Assert.False(boost.activeSelf);
            HostLoop.Press(KeyCode.W);
            HostLoop.Press(KeyCode.LeftShift);
            // Forward with Shift shows only the boost thruster, and its material's texture offset
            // has moved away from zero.
            HostLoop.Steps(10);
            Assert.False(idle.activeSelf);
            Assert.True(boost.activeSelf);
            Assert.NotEqual(Vector2.zero, boost.GetComponent<Renderer>().materials[0].GetTextureOffset("_MainTex"));
            HostLoop.ReleaseAll();
            // At a speed of 90 the boost thruster shows without Shift. At rest, the idle one
            // returns.
            ship.m_body.linearVelocity = Vector3.forward * 90f;
            HostLoop.Step();
            Assert.True(boost.activeSelf);
            ship.m_body.linearVelocity = Vector3.zero;
            HostLoop.Step();
            Assert.True(idle.activeSelf);

            Tap(KeyCode.F);
            // Landing turns both thrusters off.
            Assert.False(idle.activeSelf || boost.activeSelf);
        }

        [Fact]
        public void Sounds_StartAndLoopOnTakeOff_BoostLoop_StopOnLanding()
        {
            Ship ship = TakeHelm("STA_LAATi");
            AudioSource Source(string name) => ship.transform.Find(name).GetComponent<AudioSource>();
            Assert.False(Source("sfx_LAATi_loop").isPlaying);

            Tap(KeyCode.F);
            // Take-off plays the start sound and the loop sound (set to loop), but not the boost
            // sound.
            Assert.True(Source("sfx_LAATi_start").isPlaying);
            Assert.True(Source("sfx_LAATi_loop").isPlaying && Source("sfx_LAATi_loop").loop);
            Assert.False(Source("sfx_LAATi_boost").isPlaying);
            HostLoop.Press(KeyCode.W);
            HostLoop.Press(KeyCode.LeftShift);
            HostLoop.Steps(10);
            // Boosting starts the boost sound within 10 steps.
            Assert.True(Source("sfx_LAATi_boost").isPlaying);
            HostLoop.ReleaseAll();

            Tap(KeyCode.F);
            // Landing stops the loop and boost sounds and plays the stop sound.
            Assert.False(Source("sfx_LAATi_loop").isPlaying || Source("sfx_LAATi_boost").isPlaying);
            Assert.True(Source("sfx_LAATi_stop").isPlaying);
        }

        [Fact]
        public void FlightHud_WidgetForThePilot_DraggableInEditMode_VanillaShipHudHidden()
        {
            // A SailIcon under the HUD root starts inactive and must still be inactive after the
            // helm is left.
            GameObject sailIcon = new GameObject("SailIcon");
            sailIcon.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            sailIcon.SetActive(false);
            Ship ship = TakeHelm("STA_Razor");
            HostLoop.Step();
            Transform hud = Hud.instance.transform;
            // The flight widget is a child named VOR_ShipFlightHUD on the HUD. It shows while the
            // ship HUD root is hidden.
            Transform widget = hud.Find("VOR_ShipFlightHUD");
            Assert.NotNull(widget);
            Assert.False(Hud.instance.m_shipHudRoot.activeSelf);
            Text[] texts = widget.GetComponentsInChildren<Text>(true);
            // Before take-off, the widget reads "RAZOR CREST | STANDBY".
            Assert.Contains(texts, t => t.text == "RAZOR CREST | STANDBY");

            Tap(KeyCode.F);
            Hold(KeyCode.W, 20);
            HostLoop.Steps(6);
            // In flight it switches to FLIGHT and shows a speed above 0%.
            Assert.Contains(texts, t => t.text == "RAZOR CREST | FLIGHT");
            Assert.Contains(texts, t => t.text.StartsWith("SPEED ") && t.text != "SPEED 0%");

            // Dragging moves the widget only while the inventory is open, and the place is kept.
            FlightHudWidget hudWidget = widget.GetComponent<FlightHudWidget>();
            RectTransform rect = (RectTransform)widget;
            Vector2 start = rect.anchoredPosition;
            var drag = new UnityEngine.EventSystems.PointerEventData { delta = new Vector2(30f, 10f) };
            hudWidget.OnBeginDrag(drag);
            hudWidget.OnDrag(drag);
            Assert.Equal(start, rect.anchoredPosition);
            InventoryGui.instance.m_visible = true;
            HostLoop.Step();
            hudWidget.OnBeginDrag(drag);
            hudWidget.OnDrag(drag);
            hudWidget.OnEndDrag(drag);
            InventoryGui.instance.m_visible = false;
            Assert.Equal(start + new Vector2(30f, 10f), rect.anchoredPosition);
            // The new x, start plus 30, is saved under a PlayerPrefs key.
            Assert.Equal(start.x + 30f, PlayerPrefs.GetFloat("VOR_FlightHud_ShipFlight_X", 0f));

            _player.StopDoodadControl();
            HostLoop.Step();
            // Leaving the helm removes the widget and shows the ship HUD again.
            Assert.Null(hud.Find("VOR_ShipFlightHUD"));
            Assert.True(Hud.instance.m_shipHudRoot.activeSelf);
            Assert.False(sailIcon.activeSelf);
            UnityEngine.Object.Destroy(sailIcon);
            TakeHelmAt(ship);
            HostLoop.Step();
            // The saved place survives removing and recreating the widget.
            Assert.Equal(start + new Vector2(30f, 10f), ((RectTransform)hud.Find("VOR_ShipFlightHUD")).anchoredPosition);
        }

        [Fact]
        public void DroidSpin_PlaysFromTheStartOnTakeOff_AndRewindsOnLanding()
        {
            Ship ship = TakeHelm("STA_Eta2_ActisInterceptor");
            Animator animator = ship.transform.Find("Arturitoroot").GetComponent<Animator>();
            // On the ground the animator is paused at speed 0.
            Assert.Equal(0f, animator.speed);

            Tap(KeyCode.F);
            // Take-off sets speed 1 and plays DroidSpin from the start, and ten steps later it has
            // advanced.
            Assert.Equal(1f, animator.speed);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("DroidSpin"));
            HostLoop.Steps(10);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 0f);

            Tap(KeyCode.F);
            Assert.Equal(0f, animator.speed);
            // Landing pauses the animator again and rewinds it to time 0.
            Assert.Equal(0f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
        }

        [Fact]
        public void BuildSupport_NearTheRazorCrestAFloatingPieceCountsAsSupported()
        {
            GameObject piece = new GameObject("wood_floor", typeof(Piece), typeof(WearNTear));
            WearNTear wear = piece.GetComponent<WearNTear>();
            // A floor piece floating 6 above the ground at x 300 has no support on its own.
            piece.transform.position = new Vector3(300f, ZoneSystem.instance.m_groundHeight + 6f, 0f);
            Assert.False(wear.HaveSupport());

            Ship razor = Spawn("STA_Razor", 300f);
            Child(razor.gameObject, "hull", typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(6f, 4f, 10f);
            // The Razor's support is not counted at once. After 30 steps the piece counts as
            // supported.
            Assert.False(wear.HaveSupport());
            HostLoop.Steps(30);
            Assert.True(wear.HaveSupport());

            // Moved 5 to the side and 3 above the ground, the piece is still supported. At 30
            // above, it is not.
            piece.transform.position = new Vector3(305f, ZoneSystem.instance.m_groundHeight + 3f, 0f);
            HostLoop.Steps(30);
            Assert.True(wear.HaveSupport());
            piece.transform.position = new Vector3(300f, ZoneSystem.instance.m_groundHeight + 30f, 0f);
            HostLoop.Steps(30);
            Assert.False(wear.HaveSupport());
            UnityEngine.Object.Destroy(piece);
        }
    }
}

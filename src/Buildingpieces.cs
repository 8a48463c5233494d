/*
 * Registers buildable pieces through PieceManager: eight flyable craft from the "vehicles" bundle,
 * then a crafting station and nine pieces built at it from the "vikingoldrepublic" bundle. Each
 * craft block creates a BuildPiece and fills in its names, descriptions, recipe, build tab,
 * station and tool. It then works on the Prefab directly, getting or adding flight-related
 * components and writing their fields. Each component is fetched with GetComponent before any
 * AddComponent, so one already on the prefab is reused and only the fields assigned here change.
 * Pieces refer to each other only through strings, such as the station name ForjaEstelar and the
 * child names shared by components on STA_SLAVE.
 */
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Holds only the static Register method and no fields, so everything it configures lives on
    /// the BuildPiece objects and their prefabs, not on this class.
    /// </summary>
    class Buildingpieces
    {
        /// <summary>
        /// Straight-line setup whose only branches are null checks after lookups. Each call
        /// constructs a fresh BuildPiece per prefab name and edits that prefab in place. No block
        /// reads a value produced by another block; links between pieces are made only by matching
        /// strings.
        /// </summary>
        public static void Register()
        {
            // -----------------------------------------------------------------
            // Activa la configuración en BepInEx y .cfg para esta pieza
            // -----------------------------------------------------------------
            PieceManager.BuildPiece.ConfigurationEnabled = true;

                        // Loads the prefab STA_LAATi from the bundle file "vehicles" in the
                        // "assets" folder; all eight craft name this same bundle and folder. The
                        // BuildPiece is held only in a local, which is enough because PieceManager
                        // keeps its own list of the pieces it creates.
                        PieceManager.BuildPiece STA_LAATi = new PieceManager.BuildPiece("vehicles", "STA_LAATi", "assets");
            // Name and Description each take one string per language; every piece in this method
            // supplies English and Spanish and no other language.
            STA_LAATi.Name.English("LAAT/i Gunship");
            STA_LAATi.Name.Spanish("Cañonera LAAT/i");
            
            STA_LAATi.Description.English("A Low Altitude Assault Transport adapted for atmospheric flight, troop deployment, and heavy battlefield support.");
            STA_LAATi.Description.Spanish("Un Transporte de Asalto de Baja Altitud adaptado para vuelo atmosférico, despliegue de tropas y apoyo pesado en combate.");

            // Four-item recipe. The third argument is PieceManager's recover flag, and true means
            // the materials come back when the piece is deconstructed; every requirement in this
            // method passes true. Item names are matched as prefab name strings, so they must be
            // spelled exactly as registered, including STA_Energybatery as written.
            STA_LAATi.RequiredItems.Add("Iron", 55, true);
            STA_LAATi.RequiredItems.Add("BlackMetal", 35, true);
            STA_LAATi.RequiredItems.Add("ORV_Plastoide", 55, true);
            STA_LAATi.RequiredItems.Add("STA_Energybatery", 150, true);

            // Misc build tab, a workbench as the required station, and Starwarshammer as the tool
            // that lists it. All eight craft use these same three settings; the forge-built pieces
            // at the end use the Crafting tab.
            STA_LAATi.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_LAATi.Crafting.Set("piece_workbench");
            STA_LAATi.Tool.Add("Starwarshammer");
            // STA_LAATi is the only piece in this method with AdminOnly true, which in
            // PieceManager limits placing it to admins. NoConfig false keeps its config entries,
            // which exist because ConfigurationEnabled was switched on at the top.
            STA_LAATi.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = true,
                NoConfig = false
            };

            // Get-or-add: reuse a ShipFlight already on the prefab, otherwise attach one. Because
            // this is the prefab and not a placed instance, every copy built later starts from the
            // values written below. The same step is repeated for every component in this method,
            // so a prefab that already has the component never gets a second one.
            ShipFlight laatiShipFlight = STA_LAATi.Prefab.GetComponent<ShipFlight>();
            if (laatiShipFlight == null)
            {
                // Reached only when the bundle's prefab has no ShipFlight; the new component
                // starts at its own field defaults, and any field not assigned below keeps that
                // default.
                laatiShipFlight = STA_LAATi.Prefab.AddComponent<ShipFlight>();
            }

            // Every craft binds the same three keys, F, R and LeftControl, plus LeftShift as
            // BoostKey, so changing bindings means editing each craft block separately.
            laatiShipFlight.ToggleFlightKey = KeyCode.F;
            laatiShipFlight.UpKey = KeyCode.R;
            laatiShipFlight.DownKey = KeyCode.LeftControl;

            // Backward 16, strafe 20, up 26 and acceleration 48 are the lowest of the eight craft;
            // forward 38.4 is second lowest after STA_Naveraider1_fly's 36, and down 24 second
            // lowest after its 22.
            laatiShipFlight.ForwardSpeed = 38.4f;
            laatiShipFlight.BackwardSpeed = 16f;
            laatiShipFlight.StrafeSpeed = 20f;
            laatiShipFlight.UpSpeed = 26f;
            laatiShipFlight.DownSpeed = 24f;
            laatiShipFlight.Acceleration = 48f;

            // ForwardBoostSpeed 70.4 is 32 above ForwardSpeed 38.4, about 1.83 times it, and the
            // 3.8 build-up time is the longest of the eight craft.
            laatiShipFlight.EnableForwardHoldBoost = true;
            laatiShipFlight.BoostKey = KeyCode.LeftShift;
            laatiShipFlight.ForwardBoostSpeed = 70.4f;
            laatiShipFlight.ForwardBoostBuildUpTime = 3.8f;
            laatiShipFlight.ForwardBoostAcceleration = 95f;

            // RotationSpeed 2.6 is the lowest and FlightAngularDrag 10 the highest of the eight
            // craft; FlightDrag 1.9 is second only to STA_Naveraider1_fly's 2. All eight set
            // UseCameraDirection true.
            laatiShipFlight.UseCameraDirection = true;
            laatiShipFlight.RotationSpeed = 2.6f;
            laatiShipFlight.FlightDrag = 1.9f;
            laatiShipFlight.FlightAngularDrag = 10f;
            // ClearRigidbodyConstraintsInFlight is assigned only on STA_LAATi and STA_SLAVE, and
            // StabilizeWhenGrounded with GroundedExtraConstraints only on STA_LAATi; the other
            // craft keep whatever their components already hold.
            laatiShipFlight.ClearRigidbodyConstraintsInFlight = true;
            laatiShipFlight.StabilizeWhenGrounded = true;
            // The mask ORs FreezeRotationX and FreezeRotationZ, so it names tilt about X and Z and
            // leaves rotation about Y and all three position axes out.
            laatiShipFlight.GroundedExtraConstraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;

            // Only STA_LAATi, STA_SLAVE and STA_Razor set the two uncontrolled-flight flags and
            // the three hover damping values. HoverDamping is 2.8 here against 3 on the other two;
            // vertical 6 and angular 8 are the same on all three.
            laatiShipFlight.KeepFlightActiveWhenUncontrolled = true;
            laatiShipFlight.HoverWhenUncontrolled = true;
            laatiShipFlight.HoverDamping = 2.8f;
            laatiShipFlight.HoverVerticalDamping = 6f;
            laatiShipFlight.HoverAngularDamping = 8f;

            // Every craft enables the visual swap with visual_ground and visual_flight; these
            // strings are matched as child object names, so the prefab's children must carry
            // exactly these names.
            laatiShipFlight.EnableVisualSwap = true;
            laatiShipFlight.GroundVisualName = "visual_ground";
            laatiShipFlight.FlightVisualName = "visual_flight";

            // Input blocking is set on STA_LAATi, STA_SLAVE, STA_Razor and
            // STA_Eta2_ActisInterceptor with the same seven values; STA_Delta7B, STA_TIE,
            // STA_Xwing and STA_Naveraider1_fly assign none of these fields.
            laatiShipFlight.BlockVanillaInputsWhileControlling = true;
            laatiShipFlight.BlockInputsOnlyWhileFlying = false;
            laatiShipFlight.BlockJumpInput = true;
            laatiShipFlight.BlockCrouchInput = true;
            laatiShipFlight.BlockAttackInput = true;
            laatiShipFlight.BlockSecondaryAttackInput = true;
            laatiShipFlight.BlockBlockInput = true;

            // Depth-first search through the whole prefab hierarchy for a child named
            // SurfaceEffects; it returns null when no child has that name, which the check that
            // follows allows for.
            Transform laatiSurfaceEffects = Utils.FindChild(
                STA_LAATi.Prefab.transform,
                "SurfaceEffects",
                Utils.IterativeSearchType.DepthFirst
            );

            if (laatiSurfaceEffects != null)
            {
                // Deactivating the child on the prefab means every placed copy starts with it
                // inactive. This step exists for STA_LAATi, STA_SLAVE, STA_Razor, STA_Delta7B and
                // STA_TIE; STA_Xwing, STA_Naveraider1_fly and STA_Eta2_ActisInterceptor leave
                // SurfaceEffects as the prefab has it.
                laatiSurfaceEffects.gameObject.SetActive(false);
            }

            // -----------------------------------------------------------------
            // LAAT/i HUD
            // -----------------------------------------------------------------

            ShipFlightHUD laatiHUD = STA_LAATi.Prefab.GetComponent<ShipFlightHUD>();

            // Every craft gets its ShipFlightHUD through the same get-or-add step, so a HUD
            // component already on the prefab is kept and reconfigured.
            if (laatiHUD == null)
            {
                laatiHUD = STA_LAATi.Prefab.AddComponent<ShipFlightHUD>();
            }

            // ShowOnlyWhileFlying and HideOnlyWhileFlying are false and HideVanillaShipHUD true on
            // all eight HUDs; only the title and the width vary between craft.
            laatiHUD.ShowCustomHUD = true;
            laatiHUD.ShowOnlyWhileFlying = false;

            laatiHUD.HudTitle = "LAAT/i GUNSHIP";

            laatiHUD.HideVanillaShipHUD = true;
            laatiHUD.HideOnlyWhileFlying = false;

            // Height 92 and BottomOffset 170 are shared by all eight HUDs. Width is 260 here and
            // on STA_SLAVE, STA_Razor and STA_Delta7B, 250 on STA_Eta2_ActisInterceptor and 240 on
            // STA_TIE, STA_Xwing and STA_Naveraider1_fly.
            laatiHUD.AnchorBottomCenter = true;
            laatiHUD.Width = 260f;
            laatiHUD.Height = 92f;
            laatiHUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // LAAT/i flight sound effects
            // -----------------------------------------------------------------

            ShipFlightSoundEffects laatiSoundEffects =
                STA_LAATi.Prefab.GetComponent<ShipFlightSoundEffects>();

            // All eight craft receive a ShipFlightSoundEffects this way; apart from the four clip
            // names, each one is given exactly the values in this block.
            if (laatiSoundEffects == null)
            {
                laatiSoundEffects = STA_LAATi.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            laatiSoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            laatiSoundEffects.PlayForEveryone = true;

            // The clip names are plain strings. STA_SLAVE assigns these same four sfx_LAATi names,
            // so renaming these clips affects both craft, while the other six craft each use their
            // own set.
            laatiSoundEffects.StartSoundName = "sfx_LAATi_start";
            laatiSoundEffects.LoopSoundName = "sfx_LAATi_loop";
            laatiSoundEffects.BoostSoundName = "sfx_LAATi_boost";
            laatiSoundEffects.StopSoundName = "sfx_LAATi_stop";

            // BoostSpeedExtra 3 with BoostLocalThreshold 0.05 is the pair used on every sound
            // component; the thruster components use the same 3 and 0.05 under BoostSpeedExtra and
            // BoostThreshold.
            laatiSoundEffects.BoostSpeedExtra = 3f;

            laatiSoundEffects.BoostLocalThreshold = 0.05f;

            // Runs after every component has been attached and configured, so it receives the
            // finished prefab. Only STA_LAATi and STA_SLAVE are passed to this call, each labelled
            // with its own prefab name.
            MissingScriptReporter.Report(STA_LAATi.Prefab, "STA_LAATi");
            
// -------------------------------------------------------------
            // STA_Slave - Nave patrullera STA
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_SLAVE = new PieceManager.BuildPiece("vehicles", "STA_SLAVE", "assets");
            // STA_SLAVE carries the longest component list of the craft. On top of flight, HUD and
            // sound it gets collider swap, control pose swap, boarding access, passenger seats and
            // pilot-visual hiding, and several of these have to agree on child names.
            STA_SLAVE.Name.English("STA Slave Patrol Craft");
            STA_SLAVE.Name.Spanish("Nave Patrullera STA Slave");

            STA_SLAVE.Description.English(
                "A heavy patrol craft prototype using separate ground and flight collision profiles."
            );

            STA_SLAVE.Description.Spanish(
                "Un prototipo de nave patrullera pesada con colisiones separadas para tierra y vuelo."
            );

            // The same four items as STA_LAATi, with less Iron, BlackMetal and ORV_Plastoide (45,
            // 30, 45 against 55, 35, 55) but more batteries, 160 against 150.
            STA_SLAVE.RequiredItems.Add("Iron", 45, true);
            STA_SLAVE.RequiredItems.Add("BlackMetal", 30, true);
            STA_SLAVE.RequiredItems.Add("ORV_Plastoide", 45, true);
            STA_SLAVE.RequiredItems.Add("STA_Energybatery", 160, true);

            STA_SLAVE.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_SLAVE.Crafting.Set("piece_workbench");
            STA_SLAVE.Tool.Add("Starwarshammer");

            // AdminOnly is false here, as on every piece after STA_LAATi.
            STA_SLAVE.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
                NoConfig = false
            };

            // From here until the next BuildPiece, every component read or added belongs to
            // STA_SLAVE's prefab.
            ShipFlight starSlaveShipFlight = STA_SLAVE.Prefab.GetComponent<ShipFlight>();
            if (starSlaveShipFlight == null)
            {
                starSlaveShipFlight = STA_SLAVE.Prefab.AddComponent<ShipFlight>();
            }

            starSlaveShipFlight.ToggleFlightKey = KeyCode.F;
            starSlaveShipFlight.UpKey = KeyCode.R;
            starSlaveShipFlight.DownKey = KeyCode.LeftControl;

            // Faster than STA_LAATi on every axis: forward 46.4 against 38.4, backward 18 against
            // 16, strafe 26 against 20, up 32 against 26, down 26 against 24, and acceleration 62
            // against 48.
            starSlaveShipFlight.ForwardSpeed = 46.4f;
            starSlaveShipFlight.BackwardSpeed = 18f;
            starSlaveShipFlight.StrafeSpeed = 26f;
            starSlaveShipFlight.UpSpeed = 32f;
            starSlaveShipFlight.DownSpeed = 26f;
            starSlaveShipFlight.Acceleration = 62f;

            // Boost 89.6 is 43.2 above cruise 46.4, about 1.93 times it, with a 3.4 build-up time.
            starSlaveShipFlight.EnableForwardHoldBoost = true;
            starSlaveShipFlight.BoostKey = KeyCode.LeftShift;
            starSlaveShipFlight.ForwardBoostSpeed = 89.6f;
            starSlaveShipFlight.ForwardBoostBuildUpTime = 3.4f;
            starSlaveShipFlight.ForwardBoostAcceleration = 118f;

            starSlaveShipFlight.UseCameraDirection = true;
            starSlaveShipFlight.RotationSpeed = 3.4f;
            starSlaveShipFlight.FlightDrag = 1.7f;
            starSlaveShipFlight.FlightAngularDrag = 9f;

            // ForceDynamicRigidbodyInFlight is assigned on this craft alone; every other
            // ShipFlight keeps its existing value for it.
            starSlaveShipFlight.ForceDynamicRigidbodyInFlight = true;
            starSlaveShipFlight.ClearRigidbodyConstraintsInFlight = true;

            // Same hover set as STA_LAATi except HoverDamping 3 instead of 2.8.
            starSlaveShipFlight.KeepFlightActiveWhenUncontrolled = true;
            starSlaveShipFlight.HoverWhenUncontrolled = true;
            starSlaveShipFlight.HoverDamping = 3f;
            starSlaveShipFlight.HoverVerticalDamping = 6f;
            starSlaveShipFlight.HoverAngularDamping = 8f;

            // Cambio de visual en tierra / vuelo.
            starSlaveShipFlight.EnableVisualSwap = true;
            // visual_flight is also the FlightVisualName given to ShipFlightLocalPilotVisuals
            // further down, so the two strings have to change together.
            starSlaveShipFlight.GroundVisualName = "visual_ground";
            starSlaveShipFlight.FlightVisualName = "visual_flight";

            // Bloquea jump / crouch / clicks mientras controlas la nave.
            starSlaveShipFlight.BlockVanillaInputsWhileControlling = true;
            // The same seven input-blocking values as STA_LAATi.
            starSlaveShipFlight.BlockInputsOnlyWhileFlying = false;
            starSlaveShipFlight.BlockJumpInput = true;
            starSlaveShipFlight.BlockCrouchInput = true;
            starSlaveShipFlight.BlockAttackInput = true;
            starSlaveShipFlight.BlockSecondaryAttackInput = true;
            starSlaveShipFlight.BlockBlockInput = true;

            // No other craft in this method gets a collider swap.
            ShipFlightColliderSwap starSlaveColliderSwap = STA_SLAVE.Prefab.GetComponent<ShipFlightColliderSwap>();
            if (starSlaveColliderSwap == null)
            {
                starSlaveColliderSwap = STA_SLAVE.Prefab.AddComponent<ShipFlightColliderSwap>();
            }

            // collider_ground and collider_flight reappear in BoardingColliderRootNames, and
            // collider_flight again as PilotColliderRootName, so renaming either child means
            // editing all of these strings.
            starSlaveColliderSwap.EnableColliderSwap = true;

            starSlaveColliderSwap.GroundColliderRootName = "collider_ground";
            starSlaveColliderSwap.FlightColliderRootName = "collider_flight";

            // smallboat_colliders is a third collider root name on this prefab, next to
            // collider_ground and collider_flight.
            starSlaveColliderSwap.DisableBoatCollidersWhenCustomCollidersFound = true;
            starSlaveColliderSwap.BoatColliderRootName = "smallboat_colliders";

            // -----------------------------------------------------------------
            // STA Slave - cambio de controles entre tierra y vuelo
            // -----------------------------------------------------------------

            ShipFlightControlPoseSwap starSlavePoseSwap =
                STA_SLAVE.Prefab.GetComponent<ShipFlightControlPoseSwap>();

            // Each object the pose swap handles is given as three strings: the object's name, its
            // ground anchor and its flight anchor.
            if (starSlavePoseSwap == null)
            {
                starSlavePoseSwap = STA_SLAVE.Prefab.AddComponent<ShipFlightControlPoseSwap>();
            }

            starSlavePoseSwap.EnablePoseSwap = true;

            // ControlGui uses the object, object_ground, object_flight naming pattern; the
            // interactive names that follow use the same pattern.
            starSlavePoseSwap.ControlGuiObjectName = "ControlGui";
            starSlavePoseSwap.ControlGuiGroundAnchorName = "ControlGui_ground";
            starSlavePoseSwap.ControlGuiFlightAnchorName = "ControlGui_flight";

            // MoveInteractive is false, yet its three names are still assigned, so they stay on
            // the component while the flag is off.
            starSlavePoseSwap.MoveInteractive = false;
            starSlavePoseSwap.InteractiveObjectName = "interactive";
            starSlavePoseSwap.InteractiveGroundAnchorName = "interactive_ground";
            starSlavePoseSwap.InteractiveFlightAnchorName = "interactive_flight";

            // Los controles de nave sí se tienen que mover al modo vuelo.
            starSlavePoseSwap.MoveShipControls = true;
            // "controls" is also ShipBoardingAccess.TargetControlsName below; its anchors
            // control_attach_ground and control_attach_flight are the same two names used for the
            // attach point.
            starSlavePoseSwap.ShipControlsObjectName = "controls";
            starSlavePoseSwap.ShipControlsGroundAnchorName = "control_attach_ground";
            starSlavePoseSwap.ShipControlsFlightAnchorName = "control_attach_flight";

            // -----------------------------------------------------------------
            // STA_Slave - anclaje del piloto
            // -----------------------------------------------------------------
            starSlavePoseSwap.MoveAttachPoint = true;
            // control_attach_flight is assigned three times, as ShipControlsFlightAnchorName,
            // AttachPointFlightAnchorName and PilotFlightAnchorName, so one child serves as the
            // flight anchor for controls, attach point and pilot.
            starSlavePoseSwap.AttachPointObjectName = "control_attach";
            starSlavePoseSwap.AttachPointGroundAnchorName = "control_attach_ground";
            starSlavePoseSwap.AttachPointFlightAnchorName = "control_attach_flight";
            // These local-pilot flags exist only here, since no other craft has a pose swap.
            starSlavePoseSwap.RefreshLocalPilotAttachment = true;
            starSlavePoseSwap.KeepLocalPilotOnFlightAnchor = true;
            starSlavePoseSwap.PilotFlightAnchorName = "control_attach_flight";
            // collider_flight here is the same root named as FlightColliderRootName on the
            // collider swap.
            starSlavePoseSwap.IgnoreFlightCollidersWhileAttached = true;
            starSlavePoseSwap.PilotColliderRootName = "collider_flight";

			// -----------------------------------------------------------------
            // STA Slave - subir / salir de la nave
            // -----------------------------------------------------------------
            ShipBoardingAccess starSlaveBoarding =
                STA_SLAVE.Prefab.GetComponent<ShipBoardingAccess>();

            // Boarding access is another component that only STA_SLAVE receives.
            if (starSlaveBoarding == null)
            {
                starSlaveBoarding = STA_SLAVE.Prefab.AddComponent<ShipBoardingAccess>();
            }

            starSlaveBoarding.EnableBoardingAccess = true;

            // TargetControlsName must match the pose swap's ShipControlsObjectName, and HoverName
            // repeats the HUD title STA SLAVE. EnterText and ExitText are single Spanish strings,
            // not split by language the way piece names are.
            starSlaveBoarding.TargetControlsName = "controls";
            starSlaveBoarding.HoverName = "STA SLAVE";
            starSlaveBoarding.EnterText = "Entrar a la nave";
            starSlaveBoarding.ExitText = "Salir de la nave";
            // Tecla para bajarte de la nave.
            starSlaveBoarding.ExitShipKey = KeyCode.G;
            // G is not among the flight bindings (F, R, LeftControl, LeftShift), so the exit key
            // overlaps none of the keys set on ShipFlight.
            starSlaveBoarding.EnableExitShipKey = true;
            starSlaveBoarding.ShowExitHintOnControlRelease = true;
            // Two retake delays are set: 0.35 after releasing control and 0.9 after boarding.
            // RetakeControlRange 7 is less than a third of ExitShipFallbackRange 22.
            starSlaveBoarding.RetakeFlightControlWithUseKey = true;
            starSlaveBoarding.RetakeControlDelayAfterRelease = 0.35f;
            starSlaveBoarding.RetakeControlRange = 7f;

            starSlaveBoarding.RememberLocalPlayerForExit = true;

            starSlaveBoarding.ExitShipFallbackRange = 22f;

            starSlaveBoarding.RetakeControlDelayAfterBoard = 0.9f;

            // UseInteractionZone is false, yet the zone's center and size are still assigned
            // further down.
            starSlaveBoarding.UseInteractionZone = false;

            // Subida mediante los colliders de tierra y vuelo.
            starSlaveBoarding.UseColliderBoardingProxies = true;
            // Two root names packed into one string and separated by a semicolon, the same
            // separator used by ExtraHiddenRootNames on the pilot-visuals component.
            // BoardingColliderUseDistance 1.8 exceeds the seat UseDistance of 1.35.
            starSlaveBoarding.BoardingColliderRootNames = "collider_ground;collider_flight";
            starSlaveBoarding.BoardingColliderUseDistance = 1.8f;

            // UsePhysicalOnboardVolume is false as well, while the onboard volume's center and
            // size are still filled in.
            starSlaveBoarding.UsePhysicalOnboardVolume = false;

            // Interaction zone extents: center (0, 4, 0) with size (14, 8, 18) spans x −7 to 7, y
            // 0 to 8 and z −9 to 9.
            starSlaveBoarding.InteractionZoneCenter = new Vector3(0f, 4f, 0f);
            starSlaveBoarding.InteractionZoneSize = new Vector3(14f, 8f, 18f);

            // Onboard volume extents: center (0, 4, 0) with size (15, 9, 19) spans x −7.5 to 7.5,
            // y −0.5 to 8.5 and z −9.5 to 9.5, half a unit beyond the interaction zone on every
            // side.
            starSlaveBoarding.OnboardVolumeCenter = new Vector3(0f, 4f, 0f);
            starSlaveBoarding.OnboardVolumeSize = new Vector3(15f, 9f, 19f);
            starSlaveBoarding.SuppressBoardingPromptInsideVolume = true;

            // Suppression box extents: center (0, 6.4, −2.35) with size (6, 3, 5) spans x −3 to 3,
            // y 4.9 to 7.9 and z −4.85 to 0.15. The entry point (−0.42, 6.50, −1.60) falls inside
            // it on all three axes.
            starSlaveBoarding.BoardingPromptSuppressionCenter = new Vector3(0f, 6.4f, -2.35f);
            starSlaveBoarding.BoardingPromptSuppressionSize = new Vector3(6f, 3f, 5f);

            // Entrada.
            starSlaveBoarding.EntryPointName = "boarding_entry_point";
            // The entry height 6.50 is 0.35 above the ground-mode seat height 6.15, and z −1.60
            // lies forward of both seat rows at −5.05 and −6.15.
            starSlaveBoarding.EntryPointLocalPosition = new Vector3(-0.42f, 6.50f, -1.60f);
            starSlaveBoarding.EntryPointLocalEuler = new Vector3(0f, 0f, 0f);

            // Salida.
            starSlaveBoarding.ExitPointName = "boarding_exit_point";
            // The exit point (−4.50, 1.25, −5.50) has a 180° turn about Y, so its forward axis
            // points opposite to the prefab's. Its x of −4.50 lies outside the suppression box,
            // whose x range ends at −3.
            starSlaveBoarding.ExitPointLocalPosition = new Vector3(-4.50f, 1.25f, -5.50f);
            starSlaveBoarding.ExitPointLocalEuler = new Vector3(0f, 180f, 0f);
            
            // -----------------------------------------------------------------
            // STA_Slave - Asientos de pasajeros
            // -----------------------------------------------------------------
            //
            // 4 asientos de pasajero acoplados al STA Slave.
            //
            ShipPassengerSeatSetup starSlaveSeatsExport =
                STA_SLAVE.Prefab.GetComponent<ShipPassengerSeatSetup>();

            if (starSlaveSeatsExport == null)
            {
                starSlaveSeatsExport = STA_SLAVE.Prefab.AddComponent<ShipPassengerSeatSetup>();
            }

            starSlaveSeatsExport.EnableSeats = true;
            // The seat names are all strings. The two anchor prefixes differ only in ground versus
            // flight, matching the ground/flight split of the other components on this prefab.
            starSlaveSeatsExport.SeatRootName = "slave_passenger_seats";
            starSlaveSeatsExport.SeatNamePrefix = "Asiento pasajero STA";
            starSlaveSeatsExport.FollowShipFlightPose = true;
            starSlaveSeatsExport.PreferSeatAnchors = true;
            starSlaveSeatsExport.SeatGroundAnchorNamePrefix = "slave_seat_ground_";
            starSlaveSeatsExport.SeatFlightAnchorNamePrefix = "slave_seat_flight_";

            // Index i in this array lines up with index i in the other three seat arrays, and all
            // four arrays hold four entries. Ground seats form two rows: x at −0.68 and 0.68, 1.36
            // apart, and z at −5.05 and −6.15, 1.10 apart, all at height 6.15.
            starSlaveSeatsExport.SeatLocalPositions = new Vector3[]
            {
                new Vector3(-0.68f, 6.15f, -5.05f),
                new Vector3(0.68f, 6.15f, -5.05f),
                new Vector3(-0.68f, 6.15f, -6.15f),
                new Vector3(0.68f, 6.15f, -6.15f)
            };

            // All four ground rotations are zero, one entry per position.
            starSlaveSeatsExport.SeatLocalEulerAngles = new Vector3[]
            {
                Vector3.zero,
                Vector3.zero,
                Vector3.zero,
                Vector3.zero
            };

            // Flight seats keep the same spacing. x −0.6447 and 0.7153 are still 1.36 apart,
            // shifted by +0.0353, and z −5.1602 and −6.2602 are still 1.10 apart, shifted by
            // −0.1102. The height rises from 6.15 to 23.3701, which is 17.2201 higher.
            starSlaveSeatsExport.SeatFlightLocalPositions = new Vector3[]
            {
                new Vector3(-0.6447f, 23.3701f, -5.1602f),
                new Vector3(0.7153f, 23.3701f, -5.1602f),
                new Vector3(-0.6447f, 23.3701f, -6.2602f),
                new Vector3(0.7153f, 23.3701f, -6.2602f)
            };

            // Flight rotations are all zero too, one per seat.
            starSlaveSeatsExport.SeatFlightLocalEulerAngles = new Vector3[]
            {
                Vector3.zero,
                Vector3.zero,
                Vector3.zero,
                Vector3.zero
            };

            // Collider del asiento.
            starSlaveSeatsExport.SeatColliderCenter = new Vector3(0f, 0.5f, 0f);
            // The box is 0.65 wide and deep and 1 tall; with its center at y 0.5, its bottom sits
            // at the seat origin and its top at y 1.
            starSlaveSeatsExport.SeatColliderSize = new Vector3(0.65f, 1f, 0.65f);

            // The attach offset is 0.18 down from the seat origin, and the detach offset is 0.85
            // along negative Z.
            starSlaveSeatsExport.SeatAttachLocalPosition = new Vector3(0f, -0.18f, 0f);
            starSlaveSeatsExport.SeatDetachOffset = new Vector3(0f, 0f, -0.85f);

            // 1.35 is below the 1.8 BoardingColliderUseDistance set on the boarding component.
            starSlaveSeatsExport.UseDistance = 1.35f;

            // Animación clásica de sentarse.
            starSlaveSeatsExport.AttachAnimation = "attach_chair";

            // Capa para el collider de asiento.
            starSlaveSeatsExport.InteractionLayerName = "piece_nonsolid";

            // ------------------------------------------------------------
            // STA_Slave - ocultar tu propio visual mientras pilotas
            // ------------------------------------------------------------
            ShipFlightLocalPilotVisuals starSlaveLocalVisuals =
                STA_SLAVE.Prefab.GetComponent<ShipFlightLocalPilotVisuals>();

            // Pilot-visual hiding is set up on this craft only.
            if (starSlaveLocalVisuals == null)
            {
                starSlaveLocalVisuals = STA_SLAVE.Prefab.AddComponent<ShipFlightLocalPilotVisuals>();
            }

            // HideOnlyWhileFlying is true on this component, while the HUD's field of the same
            // name is false; the two are separate components with separate values.
            starSlaveLocalVisuals.EnableLocalPilotHiding = true;
            starSlaveLocalVisuals.HideOnlyWhileFlying = true;
            starSlaveLocalVisuals.HideFlightVisualWhilePiloting = true;
            // This visual_flight matches ShipFlight.FlightVisualName on this prefab.
            starSlaveLocalVisuals.FlightVisualName = "visual_flight";
            // Two more root names in one semicolon-separated string, pilot_camera_hide and
            // local_hide_when_piloting, which are given as exact child names.
            starSlaveLocalVisuals.ExtraHiddenRootNames = "pilot_camera_hide;local_hide_when_piloting";			
            // The same SurfaceEffects lookup as for STA_LAATi, run against STA_SLAVE's prefab.
            Transform starSlaveSurfaceEffects = Utils.FindChild(
                STA_SLAVE.Prefab.transform, 
                "SurfaceEffects",
                Utils.IterativeSearchType.DepthFirst
            );

            if (starSlaveSurfaceEffects != null)
            {
                starSlaveSurfaceEffects.gameObject.SetActive(false);
            }

            // -----------------------------------------------------------------
            // STA Slave HUD
            // -----------------------------------------------------------------

            ShipFlightHUD starSlaveHUD = STA_SLAVE.Prefab.GetComponent<ShipFlightHUD>();

            // This HUD uses the same layout numbers as STA_LAATi's.
            if (starSlaveHUD == null)
            {
                starSlaveHUD = STA_SLAVE.Prefab.AddComponent<ShipFlightHUD>();
            }

            starSlaveHUD.ShowCustomHUD = true;
            starSlaveHUD.ShowOnlyWhileFlying = false;

            // The title matches ShipBoardingAccess.HoverName set earlier.
            starSlaveHUD.HudTitle = "STA SLAVE";

            starSlaveHUD.HideVanillaShipHUD = true;
            starSlaveHUD.HideOnlyWhileFlying = false;

            starSlaveHUD.AnchorBottomCenter = true;
            starSlaveHUD.Width = 260f;
            starSlaveHUD.Height = 92f;
            starSlaveHUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // STA Slave flight sound effects
            // -----------------------------------------------------------------

            ShipFlightSoundEffects starSlaveSoundEffects =
                STA_SLAVE.Prefab.GetComponent<ShipFlightSoundEffects>();

            if (starSlaveSoundEffects == null)
            {
                starSlaveSoundEffects = STA_SLAVE.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            starSlaveSoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            starSlaveSoundEffects.PlayForEveryone = true;

            // The same sfx_LAATi names as STA_LAATi, so these two craft share all four clips.
            starSlaveSoundEffects.StartSoundName = "sfx_LAATi_start";
            starSlaveSoundEffects.LoopSoundName = "sfx_LAATi_loop";
            starSlaveSoundEffects.BoostSoundName = "sfx_LAATi_boost";
            starSlaveSoundEffects.StopSoundName = "sfx_LAATi_stop";

            starSlaveSoundEffects.BoostSpeedExtra = 3f;

            starSlaveSoundEffects.BoostLocalThreshold = 0.05f;

            // This is the second and last Report call in this method.
            MissingScriptReporter.Report(STA_SLAVE.Prefab, "STA_SLAVE");


// -------------------------------------------------------------
            // Nave patrullera STA - Razor Crest
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_Razor = new PieceManager.BuildPiece("vehicles", "STA_Razor", "assets");
            // English and Spanish names are the same string for this piece.
            STA_Razor.Name.English("Razor Crest");
            STA_Razor.Name.Spanish("Razor Crest");
            STA_Razor.Description.English("A rugged patrol gunship adapted for atmospheric flight, built for endurance, cargo transport, and dangerous pursuits.");
            STA_Razor.Description.Spanish("Una resistente nave de patrulla adaptada para vuelo atmosférico, construida para resistir, transportar carga y sobrevivir a persecuciones peligrosas.");
            // 200 batteries is the highest battery cost in this method. The other amounts (45, 30,
            // 40) are at or below STA_SLAVE's.
            STA_Razor.RequiredItems.Add("Iron", 45, true);
            STA_Razor.RequiredItems.Add("BlackMetal", 30, true);
            STA_Razor.RequiredItems.Add("ORV_Plastoide", 40, true);
            STA_Razor.RequiredItems.Add("STA_Energybatery", 200, true);
            STA_Razor.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_Razor.Crafting.Set("piece_workbench");
            STA_Razor.Tool.Add("Starwarshammer");
            STA_Razor.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };
            // STA_Razor gets ShipFlight, HUD, sound and thruster effects, and none of STA_SLAVE's
            // swap, boarding or seat components.
            ShipFlight razorCrestShipFlight = STA_Razor.Prefab.GetComponent<ShipFlight>();
            if (razorCrestShipFlight == null)
            {
                razorCrestShipFlight = STA_Razor.Prefab.AddComponent<ShipFlight>();
            }
            razorCrestShipFlight.ToggleFlightKey = KeyCode.F;
            razorCrestShipFlight.UpKey = KeyCode.R;
            razorCrestShipFlight.DownKey = KeyCode.LeftControl;
            // Acceleration 72 and forward 49.6 sit above STA_SLAVE's 62 and 46.4.
            razorCrestShipFlight.ForwardSpeed = 49.6f;
            razorCrestShipFlight.BackwardSpeed = 20f;
            razorCrestShipFlight.StrafeSpeed = 28f;
            razorCrestShipFlight.UpSpeed = 34f;
            razorCrestShipFlight.DownSpeed = 28f;
            razorCrestShipFlight.Acceleration = 72f;
            razorCrestShipFlight.EnableForwardHoldBoost = true;
            razorCrestShipFlight.BoostKey = KeyCode.LeftShift;
            // Boost 94.4 is 44.8 above forward 49.6, about 1.90 times it, with a 3.2 build-up
            // time.
            razorCrestShipFlight.ForwardBoostSpeed = 94.4f;
            razorCrestShipFlight.ForwardBoostBuildUpTime = 3.2f;
            razorCrestShipFlight.ForwardBoostAcceleration = 125f;
            razorCrestShipFlight.UseCameraDirection = true;
            razorCrestShipFlight.RotationSpeed = 3.8f;
            razorCrestShipFlight.FlightDrag = 1.6f;
            razorCrestShipFlight.FlightAngularDrag = 9f;
            razorCrestShipFlight.KeepFlightActiveWhenUncontrolled = true;
            razorCrestShipFlight.HoverWhenUncontrolled = true;
            // The hover values match STA_SLAVE's exactly: 3, 6 and 8.
            razorCrestShipFlight.HoverDamping = 3f;
            razorCrestShipFlight.HoverVerticalDamping = 6f;
            razorCrestShipFlight.HoverAngularDamping = 8f;
            razorCrestShipFlight.EnableVisualSwap = true;
            razorCrestShipFlight.GroundVisualName = "visual_ground";
            razorCrestShipFlight.FlightVisualName = "visual_flight";
            // The same seven input-blocking values as STA_LAATi and STA_SLAVE.
            razorCrestShipFlight.BlockVanillaInputsWhileControlling = true;
            razorCrestShipFlight.BlockInputsOnlyWhileFlying = false;
            razorCrestShipFlight.BlockJumpInput = true;
            razorCrestShipFlight.BlockCrouchInput = true;
            razorCrestShipFlight.BlockAttackInput = true;
            razorCrestShipFlight.BlockSecondaryAttackInput = true;
            razorCrestShipFlight.BlockBlockInput = true;
            // The same SurfaceEffects lookup, written on one line.
            Transform razorCrestSurfaceEffects = Utils.FindChild(STA_Razor.Prefab.transform, "SurfaceEffects", Utils.IterativeSearchType.DepthFirst);
            if (razorCrestSurfaceEffects != null)
            {
                razorCrestSurfaceEffects.gameObject.SetActive(false);
            }

            ShipFlightHUD razorCrestHUD = STA_Razor.Prefab.GetComponent<ShipFlightHUD>();
            if (razorCrestHUD == null)
            {
                razorCrestHUD = STA_Razor.Prefab.AddComponent<ShipFlightHUD>();
            }
            razorCrestHUD.ShowCustomHUD = true;
            razorCrestHUD.ShowOnlyWhileFlying = false;
            razorCrestHUD.HudTitle = "RAZOR CREST";
            razorCrestHUD.HideVanillaShipHUD = true;
            razorCrestHUD.HideOnlyWhileFlying = false;
            razorCrestHUD.AnchorBottomCenter = true;
            razorCrestHUD.Width = 260f;
            razorCrestHUD.Height = 92f;
            razorCrestHUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // Razor Crest flight sound effects
            // -----------------------------------------------------------------
            ShipFlightSoundEffects razorCrestSoundEffects = STA_Razor.Prefab.GetComponent<ShipFlightSoundEffects>();
            if (razorCrestSoundEffects == null)
            {
                razorCrestSoundEffects = STA_Razor.Prefab.AddComponent<ShipFlightSoundEffects>();
            }
            razorCrestSoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            razorCrestSoundEffects.PlayForEveryone = true;

            // STA_Razor has its own sfx_razor clip set.
            razorCrestSoundEffects.StartSoundName = "sfx_razor_start";
            razorCrestSoundEffects.LoopSoundName = "sfx_razor_loop";
            razorCrestSoundEffects.BoostSoundName = "sfx_razor_boost";
            razorCrestSoundEffects.StopSoundName = "sfx_razor_stop";

            razorCrestSoundEffects.BoostSpeedExtra = 3f;

            razorCrestSoundEffects.BoostLocalThreshold = 0.05f;

            // -----------------------------------------------------------------
            // Razor Crest dual thruster mesh effects
            // -----------------------------------------------------------------
            ShipFlightDualThrusterMeshEffects razorCrestDualThrusterEffects =
                STA_Razor.Prefab.GetComponent<ShipFlightDualThrusterMeshEffects>();

            // Thruster mesh effects go on four craft: STA_Razor, STA_Delta7B, STA_Xwing and
            // STA_Eta2_ActisInterceptor.
            if (razorCrestDualThrusterEffects == null)
            {
                razorCrestDualThrusterEffects =
                    STA_Razor.Prefab.AddComponent<ShipFlightDualThrusterMeshEffects>();
            }

            razorCrestDualThrusterEffects.EnableEffects = true;

            // Mostrar efectos para todos los jugadores.
            razorCrestDualThrusterEffects.PlayForEveryone = true;

            // Roots visuales del modelo de Razor Crest.
            razorCrestDualThrusterEffects.IdleThrusterRootName = "vfx_razor_fire_idle";
            // Two child root names, one for idle and one for boost; each craft with this component
            // uses its own vfx_..._fire_idle and vfx_..._fire_boost pair.
            razorCrestDualThrusterEffects.BoostThrusterRootName = "vfx_razor_fire_boost";

            // BoostThreshold 0.05 and BoostSpeedExtra 3 repeat the values on this craft's sound
            // component.
            razorCrestDualThrusterEffects.BoostThreshold = 0.05f;
            razorCrestDualThrusterEffects.BoostSpeedExtra = 3f;

            // Desplazamiento de textura.
            razorCrestDualThrusterEffects.ScrollTexture = true;
            // Only the second component of each scroll vector is non-zero, and the boost rate −3
            // is three times the idle rate −1.
            razorCrestDualThrusterEffects.IdleScrollSpeed = new Vector2(0f, -1f);
            razorCrestDualThrusterEffects.BoostScrollSpeed = new Vector2(0f, -3f);

            // -------------------------------------------------------------
            // Delta-7B Aethersprite - Interceptor ligero Jedi
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_Delta7B = new PieceManager.BuildPiece("vehicles", "STA_Delta7B_Aethersprite", "assets");
            STA_Delta7B.Name.English("Delta-7B Aethersprite-class Light Interceptor");
            STA_Delta7B.Name.Spanish("Interceptor ligero Delta-7B clase Aethersprite");
            STA_Delta7B.Description.English("A sleek Jedi light interceptor with excellent maneuverability, designed for fast pursuit and atmospheric combat.");
            STA_Delta7B.Description.Spanish("Un elegante interceptor ligero Jedi con excelente maniobrabilidad, diseñado para persecuciones rápidas y combate atmosférico.");
            // A lighter recipe than the three transports above: 35 Iron, 20 BlackMetal, 30
            // ORV_Plastoide and 100 batteries.
            STA_Delta7B.RequiredItems.Add("Iron", 35, true);
            STA_Delta7B.RequiredItems.Add("BlackMetal", 20, true);
            STA_Delta7B.RequiredItems.Add("ORV_Plastoide", 30, true);
            STA_Delta7B.RequiredItems.Add("STA_Energybatery", 100, true);
            STA_Delta7B.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_Delta7B.Crafting.Set("piece_workbench");
            STA_Delta7B.Tool.Add("Starwarshammer");
            STA_Delta7B.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
                NoConfig = false
            };
            // STA_Delta7B uses ShipFlight, HUD, thruster and sound components.
            ShipFlight delta7bShipFlight = STA_Delta7B.Prefab.GetComponent<ShipFlight>();
            if (delta7bShipFlight == null)
            {
                delta7bShipFlight = STA_Delta7B.Prefab.AddComponent<ShipFlight>();
            }
            delta7bShipFlight.ToggleFlightKey = KeyCode.F;
            delta7bShipFlight.UpKey = KeyCode.R;
            delta7bShipFlight.DownKey = KeyCode.LeftControl;
            // Forward 62.4 and acceleration 90 are exceeded only by STA_Eta2_ActisInterceptor's
            // 65.6 and 95.
            delta7bShipFlight.ForwardSpeed = 62.4f;
            delta7bShipFlight.BackwardSpeed = 24f;
            delta7bShipFlight.StrafeSpeed = 38f;
            delta7bShipFlight.UpSpeed = 42f;
            delta7bShipFlight.DownSpeed = 34f;
            delta7bShipFlight.Acceleration = 90f;
            delta7bShipFlight.EnableForwardHoldBoost = true;
            delta7bShipFlight.BoostKey = KeyCode.LeftShift;
            // Boost 116 is 53.6 above forward 62.4, about 1.86 times it, with a 2.4 build-up time.
            delta7bShipFlight.ForwardBoostSpeed = 116f;
            delta7bShipFlight.ForwardBoostBuildUpTime = 2.4f;
            delta7bShipFlight.ForwardBoostAcceleration = 155f;
            delta7bShipFlight.UseCameraDirection = true;
            // RotationSpeed 5.2 and FlightDrag 1.25 are second only to STA_Eta2_ActisInterceptor's
            // 5.5 and 1.2.
            delta7bShipFlight.RotationSpeed = 5.2f;
            delta7bShipFlight.FlightDrag = 1.25f;
            delta7bShipFlight.FlightAngularDrag = 8f;
            // This craft sets no input-blocking or hover fields; those keep their existing
            // component values.
            delta7bShipFlight.EnableVisualSwap = true;
            delta7bShipFlight.GroundVisualName = "visual_ground";
            delta7bShipFlight.FlightVisualName = "visual_flight";
            // The same SurfaceEffects lookup as for the earlier craft.
            Transform delta7bSurfaceEffects = Utils.FindChild(STA_Delta7B.Prefab.transform, "SurfaceEffects", Utils.IterativeSearchType.DepthFirst);
            if (delta7bSurfaceEffects != null)
            {
                delta7bSurfaceEffects.gameObject.SetActive(false);
            }
            ShipFlightHUD delta7bHUD = STA_Delta7B.Prefab.GetComponent<ShipFlightHUD>();
            if (delta7bHUD == null)
            {
                delta7bHUD = STA_Delta7B.Prefab.AddComponent<ShipFlightHUD>();
            }
            delta7bHUD.ShowCustomHUD = true;
            delta7bHUD.ShowOnlyWhileFlying = false;
            // The title differs per craft; the size settings follow the 260-wide layout.
            delta7bHUD.HudTitle = "DELTA-7B";
            delta7bHUD.HideVanillaShipHUD = true;
            delta7bHUD.HideOnlyWhileFlying = false;
            delta7bHUD.AnchorBottomCenter = true;
            delta7bHUD.Width = 260f;
            delta7bHUD.Height = 92f;
            delta7bHUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // Delta-7B dual thruster mesh effects
            // -----------------------------------------------------------------
            ShipFlightDualThrusterMeshEffects delta7bDualThrusterEffects =
                STA_Delta7B.Prefab.GetComponent<ShipFlightDualThrusterMeshEffects>();

            if (delta7bDualThrusterEffects == null)
            {
                delta7bDualThrusterEffects =
                    STA_Delta7B.Prefab.AddComponent<ShipFlightDualThrusterMeshEffects>();
            }

            delta7bDualThrusterEffects.EnableEffects = true;
            delta7bDualThrusterEffects.PlayForEveryone = true;
            delta7bDualThrusterEffects.IdleThrusterRootName = "vfx_delta7b_fire_idle";
            delta7bDualThrusterEffects.BoostThrusterRootName = "vfx_delta7b_fire_boost";
            delta7bDualThrusterEffects.BoostThreshold = 0.05f;
            delta7bDualThrusterEffects.BoostSpeedExtra = 3f;
            delta7bDualThrusterEffects.ScrollTexture = true;
            // The boost scroll rate −3.5 is 3.5 times the idle rate −1, above STA_Razor's factor
            // of 3.
            delta7bDualThrusterEffects.IdleScrollSpeed = new Vector2(0f, -1f);
            delta7bDualThrusterEffects.BoostScrollSpeed = new Vector2(0f, -3.5f);

            // -----------------------------------------------------------------
            // Delta-7B flight sound effects
            // -----------------------------------------------------------------
            ShipFlightSoundEffects delta7bSoundEffects =
                STA_Delta7B.Prefab.GetComponent<ShipFlightSoundEffects>();

            if (delta7bSoundEffects == null)
            {
                delta7bSoundEffects = STA_Delta7B.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            delta7bSoundEffects.EnableSounds = true;
            delta7bSoundEffects.PlayForEveryone = true;
            // STA_Delta7B has its own sfx_delta7b clip set.
            delta7bSoundEffects.StartSoundName = "sfx_delta7b_start";
            delta7bSoundEffects.LoopSoundName = "sfx_delta7b_loop";
            delta7bSoundEffects.BoostSoundName = "sfx_delta7b_boost";
            delta7bSoundEffects.StopSoundName = "sfx_delta7b_stop";
            delta7bSoundEffects.BoostSpeedExtra = 3f;
            delta7bSoundEffects.BoostLocalThreshold = 0.05f;

            // -------------------------------------------------------------
            // TIE Fighter - Imperial star fighter
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_TIE = new PieceManager.BuildPiece("vehicles", "STA_CazaTIE", "assets");
            STA_TIE.Name.English("TIE Fighter");
            STA_TIE.Name.Spanish("Caza TIE");
            STA_TIE.Description.English("A fast Imperial starfighter with twin ion engines, designed for rapid attacks and high-speed pursuit.");
            STA_TIE.Description.Spanish("Un veloz caza Imperial con motores iónicos gemelos, diseñado para ataques rápidos y persecuciones a gran velocidad.");
            // 25 ORV_Plastoide is the smallest amount of that item among the craft that use it.
            STA_TIE.RequiredItems.Add("Iron", 35, true);
            STA_TIE.RequiredItems.Add("BlackMetal", 20, true);
            STA_TIE.RequiredItems.Add("ORV_Plastoide", 25, true);
            STA_TIE.RequiredItems.Add("STA_Energybatery", 100, true);
            STA_TIE.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_TIE.Crafting.Set("piece_workbench");
            STA_TIE.Tool.Add("Starwarshammer");
            STA_TIE.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
                NoConfig = false
            };
            // Like STA_Delta7B, this craft sets no input-blocking or hover fields, and it has no
            // thruster component.
            ShipFlight tieFighterShipFlight = STA_TIE.Prefab.GetComponent<ShipFlight>();
            if (tieFighterShipFlight == null)
            {
                tieFighterShipFlight = STA_TIE.Prefab.AddComponent<ShipFlight>();
            }
            tieFighterShipFlight.ToggleFlightKey = KeyCode.F;
            tieFighterShipFlight.UpKey = KeyCode.R;
            tieFighterShipFlight.DownKey = KeyCode.LeftControl;
            // Forward 56 is third fastest, after STA_Eta2_ActisInterceptor and STA_Delta7B.
            tieFighterShipFlight.ForwardSpeed = 56f;
            tieFighterShipFlight.BackwardSpeed = 22f;
            tieFighterShipFlight.StrafeSpeed = 32f;
            tieFighterShipFlight.UpSpeed = 38f;
            tieFighterShipFlight.DownSpeed = 30f;
            tieFighterShipFlight.Acceleration = 80f;
            tieFighterShipFlight.EnableForwardHoldBoost = true;
            tieFighterShipFlight.BoostKey = KeyCode.LeftShift;
            // Boost 108 is 52 above forward 56, about 1.93 times it, with a 2.8 build-up time.
            tieFighterShipFlight.ForwardBoostSpeed = 108f;
            tieFighterShipFlight.ForwardBoostBuildUpTime = 2.8f;
            tieFighterShipFlight.ForwardBoostAcceleration = 145f;
            tieFighterShipFlight.UseCameraDirection = true;
            tieFighterShipFlight.RotationSpeed = 4.5f;
            tieFighterShipFlight.FlightDrag = 1.4f;
            tieFighterShipFlight.FlightAngularDrag = 8f;
            tieFighterShipFlight.EnableVisualSwap = true;
            tieFighterShipFlight.GroundVisualName = "visual_ground";
            tieFighterShipFlight.FlightVisualName = "visual_flight";
            // The same SurfaceEffects lookup as for the earlier craft.
            Transform tieFighterSurfaceEffects = Utils.FindChild(STA_TIE.Prefab.transform, "SurfaceEffects", Utils.IterativeSearchType.DepthFirst);
            if (tieFighterSurfaceEffects != null)
            {
                tieFighterSurfaceEffects.gameObject.SetActive(false);
            }
            ShipFlightHUD tieFighterHUD = STA_TIE.Prefab.GetComponent<ShipFlightHUD>();
            if (tieFighterHUD == null)
            {
                tieFighterHUD = STA_TIE.Prefab.AddComponent<ShipFlightHUD>();
            }
            tieFighterHUD.ShowCustomHUD = true;
            tieFighterHUD.ShowOnlyWhileFlying = false;
            tieFighterHUD.HudTitle = "TIE FIGHTER";
            tieFighterHUD.HideVanillaShipHUD = true;
            tieFighterHUD.HideOnlyWhileFlying = false;
            tieFighterHUD.AnchorBottomCenter = true;
            // Width 240, narrower than the 260 used by the first four craft.
            tieFighterHUD.Width = 240f;
            tieFighterHUD.Height = 92f;
            tieFighterHUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // TIE Fighter flight sound effects
            // -----------------------------------------------------------------

            ShipFlightSoundEffects tieFighterSoundEffects =
                STA_TIE.Prefab.GetComponent<ShipFlightSoundEffects>();

            if (tieFighterSoundEffects == null)
            {
                tieFighterSoundEffects = STA_TIE.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            tieFighterSoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            tieFighterSoundEffects.PlayForEveryone = true;

            // STA_TIE has its own sfx_cazatie clip set.
            tieFighterSoundEffects.StartSoundName = "sfx_cazatie_start";
            tieFighterSoundEffects.LoopSoundName = "sfx_cazatie_loop";
            tieFighterSoundEffects.BoostSoundName = "sfx_cazatie_boost";
            tieFighterSoundEffects.StopSoundName = "sfx_cazatie_stop";

            tieFighterSoundEffects.BoostSpeedExtra = 3f;

            tieFighterSoundEffects.BoostLocalThreshold = 0.05f;

            // -------------------------------------------------------------
            // X-wing T-65
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_Xwing = new PieceManager.BuildPiece("vehicles", "STA_xwing", "assets");
            STA_Xwing.Name.English("T-65 X-wing Starfighter");
            STA_Xwing.Name.Spanish("Caza Ala-X T-65");
            STA_Xwing.Description.English("A legendary Rebel starfighter with four laser cannons and high maneuverability.");
            STA_Xwing.Description.Spanish("Un legendario caza Rebelde con cuatro cañones láser y gran maniobrabilidad.");
            // Recipe of 40 Iron, 25 BlackMetal, 30 ORV_Plastoide and 100 batteries.
            STA_Xwing.RequiredItems.Add("Iron", 40, true);
            STA_Xwing.RequiredItems.Add("BlackMetal", 25, true);
            STA_Xwing.RequiredItems.Add("ORV_Plastoide", 30, true);
            STA_Xwing.RequiredItems.Add("STA_Energybatery", 100, true);
            STA_Xwing.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_Xwing.Crafting.Set("piece_workbench");
            STA_Xwing.Tool.Add("Starwarshammer");
            STA_Xwing.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };
            ShipFlight xwingShipFlight = STA_Xwing.Prefab.GetComponent<ShipFlight>();
            if (xwingShipFlight == null)
            {
                xwingShipFlight = STA_Xwing.Prefab.AddComponent<ShipFlight>();
            }
            xwingShipFlight.ToggleFlightKey = KeyCode.F;
            xwingShipFlight.UpKey = KeyCode.R;
            xwingShipFlight.DownKey = KeyCode.LeftControl;
            xwingShipFlight.ForwardSpeed = 48f;
            // EnableForwardHoldBoost is not assigned for this craft, so it keeps the value the
            // component already holds, while the boost fields are still set. ForwardBoostSpeed 96
            // is exactly twice ForwardSpeed 48.
            xwingShipFlight.ForwardBoostSpeed = 96f;
            xwingShipFlight.ForwardBoostBuildUpTime = 3f;
            xwingShipFlight.ForwardBoostAcceleration = 130f;
            xwingShipFlight.BoostKey = KeyCode.LeftShift;
            xwingShipFlight.BackwardSpeed = 20f;
            xwingShipFlight.StrafeSpeed = 30f;
            xwingShipFlight.UpSpeed = 35f;
            xwingShipFlight.DownSpeed = 28f;
            xwingShipFlight.Acceleration = 70f;
            xwingShipFlight.UseCameraDirection = true;
            xwingShipFlight.RotationSpeed = 4f;
            xwingShipFlight.FlightDrag = 1.5f;
            xwingShipFlight.FlightAngularDrag = 8f;
            // This craft has no SurfaceEffects step and no input-blocking or hover fields.
            xwingShipFlight.EnableVisualSwap = true;
            xwingShipFlight.GroundVisualName = "visual_ground";
            xwingShipFlight.FlightVisualName = "visual_flight";
            ShipFlightHUD xwingHUD = STA_Xwing.Prefab.GetComponent<ShipFlightHUD>();
            if (xwingHUD == null)
            {
                xwingHUD = STA_Xwing.Prefab.AddComponent<ShipFlightHUD>();
            }
            xwingHUD.ShowCustomHUD = true;
            xwingHUD.ShowOnlyWhileFlying = false;
            xwingHUD.HudTitle = "X-WING";
            xwingHUD.HideVanillaShipHUD = true;
            xwingHUD.HideOnlyWhileFlying = false;
            xwingHUD.AnchorBottomCenter = true;
            // Width 240, as on STA_TIE.
            xwingHUD.Width = 240f;
            xwingHUD.Height = 92f;
            xwingHUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // X-WING dual thruster mesh effects
            // -----------------------------------------------------------------
            ShipFlightDualThrusterMeshEffects xwingDualThrusterEffects =
                STA_Xwing.Prefab.GetComponent<ShipFlightDualThrusterMeshEffects>();

            if (xwingDualThrusterEffects == null)
            {
                xwingDualThrusterEffects =
                    STA_Xwing.Prefab.AddComponent<ShipFlightDualThrusterMeshEffects>();
            }

            xwingDualThrusterEffects.EnableEffects = true;

            // Mostrar efectos para todos los jugadores.
            xwingDualThrusterEffects.PlayForEveryone = true;

            // Roots visuales del modelo del X-wing.
            xwingDualThrusterEffects.IdleThrusterRootName = "vfx_xwing_fire_idle";
            xwingDualThrusterEffects.BoostThrusterRootName = "vfx_xwing_fire_boost";

            xwingDualThrusterEffects.BoostThreshold = 0.05f;
            xwingDualThrusterEffects.BoostSpeedExtra = 3f;

            // Desplazamiento de textura.
            xwingDualThrusterEffects.ScrollTexture = true;
            // Idle −1.2 and boost −3.8, about 3.17 times apart; STA_Eta2_ActisInterceptor uses the
            // same pair.
            xwingDualThrusterEffects.IdleScrollSpeed = new Vector2(0f, -1.2f);
            xwingDualThrusterEffects.BoostScrollSpeed = new Vector2(0f, -3.8f);

            // -----------------------------------------------------------------
            // X-wing flight sound effects
            // -----------------------------------------------------------------

            ShipFlightSoundEffects xwingSoundEffects =
                STA_Xwing.Prefab.GetComponent<ShipFlightSoundEffects>();

            if (xwingSoundEffects == null)
            {
                xwingSoundEffects = STA_Xwing.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            xwingSoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            xwingSoundEffects.PlayForEveryone = true;

            // STA_Xwing has its own sfx_xwing clip set.
            xwingSoundEffects.StartSoundName = "sfx_xwing_start";
            xwingSoundEffects.LoopSoundName = "sfx_xwing_loop";
            xwingSoundEffects.BoostSoundName = "sfx_xwing_boost";
            xwingSoundEffects.StopSoundName = "sfx_xwing_stop";

            xwingSoundEffects.BoostSpeedExtra = 3f;

            xwingSoundEffects.BoostLocalThreshold = 0.05f;

            // -------------------------------------------------------------
            // Raider1Fly - speeder bike voladora
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_Naveraider1_fly = new PieceManager.BuildPiece("vehicles", "STA_Naveraider1_fly", "assets");
            STA_Naveraider1_fly.Name.English("Raider Speeder Bike");
            STA_Naveraider1_fly.Name.Spanish("Moto Raider Voladora");
            STA_Naveraider1_fly.Description.English("A fast speeder bike adapted for atmospheric flight.");
            STA_Naveraider1_fly.Description.Spanish("Una moto speeder rápida adaptada para vuelo atmosférico.");
            // A three-item recipe using FineWood and no BlackMetal or ORV_Plastoide. Its 50
            // batteries are the lowest battery cost of any craft.
            STA_Naveraider1_fly.RequiredItems.Add("Iron", 20, true);
            STA_Naveraider1_fly.RequiredItems.Add("FineWood", 20, true);
            STA_Naveraider1_fly.RequiredItems.Add("STA_Energybatery", 50, true);
            STA_Naveraider1_fly.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_Naveraider1_fly.Crafting.Set("piece_workbench");
            STA_Naveraider1_fly.Tool.Add("Starwarshammer");
            STA_Naveraider1_fly.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };
            // Like STA_Xwing, this craft has no SurfaceEffects step, no input blocking, no hover
            // fields and no thruster component.
            ShipFlight raider1Ship = STA_Naveraider1_fly.Prefab.GetComponent<ShipFlight>();
            if (raider1Ship == null)
            {
                raider1Ship = STA_Naveraider1_fly.Prefab.AddComponent<ShipFlight>();
            }
            raider1Ship.ToggleFlightKey = KeyCode.F;
            raider1Ship.UpKey = KeyCode.R;
            raider1Ship.DownKey = KeyCode.LeftControl;
            // Forward 36 is the lowest of the eight craft. Boost 68 is 32 above it, the same
            // margin as STA_LAATi, and EnableForwardHoldBoost is again left unassigned, as on
            // STA_Xwing.
            raider1Ship.ForwardSpeed = 36f;
            raider1Ship.ForwardBoostSpeed = 68f;
            raider1Ship.ForwardBoostBuildUpTime = 2.5f;
            raider1Ship.ForwardBoostAcceleration = 100f;
            raider1Ship.BoostKey = KeyCode.LeftShift;
            raider1Ship.BackwardSpeed = 18f;
            raider1Ship.StrafeSpeed = 22f;
            raider1Ship.UpSpeed = 28f;
            raider1Ship.DownSpeed = 22f;
            raider1Ship.Acceleration = 55f;
            // LimitAltitude and its four companion values appear only on this craft: a cap of 30,
            // a slowdown distance of 4, a recovery margin of 2 and a descent speed of 5.
            raider1Ship.LimitAltitude = true;
            raider1Ship.MaxAltitudeAboveSurface = 30f;
            raider1Ship.AltitudeSlowdownDistance = 4f;
            raider1Ship.AltitudeRecoveryMargin = 2f;
            raider1Ship.AltitudeDescentSpeed = 5f;
            raider1Ship.UseCameraDirection = true;
            raider1Ship.RotationSpeed = 3f;
            // FlightDrag 2 is the highest of the eight craft.
            raider1Ship.FlightDrag = 2f;
            raider1Ship.FlightAngularDrag = 8f;
            raider1Ship.EnableVisualSwap = true;
            raider1Ship.GroundVisualName = "visual_ground";
            raider1Ship.FlightVisualName = "visual_flight";
            ShipFlightHUD raider1HUD = STA_Naveraider1_fly.Prefab.GetComponent<ShipFlightHUD>();
            if (raider1HUD == null)
            {
                raider1HUD = STA_Naveraider1_fly.Prefab.AddComponent<ShipFlightHUD>();
            }
            raider1HUD.ShowCustomHUD = true;
            raider1HUD.ShowOnlyWhileFlying = false;
            // The title is RAIDER, and the width is 240.
            raider1HUD.HudTitle = "RAIDER";
            raider1HUD.HideVanillaShipHUD = true;
            raider1HUD.HideOnlyWhileFlying = false;
            raider1HUD.AnchorBottomCenter = true;
            raider1HUD.Width = 240f;
            raider1HUD.Height = 92f;
            raider1HUD.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // Raider1Fly flight sound effects
            // -----------------------------------------------------------------

            ShipFlightSoundEffects raider1FlySoundEffects =
                STA_Naveraider1_fly.Prefab.GetComponent<ShipFlightSoundEffects>();

            if (raider1FlySoundEffects == null)
            {
                raider1FlySoundEffects =
                    STA_Naveraider1_fly.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            raider1FlySoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            raider1FlySoundEffects.PlayForEveryone = true;

            // STA_Naveraider1_fly has its own sfx_speeder clip set.
            raider1FlySoundEffects.StartSoundName = "sfx_speeder_start";
            raider1FlySoundEffects.LoopSoundName = "sfx_speeder_loop";
            raider1FlySoundEffects.BoostSoundName = "sfx_speeder_boost";
            raider1FlySoundEffects.StopSoundName = "sfx_speeder_stop";

            raider1FlySoundEffects.BoostSpeedExtra = 3f;

            raider1FlySoundEffects.BoostLocalThreshold = 0.05f;

            // -------------------------------------------------------------
            // Naveeta2Actis - Interceptor Jedi animado
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_Eta2_ActisInterceptor = new PieceManager.BuildPiece("vehicles", "STA_Eta2_ActisInterceptor", "assets");
            STA_Eta2_ActisInterceptor.Name.English("Eta-2 Actis-class Interceptor");
            STA_Eta2_ActisInterceptor.Name.Spanish("Interceptor Eta-2 clase Actis");
            STA_Eta2_ActisInterceptor.Description.English("A fast and agile Jedi interceptor designed for high-speed atmospheric combat.");
            STA_Eta2_ActisInterceptor.Description.Spanish("Un interceptor Jedi rápido y ágil diseñado para combate atmosférico a gran velocidad.");
            // Same recipe as STA_Delta7B except for BlackMetal, which is 25 instead of 20.
            STA_Eta2_ActisInterceptor.RequiredItems.Add("Iron", 35, true);
            STA_Eta2_ActisInterceptor.RequiredItems.Add("BlackMetal", 25, true);
            STA_Eta2_ActisInterceptor.RequiredItems.Add("ORV_Plastoide", 30, true);
            STA_Eta2_ActisInterceptor.RequiredItems.Add("STA_Energybatery", 100, true);
            STA_Eta2_ActisInterceptor.Category.Set(PieceManager.BuildPieceCategory.Misc);
            STA_Eta2_ActisInterceptor.Crafting.Set("piece_workbench");
            STA_Eta2_ActisInterceptor.Tool.Add("Starwarshammer");
            STA_Eta2_ActisInterceptor.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // --- Componente animador ---
            ShipFlightChildSingleAnimation Eta2AnimChild = STA_Eta2_ActisInterceptor.Prefab.GetComponent<ShipFlightChildSingleAnimation>();
            // The animation component is fetched or added before ShipFlight, and this is the only
            // craft that gets one.
            if (Eta2AnimChild == null)
            {
                Eta2AnimChild = STA_Eta2_ActisInterceptor.Prefab.AddComponent<ShipFlightChildSingleAnimation>();
            }
            Eta2AnimChild.EnableAnimator = true;
            // The child and the animator state are given by exact name. IdleSpeed 0 against
            // FlyingSpeed 1 is set together with ResetWhenNotFlying true.
            Eta2AnimChild.AnimatedChildName = "Arturitoroot";
            Eta2AnimChild.AnimationStateName = "DroidSpin";
            Eta2AnimChild.FlyingSpeed = 1.0f;
            Eta2AnimChild.IdleSpeed = 0.0f;
            Eta2AnimChild.ResetWhenNotFlying = true;

            // --- Componente de vuelo principal ---
            ShipFlight Eta2ActisShip = STA_Eta2_ActisInterceptor.Prefab.GetComponent<ShipFlight>();
            if (Eta2ActisShip == null)
            {
                Eta2ActisShip = STA_Eta2_ActisInterceptor.Prefab.AddComponent<ShipFlight>();
            }
            Eta2ActisShip.ToggleFlightKey = KeyCode.F;
            Eta2ActisShip.UpKey = KeyCode.R;
            Eta2ActisShip.DownKey = KeyCode.LeftControl;
            // Forward 65.6, strafe 40, up 44 and acceleration 95 are the highest of the eight
            // craft; backward 24 and down 34 tie STA_Delta7B.
            Eta2ActisShip.ForwardSpeed = 65.6f;
            Eta2ActisShip.BackwardSpeed = 24f;
            Eta2ActisShip.StrafeSpeed = 40f;
            Eta2ActisShip.UpSpeed = 44f;
            Eta2ActisShip.DownSpeed = 34f;
            Eta2ActisShip.Acceleration = 95f;
            Eta2ActisShip.EnableForwardHoldBoost = true;
            Eta2ActisShip.BoostKey = KeyCode.LeftShift;
            // Boost 124 is 58.4 above forward 65.6, about 1.89 times it. Its 2.2 build-up time is
            // the shortest and its boost acceleration of 165 the highest of the eight craft.
            Eta2ActisShip.ForwardBoostSpeed = 124f;
            Eta2ActisShip.ForwardBoostBuildUpTime = 2.2f;
            Eta2ActisShip.ForwardBoostAcceleration = 165f;
            Eta2ActisShip.UseCameraDirection = true;
            // RotationSpeed 5.5 is the highest and FlightDrag 1.2 the lowest of the eight craft.
            Eta2ActisShip.RotationSpeed = 5.5f;
            Eta2ActisShip.FlightDrag = 1.2f;
            Eta2ActisShip.FlightAngularDrag = 8f;
            Eta2ActisShip.EnableVisualSwap = true;
            Eta2ActisShip.GroundVisualName = "visual_ground";
            Eta2ActisShip.FlightVisualName = "visual_flight";

            // Bloqueo de teclas durante el pilotaje
            Eta2ActisShip.BlockVanillaInputsWhileControlling = true;
            // The same seven input-blocking values as the three transports.
            Eta2ActisShip.BlockInputsOnlyWhileFlying = false;
            Eta2ActisShip.BlockJumpInput = true;
            Eta2ActisShip.BlockCrouchInput = true;
            Eta2ActisShip.BlockAttackInput = true;
            Eta2ActisShip.BlockSecondaryAttackInput = true;
            Eta2ActisShip.BlockBlockInput = true;

            // --- Componente de la HUD ---
            ShipFlightHUD Eta2ActisHUDs = STA_Eta2_ActisInterceptor.Prefab.GetComponent<ShipFlightHUD>();
            if (Eta2ActisHUDs == null)
            {
                Eta2ActisHUDs = STA_Eta2_ActisInterceptor.Prefab.AddComponent<ShipFlightHUD>();
            }
            Eta2ActisHUDs.ShowCustomHUD = true;
            Eta2ActisHUDs.ShowOnlyWhileFlying = false;
            Eta2ActisHUDs.HudTitle = "ETA-2 ACTIS";
            Eta2ActisHUDs.HideVanillaShipHUD = true;
            Eta2ActisHUDs.HideOnlyWhileFlying = false;
            Eta2ActisHUDs.AnchorBottomCenter = true;
            // Width 250, used by this craft alone.
            Eta2ActisHUDs.Width = 250f;
            Eta2ActisHUDs.Height = 92f;
            Eta2ActisHUDs.BottomOffset = 170f;

            // -----------------------------------------------------------------
            // Eta-2 Actis flight sound effects
            // -----------------------------------------------------------------

            ShipFlightSoundEffects eta2ActisSoundEffects =
                STA_Eta2_ActisInterceptor.Prefab.GetComponent<ShipFlightSoundEffects>();

            if (eta2ActisSoundEffects == null)
            {
                eta2ActisSoundEffects =
                    STA_Eta2_ActisInterceptor.Prefab.AddComponent<ShipFlightSoundEffects>();
            }

            eta2ActisSoundEffects.EnableSounds = true;

            // Reproducir para todos los jugadores de la sesión.
            eta2ActisSoundEffects.PlayForEveryone = true;

            // STA_Eta2_ActisInterceptor has its own sfx_Eta2 clip set.
            eta2ActisSoundEffects.StartSoundName = "sfx_Eta2_start";
            eta2ActisSoundEffects.LoopSoundName = "sfx_Eta2_loop";
            eta2ActisSoundEffects.BoostSoundName = "sfx_Eta2_boost";
            eta2ActisSoundEffects.StopSoundName = "sfx_Eta2_stop";

            eta2ActisSoundEffects.BoostSpeedExtra = 3f;

            eta2ActisSoundEffects.BoostLocalThreshold = 0.05f;

            // -----------------------------------------------------------------
            // Eta-2 Actis dual thruster mesh effects
            // -----------------------------------------------------------------
            ShipFlightDualThrusterMeshEffects eta2ActisDualThrusterEffects =
                STA_Eta2_ActisInterceptor.Prefab.GetComponent<ShipFlightDualThrusterMeshEffects>();

            if (eta2ActisDualThrusterEffects == null)
            {
                eta2ActisDualThrusterEffects =
                    STA_Eta2_ActisInterceptor.Prefab.AddComponent<ShipFlightDualThrusterMeshEffects>();
            }

            eta2ActisDualThrusterEffects.EnableEffects = true;

            // Mostrar efectos para todos los jugadores.
            eta2ActisDualThrusterEffects.PlayForEveryone = true;

            // Roots visuales del modelo del Eta-2 Actis.
            eta2ActisDualThrusterEffects.IdleThrusterRootName = "vfx_eta_fire_idle";
            // Roots vfx_eta_fire_idle and vfx_eta_fire_boost; the scroll rates below equal
            // STA_Xwing's.
            eta2ActisDualThrusterEffects.BoostThrusterRootName = "vfx_eta_fire_boost";

            eta2ActisDualThrusterEffects.BoostThreshold = 0.05f;
            eta2ActisDualThrusterEffects.BoostSpeedExtra = 3f;

            // Desplazamiento de textura.
            eta2ActisDualThrusterEffects.ScrollTexture = true;
            eta2ActisDualThrusterEffects.IdleScrollSpeed = new Vector2(0f, -1.2f);
            eta2ActisDualThrusterEffects.BoostScrollSpeed = new Vector2(0f, -3.8f);

            // -----------------------------------------------------
            // Starforge Anvil - Estación avanzada
            // -----------------------------------------------------
            PieceManager.BuildPiece forjaEstelar = new PieceManager.BuildPiece("vikingoldrepublic", "ForjaEstelar", "assets");
            // The forge and the nine pieces after it come from the vikingoldrepublic bundle, not
            // from vehicles.
            forjaEstelar.Name.English("Starforge Anvil");
            forjaEstelar.Name.Spanish("Yunque de la Forja Estelar");
            forjaEstelar.Description.English("A sophisticated crafting station capable of forging advanced components and rare materials from across the galaxy. Essential for high-tier production.");
            forjaEstelar.Description.Spanish("Una estación de forja altamente avanzada capaz de crear componentes tecnológicos y materiales raros de toda la galaxia. Esencial para la producción de alto nivel.");
            // A two-item recipe: one ORV_PAD and 10 Iron.
            forjaEstelar.RequiredItems.Add("ORV_PAD", 1, true);
            forjaEstelar.RequiredItems.Add("Iron", 10, true);
            // The forge itself needs only a workbench. The nine pieces below set "ForjaEstelar",
            // this piece's prefab name, as their station, so they can be built only near a placed
            // forge, and that string must stay equal to the prefab name passed to BuildPiece here.
            forjaEstelar.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            forjaEstelar.Crafting.Set("piece_workbench");
            forjaEstelar.Tool.Add("Starwarshammer");
            forjaEstelar.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_Imperialcrateexp - Caja Imperial
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_Imperialcrateexp = new PieceManager.BuildPiece("vikingoldrepublic", "STA_Imperialcrateexp", "assets");
            STA_Imperialcrateexp.Name.English("Imperial Supply Crate");
            STA_Imperialcrateexp.Name.Spanish("Caja de Suministros Imperial");
            STA_Imperialcrateexp.Description.English("A standard issue Imperial cargo crate, often used to transport equipment, rations, or even sensitive data. Contents unknown.");
            STA_Imperialcrateexp.Description.Spanish("Una caja de carga estándar del Imperio, usada para transportar equipo, raciones o incluso datos clasificados. Contenido desconocido.");
            // The cheapest of the forge-built pieces: 1 ORV_PAD, 8 Iron, 8 ORV_Plastoide and 1
            // Beskaringot.
            STA_Imperialcrateexp.RequiredItems.Add("ORV_PAD", 1, true);
            STA_Imperialcrateexp.RequiredItems.Add("Iron", 8, true);
            STA_Imperialcrateexp.RequiredItems.Add("ORV_Plastoide", 8, true);
            STA_Imperialcrateexp.RequiredItems.Add("Beskaringot", 1, true);
            STA_Imperialcrateexp.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            // The station string matches the forge's prefab name; every forge-built piece uses it
            // in the same way.
            STA_Imperialcrateexp.Crafting.Set("ForjaEstelar");
            STA_Imperialcrateexp.Tool.Add("Starwarshammer");
            STA_Imperialcrateexp.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_rackempireexp1 - Estante Imperial de Armas
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_rackempireexp1 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_rackempireexp1", "assets");
            STA_rackempireexp1.Name.English("Imperial Weapon Rack");
            STA_rackempireexp1.Name.Spanish("Estante Imperial de Armas");
            STA_rackempireexp1.Description.English("A sturdy rack designed to hold Imperial blasters and rifles, commonly found in garrisons and armories.");
            STA_rackempireexp1.Description.Spanish("Un soporte resistente diseñado para almacenar blásters y rifles imperiales. Común en guarniciones y arsenales del Imperio.");
            // 2 ORV_PAD, 8 Iron, 10 ORV_Plastoide and 2 Beskaringot.
            STA_rackempireexp1.RequiredItems.Add("ORV_PAD", 2, true);
            STA_rackempireexp1.RequiredItems.Add("Iron", 8, true);
            STA_rackempireexp1.RequiredItems.Add("ORV_Plastoide", 10, true);
            STA_rackempireexp1.RequiredItems.Add("Beskaringot", 2, true);
            STA_rackempireexp1.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_rackempireexp1.Crafting.Set("ForjaEstelar");
            STA_rackempireexp1.Tool.Add("Starwarshammer");
            STA_rackempireexp1.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_containerkybercrystalxp3 - Contenedor de Cristales Kyber
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_containerkybercrystalxp3 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_containerkybercrystalxp3", "assets");
            STA_containerkybercrystalxp3.Name.English("Kyber Crystal Containment Unit");
            STA_containerkybercrystalxp3.Name.Spanish("Contenedor de Cristales Kyber");
            STA_containerkybercrystalxp3.Description.English("A specialized container designed to safely store and transport unstable Kyber crystals, essential components for lightsabers and superweapons.");
            STA_containerkybercrystalxp3.Description.Spanish("Un contenedor especializado para almacenar y transportar cristales Kyber inestables, esenciales para sables láser y superarmas.");
            STA_containerkybercrystalxp3.RequiredItems.Add("ORV_PAD", 2, true);
            STA_containerkybercrystalxp3.RequiredItems.Add("Silver", 10, true);
            // The only piece in this method that asks for Silver or ORV_CristalKeyberBlue.
            STA_containerkybercrystalxp3.RequiredItems.Add("ORV_CristalKeyberBlue", 3, true);
            STA_containerkybercrystalxp3.RequiredItems.Add("Beskaringot", 3, true);
            STA_containerkybercrystalxp3.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_containerkybercrystalxp3.Crafting.Set("ForjaEstelar");
            STA_containerkybercrystalxp3.Tool.Add("Starwarshammer");
            STA_containerkybercrystalxp3.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_WelderRackYavinlxp2 - Estación de Soldadura Rebelde
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_WelderRackYavinlxp2 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_WelderRackYavinlxp2", "assets");
            STA_WelderRackYavinlxp2.Name.English("Rebel Welding Station");
            STA_WelderRackYavinlxp2.Name.Spanish("Estación de Soldadura Rebelde");
            STA_WelderRackYavinlxp2.Description.English("A basic but effective welding station, often improvised by Rebel engineers for quick repairs and fabrication in makeshift bases like Yavin 4.");
            STA_WelderRackYavinlxp2.Description.Spanish("Una estación de soldadura improvisada pero funcional, utilizada por ingenieros rebeldes para reparaciones rápidas en bases como Yavin IV.");
            // 3 ORV_PAD, 10 BlackMetal, 10 ORV_Plastoide and 4 Beskaringot.
            STA_WelderRackYavinlxp2.RequiredItems.Add("ORV_PAD", 3, true);
            STA_WelderRackYavinlxp2.RequiredItems.Add("BlackMetal", 10, true);
            STA_WelderRackYavinlxp2.RequiredItems.Add("ORV_Plastoide", 10, true);
            STA_WelderRackYavinlxp2.RequiredItems.Add("Beskaringot", 4, true);
            STA_WelderRackYavinlxp2.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_WelderRackYavinlxp2.Crafting.Set("ForjaEstelar");
            STA_WelderRackYavinlxp2.Tool.Add("Starwarshammer");
            STA_WelderRackYavinlxp2.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_StarWarsEnergyCelllxp4 - Celda de Energía de Alta Capacidad
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_StarWarsEnergyCelllxp4 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_StarWarsEnergyCelllxp4", "assets");
            STA_StarWarsEnergyCelllxp4.Name.English("High-Capacity Energy Cell");
            STA_StarWarsEnergyCelllxp4.Name.Spanish("Celda de Energía de Alta Capacidad");
            STA_StarWarsEnergyCelllxp4.Description.English("A robust energy cell, commonly used to power turrets, droids, and small starship systems throughout the galaxy.");
            STA_StarWarsEnergyCelllxp4.Description.Spanish("Una celda de energía robusta usada para alimentar torretas, droides y sistemas de naves pequeñas a lo largo de la galaxia.");
            // The only forge-built piece with neither ORV_Plastoide nor Beskaringot; it takes
            // Eitr, SurtlingCore and Carapace instead.
            STA_StarWarsEnergyCelllxp4.RequiredItems.Add("ORV_PAD", 3, true);
            STA_StarWarsEnergyCelllxp4.RequiredItems.Add("Eitr", 10, true);
            STA_StarWarsEnergyCelllxp4.RequiredItems.Add("SurtlingCore", 10, true);
            STA_StarWarsEnergyCelllxp4.RequiredItems.Add("Carapace", 10, true);
            STA_StarWarsEnergyCelllxp4.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_StarWarsEnergyCelllxp4.Crafting.Set("ForjaEstelar");
            STA_StarWarsEnergyCelllxp4.Tool.Add("Starwarshammer");
            STA_StarWarsEnergyCelllxp4.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_pipdroidlxp5 - Puerto de Carga para Droide Astromecánico
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_pipdroidlxp5 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_pipdroidlxp5", "assets");
            STA_pipdroidlxp5.Name.English("Astromech Droid Charging Port");
            STA_pipdroidlxp5.Name.Spanish("Puerto de Carga para Droide Astromecánico");
            STA_pipdroidlxp5.Description.English("A universal charging port compatible with most astromech droids, crucial for maintaining droid functionality during long missions.");
            STA_pipdroidlxp5.Description.Spanish("Un puerto de carga universal compatible con la mayoría de los droides astromecánicos, esencial para mantener su funcionamiento durante misiones prolongadas.");
            // FlametalNew first appears here and is also used by the monitor, the GNK piece and
            // the holoconsole table.
            STA_pipdroidlxp5.RequiredItems.Add("ORV_PAD", 5, true);
            STA_pipdroidlxp5.RequiredItems.Add("FlametalNew", 20, true);
            STA_pipdroidlxp5.RequiredItems.Add("ORV_Plastoide", 20, true);
            STA_pipdroidlxp5.RequiredItems.Add("Beskaringot", 7, true);
            STA_pipdroidlxp5.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_pipdroidlxp5.Crafting.Set("ForjaEstelar");
            STA_pipdroidlxp5.Tool.Add("Starwarshammer");
            STA_pipdroidlxp5.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_mornitorscienticxp6 - Monitor Científico Avanzado
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_mornitorscienticxp6 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_mornitorscienticxp6", "assets");
            STA_mornitorscienticxp6.Name.English("Advanced Scientific Monitor");
            STA_mornitorscienticxp6.Name.Spanish("Monitor Científico Avanzado");
            STA_mornitorscienticxp6.Description.English("A high-resolution display with integrated scanners, essential for analyzing biological and technological data.");
            STA_mornitorscienticxp6.Description.Spanish("Pantalla de alta resolución con escáneres integrados, esencial para analizar datos biológicos y tecnológicos.");
            // 30 ORV_Plastoide is the most of that item among the forge-built pieces.
            STA_mornitorscienticxp6.RequiredItems.Add("ORV_PAD", 8, true);
            STA_mornitorscienticxp6.RequiredItems.Add("FlametalNew", 15, true);
            STA_mornitorscienticxp6.RequiredItems.Add("ORV_Plastoide", 30, true);
            STA_mornitorscienticxp6.RequiredItems.Add("Beskaringot", 3, true);
            STA_mornitorscienticxp6.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_mornitorscienticxp6.Crafting.Set("ForjaEstelar");
            STA_mornitorscienticxp6.Tool.Add("Starwarshammer");
            STA_mornitorscienticxp6.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_gnkdroidxp7 - Droide de Energía GNK
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_gnkdroidxp7 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_gnkdroidxp7", "assets");
            STA_gnkdroidxp7.Name.English("GNK Power Droid");
            STA_gnkdroidxp7.Name.Spanish("Droide de Energía GNK");
            STA_gnkdroidxp7.Description.English("A trusty GNK power droid, vital for providing portable energy and recharging small systems.");
            STA_gnkdroidxp7.Description.Spanish("Un confiable droide GNK, vital para proporcionar energía portátil y recargar sistemas pequeños.");
            // 10 ORV_PAD and 10 Beskaringot are the largest amounts of each in this method.
            STA_gnkdroidxp7.RequiredItems.Add("ORV_PAD", 10, true);
            STA_gnkdroidxp7.RequiredItems.Add("FlametalNew", 25, true);
            STA_gnkdroidxp7.RequiredItems.Add("ORV_Plastoide", 15, true);
            STA_gnkdroidxp7.RequiredItems.Add("Beskaringot", 10, true);
            STA_gnkdroidxp7.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_gnkdroidxp7.Crafting.Set("ForjaEstelar");
            STA_gnkdroidxp7.Tool.Add("Starwarshammer");
            STA_gnkdroidxp7.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };

            // -------------------------------------------------------------
            // STA_holoconsoletablexp8 - Mesa de Holoconsola
            // -------------------------------------------------------------
            PieceManager.BuildPiece STA_holoconsoletablexp8 = new PieceManager.BuildPiece("vikingoldrepublic", "STA_holoconsoletablexp8", "assets");
            STA_holoconsoletablexp8.Name.English("Holoconsole Table");
            STA_holoconsoletablexp8.Name.Spanish("Mesa de Holoconsola");
            STA_holoconsoletablexp8.Description.English("A central table designed to project holographic maps and communication feeds for tactical meetings.");
            STA_holoconsoletablexp8.Description.Spanish("Una mesa central diseñada para proyectar mapas holográficos y comunicaciones en reuniones tácticas.");
            // 7 ORV_PAD, 10 FlametalNew, 25 ORV_Plastoide and 5 Beskaringot.
            STA_holoconsoletablexp8.RequiredItems.Add("ORV_PAD", 7, true);
            STA_holoconsoletablexp8.RequiredItems.Add("FlametalNew", 10, true);
            STA_holoconsoletablexp8.RequiredItems.Add("ORV_Plastoide", 25, true);
            STA_holoconsoletablexp8.RequiredItems.Add("Beskaringot", 5, true);
            STA_holoconsoletablexp8.Category.Set(PieceManager.BuildPieceCategory.Crafting);
            STA_holoconsoletablexp8.Crafting.Set("ForjaEstelar");
            STA_holoconsoletablexp8.Tool.Add("Starwarshammer");
            STA_holoconsoletablexp8.SpecialProperties = new PieceManager.SpecialProperties
            {
                AdminOnly = false,
            NoConfig = false
            };
        }
    }
}

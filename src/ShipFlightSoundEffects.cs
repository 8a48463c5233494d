/*
 * Plays a ship's flight sounds from four AudioSources found by child name: a one-shot when flying
 * starts, a loop while flying, a second loop while boosting and a one-shot when flying stops.
 * Awake finds and configures the sources. Start records the current flying state without the start
 * one-shot, beginning the loop at once if the ship is already flying. Update compares
 * ShipFlight.IsFlying with that stored state each frame to fire the one-shots, and keeps both
 * loops in step with flying and boosting. The loops stop when sounds are disabled, when the
 * component is disabled or destroyed and, with PlayForEveryone off, on clients that are not
 * piloting this ship.
 */
using System;
using UnityEngine;

namespace Cytanix
{
    public class ShipFlightSoundEffects : MonoBehaviour
    {
        [Header("Sound Objects")]
        public string StartSoundName = "sfx_razor_start";
        public string LoopSoundName = "sfx_razor_loop";
        public string BoostSoundName = "sfx_razor_boost";
        public string StopSoundName = "sfx_razor_stop";

        [Header("Behaviour")]
        public bool EnableSounds = true;
        /// <summary>
        /// When false, only the client whose local player pilots this ship hears the sounds;
        /// everywhere else the loops are stopped.
        /// </summary>
        public bool PlayForEveryone = true;
        /// <summary>
        /// Fallback used when the boost reading is at or below BoostLocalThreshold: body speed
        /// above ForwardSpeed + BoostSpeedExtra also counts as boosting. For example, a
        /// ForwardSpeed of 10 needs more than 13.
        /// </summary>
        public float BoostSpeedExtra = 3f;
        public float BoostLocalThreshold = 0.05f;

        private Ship m_ship;
        private ShipFlight m_flight;
        private Rigidbody m_body;

        private AudioSource m_startSource;
        private AudioSource m_loopSource;
        private AudioSource m_boostSource;
        private AudioSource m_stopSource;

        private bool m_initialized;
        private bool m_wasFlying;

        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_flight = GetComponent<ShipFlight>();

            if (m_ship != null)
            {
                // The body is read once. If it is null, boosting is detected from GetBoost01
                // alone.
                m_body = m_ship.m_body;
            }

            m_startSource = FindAudioSource(StartSoundName);
            m_loopSource = FindAudioSource(LoopSoundName);
            m_boostSource = FindAudioSource(BoostSoundName);
            m_stopSource = FindAudioSource(StopSoundName);

            // spatialBlend 1 makes every source fully 3D, and any source already playing is
            // stopped so nothing sounds before the first state change.
            PrepareSource(m_startSource, false);
            PrepareSource(m_loopSource, true);
            PrepareSource(m_boostSource, true);
            PrepareSource(m_stopSource, false);
        }

        private void Start()
        {
            if (m_flight == null)
            {
                return;
            }

            m_wasFlying = m_flight.IsFlying();
            m_initialized = true;

            if (m_wasFlying)
            {
                StartLoop(m_loopSource);
            }
        }

        private void Update()
        {
            if (!EnableSounds || m_flight == null)
            {
                StopAllLoops();
                return;
            }

            if (!PlayForEveryone && !IsLocalPlayerControllingThisShip())
            {
                StopAllLoops();
                return;
            }

            bool flying = m_flight.IsFlying();

            if (!m_initialized)
            {
                m_wasFlying = flying;
                m_initialized = true;

                if (flying)
                {
                    StartLoop(m_loopSource);
                }

                return;
            }

            // A change of flying state fires the matching one-shot. Taking off plays the start
            // clip and begins the loop; landing stops both loops before the stop clip.
            if (flying != m_wasFlying)
            {
                if (flying)
                {
                    PlayOneShot(m_startSource);
                    StartLoop(m_loopSource);
                }
                else
                {
                    StopLoop(m_loopSource);
                    StopLoop(m_boostSource);
                    PlayOneShot(m_stopSource);
                }

                m_wasFlying = flying;
            }

            // Loops are reasserted every frame, so a loop stopped on an earlier frame resumes
            // while the ship is still flying.
            if (!flying)
            {
                StopLoop(m_loopSource);
                StopLoop(m_boostSource);
                return;
            }

            StartLoop(m_loopSource);

            if (IsBoosting())
            {
                StartLoop(m_boostSource);
            }
            else
            {
                StopLoop(m_boostSource);
            }
        }

        private bool IsBoosting()
        {
            if (m_flight == null)
            {
                return false;
            }

            if (m_flight.GetBoost01() > BoostLocalThreshold)
            {
                return true;
            }

            if (m_body != null)
            {
                float speed = m_body.linearVelocity.magnitude;
                return speed > m_flight.ForwardSpeed + BoostSpeedExtra;
            }

            return false;
        }

        private bool IsLocalPlayerControllingThisShip()
        {
            Player localPlayer = Player.m_localPlayer;

            if (localPlayer == null || m_ship == null)
            {
                return false;
            }

            return localPlayer.GetControlledShip() == m_ship;
        }

        /// <summary>
        /// Finds the named child, then an AudioSource on it or on any descendant, including
        /// inactive ones. A missing object or source logs a warning and yields null, which every
        /// play and stop helper ignores.
        /// </summary>
        private AudioSource FindAudioSource(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return null;
            }

            Transform t = FindChildRecursive(transform, objectName);

            if (t == null)
            {
                Debug.LogWarning("[ShipFlightSoundEffects] No encontré objeto de sonido '" + objectName + "' en " + gameObject.name);
                return null;
            }

            AudioSource source = t.GetComponent<AudioSource>();

            if (source == null)
            {
                source = t.GetComponentInChildren<AudioSource>(true);
            }

            if (source == null)
            {
                Debug.LogWarning("[ShipFlightSoundEffects] El objeto '" + objectName + "' no tiene AudioSource en " + gameObject.name);
            }

            return source;
        }

        private void PrepareSource(AudioSource source, bool loop)
        {
            if (source == null)
            {
                return;
            }

            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 1f;

            if (source.isPlaying)
            {
                source.Stop();
            }
        }

        /// <summary>
        /// Stopping before playing restarts the clip rather than layering it. A source without a
        /// clip is ignored.
        /// </summary>
        private void PlayOneShot(AudioSource source)
        {
            if (source == null || source.clip == null)
            {
                return;
            }

            source.loop = false;
            source.Stop();
            source.Play();
        }

        /// <summary>
        /// A loop that is already playing is left running, so calling this every frame does not
        /// restart it.
        /// </summary>
        private void StartLoop(AudioSource source)
        {
            if (source == null || source.clip == null)
            {
                return;
            }

            source.loop = true;

            if (!source.isPlaying)
            {
                source.Play();
            }
        }

        private void StopLoop(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            if (source.isPlaying)
            {
                source.Stop();
            }
        }

        /// <summary>
        /// Only the two loops are stopped; a start or stop one-shot already playing is left to
        /// finish.
        /// </summary>
        private void StopAllLoops()
        {
            StopLoop(m_loopSource);
            StopLoop(m_boostSource);
        }

        private void OnDisable()
        {
            StopAllLoops();
        }

        private void OnDestroy()
        {
            StopAllLoops();
        }

        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);

                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}

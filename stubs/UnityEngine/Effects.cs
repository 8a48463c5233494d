// Stand-in for the Unity engine's audio and particle effects: AudioSource, AudioClip, ParticleSystem
// (its main and colour-over-lifetime modules, MinMaxGradient) and ParticleSystemStopBehavior.
// No sound is played and no particle is drawn: they keep their settings and whether they are playing.
namespace UnityEngine
{
    /// <summary>A sound asset; a placeholder clip carries only its name.</summary>
    public sealed class AudioClip : Object
    {
        private AudioClip() { }
    }

    public class AudioSource : Behaviour
    {
        private AudioClip m_clip;
        private bool m_playOnAwake = true;
        private bool m_loop;
        private float m_spatialBlend;
        private bool m_playing;

        public AudioClip clip { get => m_clip; set => m_clip = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public float spatialBlend { get => m_spatialBlend; set => m_spatialBlend = Mathf.Clamp01(value); }

        /// <summary>True from Play until Stop (the length of a clip is not known, so a clip never ends by itself).</summary>
        public bool isPlaying => m_playing && isActiveAndEnabled;

        /// <summary>Starts the clip from its beginning; nothing plays without a clip or on a disabled source.</summary>
        public void Play()
        {
            if (m_clip == null || !isActiveAndEnabled) return;
            m_playing = true;
        }

        public void Stop() => m_playing = false;

        // A source that plays on awake starts its clip whenever it becomes enabled on an active
        // object; disabling it stops the sound.
        private void OnEnable() => m_playing = m_playOnAwake && m_clip != null;

        private void OnDisable() => m_playing = false;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public class ParticleSystem : Component
    {
        private bool m_playing;
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private bool m_colorOverLifetimeEnabled;
        private MinMaxGradient m_colorOverLifetimeColor = new MinMaxGradient(Color.white);

        /// <summary>A colour setting: here a constant colour.</summary>
        public struct MinMaxGradient
        {
            private Color m_color;

            public MinMaxGradient(Color color) { m_color = color; }

            public Color color { get => m_color; set => m_color = value; }
        }

        /// <summary>The system's main settings; the struct writes through to its system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem m_owner;
            internal MainModule(ParticleSystem owner) { m_owner = owner; }

            public MinMaxGradient startColor { get => m_owner.m_startColor; set => m_owner.m_startColor = value; }
        }

        /// <summary>The colour-over-lifetime settings (off by default); the struct writes through to its system.</summary>
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_owner;
            internal ColorOverLifetimeModule(ParticleSystem owner) { m_owner = owner; }

            public bool enabled { get => m_owner.m_colorOverLifetimeEnabled; set => m_owner.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_owner.m_colorOverLifetimeColor; set => m_owner.m_colorOverLifetimeColor = value; }
        }

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => m_playing;

        /// <summary>Starts emitting; a system on an inactive object does not start.</summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                if (ps.gameObject.activeInHierarchy) ps.m_playing = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_playing = false;
        }

        /// <summary>Removes the live particles; the stand-in keeps none, so only the playing state stays.</summary>
        public void Clear(bool withChildren) { }

        private ParticleSystem[] Systems(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}

// Stand-in for the Unity engine's animation system (UnityEngine): Animator, RuntimeAnimatorController,
// AnimatorOverrideController, AnimationClip, AnimationEvent, Avatar, AvatarMask and their value types.
// No state machine runs and no pose is blended. A controller is plain data that the game's art would
// supply (layers of named states with tag and clip, parameters); which state each layer of an
// Animator is in is data too (the game stand-in or a test sets it, or the code calls Play), and
// the Animator's update moves its time and transitions along. The playables that can drive an
// Animator are in Playables.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest = 54,
        LastBone = 55,
    }

    public enum AvatarMaskBodyPart
    {
        Root = 0, Body, Head, LeftLeg, RightLeg, LeftArm, RightArm, LeftFingers, RightFingers,
        LeftFootIK, RightFootIK, LeftHandIK, RightHandIK, LastBodyPart,
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    /// <summary>A controller parameter's definition: name, type and default value.</summary>
    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    /// <summary>One layer's state as read from an Animator or a controller playable.</summary>
    public struct AnimatorStateInfo
    {
        private readonly int m_fullPathHash;
        private readonly int m_shortNameHash;
        private readonly int m_tagHash;
        private readonly float m_normalizedTime;

        internal AnimatorStateInfo(int fullPathHash, int shortNameHash, int tagHash, float normalizedTime)
        {
            m_fullPathHash = fullPathHash;
            m_shortNameHash = shortNameHash;
            m_tagHash = tagHash;
            m_normalizedTime = normalizedTime;
        }

        public int fullPathHash => m_fullPathHash;
        /// <summary>Time in the state in clip lengths: 2.35 is the third pass, 35 % through.</summary>
        public float normalizedTime => m_normalizedTime;

        /// <summary>True for the state's own name or its "Layer.State" path.</summary>
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return m_fullPathHash != 0 && hash != 0 && (hash == m_fullPathHash || hash == m_shortNameHash);
        }

        public bool IsTag(string tag) => m_fullPathHash != 0 && Animator.StringToHash(tag) == m_tagHash;
    }

    /// <summary>A layer's transition: normalizedTime is its progress, 0 at the start and 1 at the end.</summary>
    public struct AnimatorTransitionInfo
    {
        private readonly float m_normalizedTime;
        internal AnimatorTransitionInfo(float normalizedTime) { m_normalizedTime = normalizedTime; }
        public float normalizedTime => m_normalizedTime;
    }

    /// <summary>
    /// A controller asset. Its content is stand-in data as the game's art would supply it: layers
    /// (the first is the base layer), each with its states (the first is where the layer starts),
    /// and the parameters.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public List<Layer> m_layers = new List<Layer>();
        public List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();

        [Serializable]
        public sealed class Layer
        {
            public string m_name = "Base Layer";
            public float m_defaultWeight = 1f;
            public List<State> m_states = new List<State>();
        }

        [Serializable]
        public sealed class State
        {
            public string m_name = "";
            public string m_tag = "";
            public AnimationClip m_clip;
            /// <summary>The state's own speed, multiplied with the Animator's.</summary>
            public float m_speed = 1f;
        }

        internal virtual IReadOnlyList<Layer> Layers => m_layers;
        internal virtual IReadOnlyList<AnimatorControllerParameter> Parameters => m_parameters;

        /// <summary>The clip that plays for a state whose art names this clip.</summary>
        internal virtual AnimationClip ResolveClip(AnimationClip original) => original;

        /// <summary>Every clip the states name, each once, in layer and state order.</summary>
        internal List<AnimationClip> OriginalClips()
        {
            List<AnimationClip> clips = new List<AnimationClip>();
            foreach (Layer layer in Layers)
                foreach (State state in layer.m_states)
                    if (state.m_clip != null && !clips.Contains(state.m_clip)) clips.Add(state.m_clip);
            return clips;
        }
    }

    /// <summary>
    /// A controller that plays another controller's states and parameters with some clips replaced.
    /// Its own m_layers and m_parameters are not used: they are the base controller's.
    /// </summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private RuntimeAnimatorController m_controller;
        private readonly Dictionary<AnimationClip, AnimationClip> m_overrides =
            new Dictionary<AnimationClip, AnimationClip>(ReferenceEqualityComparer.Instance);

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { m_controller = controller; }

        internal override IReadOnlyList<Layer> Layers => m_controller != null ? m_controller.Layers : Array.Empty<Layer>();
        internal override IReadOnlyList<AnimatorControllerParameter> Parameters =>
            m_controller != null ? m_controller.Parameters : Array.Empty<AnimatorControllerParameter>();

        internal override AnimationClip ResolveClip(AnimationClip original)
        {
            if (original != null && m_overrides.TryGetValue(original, out AnimationClip replacement) && replacement != null)
                return replacement;
            return m_controller != null ? m_controller.ResolveClip(original) : original;
        }

        /// <summary>One entry for each clip of the base controller.</summary>
        public int overridesCount => OriginalClips().Count;

        /// <summary>Fills the list with (original clip, its override or null), one pair per original clip.</summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            overrides.Clear();
            foreach (AnimationClip original in OriginalClips())
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original,
                    m_overrides.TryGetValue(original, out AnimationClip replacement) ? replacement : null));
        }

        /// <summary>Sets each pair's override; a null value removes it, a key that is no original clip is ignored.</summary>
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            List<AnimationClip> originals = OriginalClips();
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
            {
                if (pair.Key == null || !originals.Contains(pair.Key)) continue;
                if (pair.Value == null) m_overrides.Remove(pair.Key);
                else m_overrides[pair.Key] = pair.Value;
            }
        }
    }

    [Serializable]
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public string stringParameter { get; set; } = "";
        public Object objectReferenceParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; }
    }

    /// <summary>
    /// A clip. Its content is stand-in data as art would supply it: its length, whether it is a
    /// humanoid clip, and the poses it keys (a placeholder clip keys none, so sampling it moves nothing).
    /// </summary>
    public class AnimationClip : Object
    {
        public float m_length = 1f;
        public bool m_humanMotion;
        public List<PoseKey> m_poseKeys = new List<PoseKey>();
        private AnimationEvent[] m_events = Array.Empty<AnimationEvent>();

        /// <summary>A pose of the transform at m_path under the sampled object ("" is the object itself) at m_time seconds.</summary>
        [Serializable]
        public sealed class PoseKey
        {
            public string m_path = "";
            public float m_time;
            public Vector3 m_localPosition;
            public Quaternion m_localRotation = Quaternion.identity;
        }

        public float length => m_length;
        public bool humanMotion => m_humanMotion;
        public bool legacy { get; set; }

        /// <summary>A copy of the clip's events; setting stores a copy of the given array.</summary>
        public AnimationEvent[] events
        {
            get => (AnimationEvent[])m_events.Clone();
            set => m_events = value != null ? (AnimationEvent[])value.Clone() : Array.Empty<AnimationEvent>();
        }

        /// <summary>Puts every keyed transform under go in the clip's pose at that time, between the keys around it.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            foreach (IGrouping<string, PoseKey> keys in m_poseKeys.Where(k => k != null).GroupBy(k => k.m_path ?? ""))
            {
                Transform target = FindPath(go.transform, keys.Key);
                if (target == null) continue;
                PoseKey[] sorted = keys.OrderBy(k => k.m_time).ToArray();
                PoseKey before = sorted.LastOrDefault(k => k.m_time <= time) ?? sorted[0];
                PoseKey after = sorted.FirstOrDefault(k => k.m_time >= time) ?? sorted[sorted.Length - 1];
                float t = after.m_time > before.m_time ? (time - before.m_time) / (after.m_time - before.m_time) : 0f;
                target.localPosition = Vector3.Lerp(before.m_localPosition, after.m_localPosition, t);
                target.localRotation = Quaternion.Slerp(before.m_localRotation, after.m_localRotation, t);
            }
        }

        private static Transform FindPath(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path)) return root;
            return root.Find(path) ?? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != root && t.name == path);
        }
    }

    /// <summary>
    /// A rig description. Stand-in data: whether it is humanoid, and for each humanoid bone the name
    /// of its transform under the Animator (a bone missing from m_boneNames is named as the enum).
    /// </summary>
    public class Avatar : Object
    {
        public bool m_isHuman = true;
        public Dictionary<HumanBodyBones, string> m_boneNames = new Dictionary<HumanBodyBones, string>();

        public bool isHuman => m_isHuman;
        public bool isValid => true;

        internal string BoneName(HumanBodyBones bone)
            => m_boneNames.TryGetValue(bone, out string n) && !string.IsNullOrEmpty(n) ? n : bone.ToString();
    }

    /// <summary>Which humanoid body parts a layer affects; every part starts active.</summary>
    public class AvatarMask : Object
    {
        private readonly bool[] m_bodyParts = Enumerable.Repeat(true, (int)AvatarMaskBodyPart.LastBodyPart).ToArray();

        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => m_bodyParts[CheckPart(index)] = value;

        private static int CheckPart(AvatarMaskBodyPart index)
        {
            if (index < 0 || index >= AvatarMaskBodyPart.LastBodyPart) throw new IndexOutOfRangeException("Invalid body part " + (int)index);
            return (int)index;
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Stand-in data: one layer's place in its state machine. m_state is the current state's
        /// name; while m_nextState is set the layer is in a transition to it, which lasts
        /// m_transitionDuration seconds (m_transitionTime is its progress, 0 to 1).
        /// </summary>
        [Serializable]
        public sealed class LayerState
        {
            public string m_state;
            public float m_normalizedTime;
            public string m_nextState;
            public float m_nextNormalizedTime;
            public float m_transitionTime;
            public float m_transitionDuration = 0.25f;
            public float m_weight = 1f;
        }

        internal AnimatorStateMachine m_machine = new AnimatorStateMachine();

        /// <summary>Stand-in data: the state of each layer, which the game's animation logic decides.</summary>
        public List<LayerState> m_layerStates => m_machine.m_layers;

        /// <summary>Assigning another controller puts every layer back in its first state at its default weight.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_machine.m_controller;
            set { if (!ReferenceEquals(m_machine.m_controller, value)) m_machine.Reset(value); }
        }

        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public int layerCount => m_machine.m_layers.Count;
        public float GetLayerWeight(int layerIndex) => m_machine.GetLayerWeight(layerIndex);
        public void SetLayerWeight(int layerIndex, float weight) => m_machine.SetLayerWeight(layerIndex, weight);

        /// <summary>The controller's parameter definitions.</summary>
        public AnimatorControllerParameter[] parameters => m_machine.ParameterDefinitions();

        /// <summary>No clip carries curves here, so no parameter is driven by one.</summary>
        public bool IsParameterControlledByCurve(int id) => false;

        public float GetFloat(int id) => m_machine.GetFloat(id);
        public bool GetBool(int id) => m_machine.GetBool(id);
        public int GetInteger(int id) => m_machine.GetInteger(id);
        public void SetFloat(int id, float value) => m_machine.SetFloat(id, value);
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_machine.SetBool(id, value);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_machine.SetInteger(id, value);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetTrigger(int id) => m_machine.SetTrigger(id);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_machine.GetCurrent(layerIndex);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_machine.GetNext(layerIndex);
        public bool IsInTransition(int layerIndex) => m_machine.IsInTransition(layerIndex);
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => m_machine.GetTransition(layerIndex);

        /// <summary>Puts the layer (any layer when -1) in the named state ("State" or "Layer.State") at once, ending any transition.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!m_machine.Play(StringToHash(stateName), layer, normalizedTime))
                Debug.LogWarning($"Animator.Play: state '{stateName}' not found in layer {layer} of '{name}'.");
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!m_machine.Play(stateNameHash, layer, normalizedTime))
                Debug.LogWarning($"Animator.Play: state {stateNameHash} not found in layer {layer} of '{name}'.");
        }

        /// <summary>Moves every layer's time and transition on by deltaTime times speed, and the playing graphs that drive this Animator.</summary>
        public void Update(float deltaTime)
        {
            m_machine.Advance(deltaTime * speed);
            PlayableGraphData.AdvanceGraphsDriving(this, deltaTime);
        }

        private void Update() => Update(Time.deltaTime);

        /// <summary>The transform under this Animator named as the avatar names the bone; null without a humanoid avatar.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone)
                throw new IndexOutOfRangeException("Invalid human bone " + (int)humanBoneId);
            if (!isHuman) return null;
            string boneName = avatar.BoneName(humanBoneId);
            Transform root = transform;
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != root && t.name == boneName);
        }

        /// <summary>A stable 32-bit FNV-1a hash of the name; 0 for an empty name.</summary>
        public static int StringToHash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) { hash ^= c; hash *= 16777619; }
                return (int)hash;
            }
        }
    }

    /// <summary>
    /// One running copy of a controller: where each layer is and the parameter values. The Animator
    /// has one, and so has each controller playable.
    /// </summary>
    [Serializable]
    internal sealed class AnimatorStateMachine
    {
        [Serializable]
        internal sealed class ParameterValue
        {
            internal string m_name;
            internal int m_hash;
            internal AnimatorControllerParameterType m_type;
            internal float m_float;
            internal int m_int;
            internal bool m_bool;
        }

        internal RuntimeAnimatorController m_controller;
        internal List<Animator.LayerState> m_layers = new List<Animator.LayerState>();
        internal List<ParameterValue> m_parameters = new List<ParameterValue>();

        /// <summary>Starts the controller over: each layer in its first state at its default weight.
        /// Parameter values carry over where the new controller has the same parameter.</summary>
        internal void Reset(RuntimeAnimatorController controller)
        {
            List<ParameterValue> old = m_parameters;
            m_controller = controller;
            m_layers = new List<Animator.LayerState>();
            m_parameters = new List<ParameterValue>();
            if (controller == null) return;
            foreach (RuntimeAnimatorController.Layer layer in controller.Layers)
                m_layers.Add(new Animator.LayerState { m_state = layer.m_states.FirstOrDefault()?.m_name, m_weight = layer.m_defaultWeight });
            foreach (AnimatorControllerParameter p in controller.Parameters)
            {
                ParameterValue kept = old.FirstOrDefault(v => v.m_name == p.name && v.m_type == p.type);
                m_parameters.Add(kept ?? new ParameterValue
                {
                    m_name = p.name, m_hash = p.nameHash, m_type = p.type,
                    m_float = p.defaultFloat, m_int = p.defaultInt, m_bool = p.defaultBool,
                });
            }
        }

        private Animator.LayerState Layer(int index) => index >= 0 && index < m_layers.Count ? m_layers[index] : null;

        private RuntimeAnimatorController.Layer LayerData(int index)
            => m_controller != null && index >= 0 && index < m_controller.Layers.Count ? m_controller.Layers[index] : null;

        private RuntimeAnimatorController.State StateData(int layer, string stateName)
            => LayerData(layer)?.m_states.FirstOrDefault(s => s.m_name == stateName);

        /// <summary>Seconds one pass of the state takes at speed 1: its clip's length, 1 without a clip.</summary>
        private float Duration(int layer, string stateName)
        {
            RuntimeAnimatorController.State state = StateData(layer, stateName);
            AnimationClip clip = state != null && m_controller != null ? m_controller.ResolveClip(state.m_clip) : null;
            float length = clip != null && clip.length > 0f ? clip.length : 1f;
            float stateSpeed = state?.m_speed ?? 1f;
            return length / (stateSpeed != 0f ? stateSpeed : float.Epsilon);
        }

        private AnimatorStateInfo Info(int layer, string stateName, float normalizedTime)
        {
            if (string.IsNullOrEmpty(stateName)) return default;
            string layerName = LayerData(layer)?.m_name ?? "Base Layer";
            RuntimeAnimatorController.State state = StateData(layer, stateName);
            return new AnimatorStateInfo(Animator.StringToHash(layerName + "." + stateName), Animator.StringToHash(stateName),
                Animator.StringToHash(state?.m_tag), normalizedTime);
        }

        internal AnimatorStateInfo GetCurrent(int layer)
        {
            Animator.LayerState l = Layer(layer);
            return l == null ? default : Info(layer, l.m_state, l.m_normalizedTime);
        }

        internal AnimatorStateInfo GetNext(int layer)
        {
            Animator.LayerState l = Layer(layer);
            return l == null || l.m_nextState == null ? default : Info(layer, l.m_nextState, l.m_nextNormalizedTime);
        }

        internal bool IsInTransition(int layer) => Layer(layer)?.m_nextState != null;

        internal AnimatorTransitionInfo GetTransition(int layer)
        {
            Animator.LayerState l = Layer(layer);
            return l?.m_nextState == null ? default : new AnimatorTransitionInfo(l.m_transitionTime);
        }

        internal float GetLayerWeight(int layer) => Layer(layer)?.m_weight ?? 0f;

        internal void SetLayerWeight(int layer, float weight)
        {
            Animator.LayerState l = Layer(layer);
            if (l != null) l.m_weight = weight;
        }

        /// <summary>Finds the state by full path or short name hash in the layer (every layer when -1).</summary>
        internal bool Play(int stateHash, int layer, float normalizedTime)
        {
            for (int i = 0; i < m_layers.Count; i++)
            {
                if (layer != -1 && layer != i) continue;
                RuntimeAnimatorController.Layer data = LayerData(i);
                RuntimeAnimatorController.State state = data?.m_states.FirstOrDefault(s =>
                    Animator.StringToHash(s.m_name) == stateHash || Animator.StringToHash(data.m_name + "." + s.m_name) == stateHash);
                if (state == null) continue;
                Animator.LayerState l = m_layers[i];
                l.m_state = state.m_name;
                l.m_normalizedTime = float.IsNegativeInfinity(normalizedTime) || float.IsNaN(normalizedTime) ? 0f : normalizedTime;
                l.m_nextState = null;
                l.m_nextNormalizedTime = 0f;
                l.m_transitionTime = 0f;
                return true;
            }
            return false;
        }

        /// <summary>Moves each layer's state time on, and its transition; a finished transition makes the next state current.</summary>
        internal void Advance(float deltaTime)
        {
            for (int i = 0; i < m_layers.Count; i++)
            {
                Animator.LayerState l = m_layers[i];
                if (l == null || string.IsNullOrEmpty(l.m_state)) continue;
                l.m_normalizedTime += deltaTime / Duration(i, l.m_state);
                if (l.m_nextState == null) continue;
                l.m_nextNormalizedTime += deltaTime / Duration(i, l.m_nextState);
                l.m_transitionTime += l.m_transitionDuration > 0f ? deltaTime / l.m_transitionDuration : 1f;
                if (l.m_transitionTime < 1f) continue;
                l.m_state = l.m_nextState;
                l.m_normalizedTime = l.m_nextNormalizedTime;
                l.m_nextState = null;
                l.m_nextNormalizedTime = 0f;
                l.m_transitionTime = 0f;
            }
        }

        /// <summary>Takes over another machine's layer states (state, time, transition), layer by layer.</summary>
        internal void CopyStatesFrom(AnimatorStateMachine other)
        {
            for (int i = 0; i < Math.Min(m_layers.Count, other.m_layers.Count); i++)
            {
                Animator.LayerState from = other.m_layers[i], to = m_layers[i];
                to.m_state = from.m_state;
                to.m_normalizedTime = from.m_normalizedTime;
                to.m_nextState = from.m_nextState;
                to.m_nextNormalizedTime = from.m_nextNormalizedTime;
                to.m_transitionTime = from.m_transitionTime;
                to.m_transitionDuration = from.m_transitionDuration;
            }
        }

        internal AnimatorControllerParameter[] ParameterDefinitions()
            => m_controller == null ? Array.Empty<AnimatorControllerParameter>() : m_controller.Parameters.Select(p => new AnimatorControllerParameter
            {
                name = p.name, type = p.type, defaultFloat = p.defaultFloat, defaultInt = p.defaultInt, defaultBool = p.defaultBool,
            }).ToArray();

        private ParameterValue Param(int hash, params AnimatorControllerParameterType[] types)
            => m_parameters.FirstOrDefault(p => p.m_hash == hash && types.Contains(p.m_type));

        internal float GetFloat(int hash) => Param(hash, AnimatorControllerParameterType.Float)?.m_float ?? 0f;
        internal int GetInteger(int hash) => Param(hash, AnimatorControllerParameterType.Int)?.m_int ?? 0;
        internal bool GetBool(int hash) => Param(hash, AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Trigger)?.m_bool ?? false;

        internal void SetFloat(int hash, float value) { ParameterValue p = Param(hash, AnimatorControllerParameterType.Float); if (p != null) p.m_float = value; }
        internal void SetInteger(int hash, int value) { ParameterValue p = Param(hash, AnimatorControllerParameterType.Int); if (p != null) p.m_int = value; }
        internal void SetBool(int hash, bool value) { ParameterValue p = Param(hash, AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Trigger); if (p != null) p.m_bool = value; }
        internal void SetTrigger(int hash) { ParameterValue p = Param(hash, AnimatorControllerParameterType.Trigger); if (p != null) p.m_bool = true; }
    }
}

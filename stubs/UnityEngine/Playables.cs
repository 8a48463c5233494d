// Stand-in for the Unity engine's Playables (UnityEngine.Playables: PlayableGraph, Playable and the
// playable extension methods) and the animation playables (UnityEngine.Animations: controller, clip
// and mixer playables, the animation output). A graph is plain data: playables with weighted inputs,
// times and speeds, and outputs naming the Animator they drive; nothing is blended. A playing graph
// moves on with the Animator it drives (in that Animator's update) or when evaluated. A controller
// playable in a graph that drives an Animator follows that Animator's layer states, as both would run
// the same state machine; its parameters and layer weights are its own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable
    {
        internal PlayableNode Node { get; }
    }

    /// <summary>Any playable, as a graph's input ports hand it back.</summary>
    public struct Playable : IPlayable
    {
        internal PlayableNode m_node;
        PlayableNode IPlayable.Node => m_node;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.Node != null && playable.Node.IsValid;

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
            => new Playable { m_node = PlayableNode.Check(playable.Node).m_inputs[PlayableNode.CheckPort(playable.Node, inputPort)] };

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
            => PlayableNode.Check(playable.Node).m_weights[PlayableNode.CheckPort(playable.Node, inputIndex)] = weight;

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
            => PlayableNode.Check(playable.Node).m_weights[PlayableNode.CheckPort(playable.Node, inputIndex)];

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => PlayableNode.Check(playable.Node).m_time = value;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => PlayableNode.Check(playable.Node).m_speed = value;
    }

    public struct PlayableGraph
    {
        internal PlayableGraphData m_data;

        public static PlayableGraph Create(string name)
        {
            PlayableGraphData data = new PlayableGraphData { m_name = name ?? "" };
            PlayableGraphData.s_live.Add(data);
            return new PlayableGraph { m_data = data };
        }

        public bool IsValid() => m_data != null && m_data.m_valid;

        /// <summary>Destroys the graph and every playable in it.</summary>
        public void Destroy()
        {
            Data.m_valid = false;
            PlayableGraphData.s_live.Remove(m_data);
        }

        /// <summary>
        /// Playing only marks the graph. A playing graph with no Animator output never moves on
        /// unless it is evaluated, whereas in Unity a playing graph updates itself each frame.
        /// </summary>
        public void Play() => Data.m_playing = true;
        /// <summary>
        /// The mode is stored, but only Manual changes anything here, by keeping the graph out of
        /// its Animator's update. DSPClock, GameTime and UnscaledGameTime all move on by the
        /// Animator's delta. In Unity, DSPClock and UnscaledGameTime take their time from the audio
        /// clock or unscaled time instead.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Data.m_updateMode = value;

        /// <summary>Moves every playable of the graph on by deltaTime at once, playing or not.</summary>
        public void Evaluate(float deltaTime = 0f) => Data.Advance(deltaTime);

        /// <summary>Plugs the source's output into the destination's input port; each port takes one connection.</summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode from = OwnNode(source.Node), to = OwnNode(destination.Node);
            if (sourceOutputPort != 0) throw new ArgumentOutOfRangeException(nameof(sourceOutputPort), "A playable has one output port.");
            PlayableNode.CheckPort(to, destinationInputPort);
            if (from.m_output != null) throw new InvalidOperationException("The source playable's output is already connected.");
            if (to.m_inputs[destinationInputPort] != null) throw new InvalidOperationException($"Input port {destinationInputPort} is already connected.");
            to.m_inputs[destinationInputPort] = from;
            from.m_output = to;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            PlayableNode node = OwnNode(input.Node);
            PlayableNode.CheckPort(node, inputPort);
            PlayableNode connected = node.m_inputs[inputPort];
            if (connected != null) connected.m_output = null;
            node.m_inputs[inputPort] = null;
        }

        private PlayableGraphData Data => IsValid() ? m_data : throw new InvalidOperationException("The PlayableGraph is invalid.");

        private PlayableNode OwnNode(PlayableNode node)
        {
            PlayableNode.Check(node);
            if (node.m_graph != Data) throw new InvalidOperationException("The playable belongs to another graph.");
            return node;
        }
    }

    internal sealed class PlayableGraphData
    {
        internal static readonly List<PlayableGraphData> s_live = new List<PlayableGraphData>();

        internal sealed class Output
        {
            internal string m_name;
            internal Animator m_target;
            internal PlayableNode m_source;
        }

        internal string m_name;
        internal bool m_valid = true;
        internal bool m_playing;
        internal DirectorUpdateMode m_updateMode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableNode> m_nodes = new List<PlayableNode>();
        internal readonly List<Output> m_outputs = new List<Output>();

        /// <summary>The live Animator one of the graph's outputs drives, or null.</summary>
        internal Animator DrivenAnimator => m_outputs.Select(o => o.m_target).FirstOrDefault(a => a != null);

        internal void Advance(float deltaTime)
        {
            // Every node of the graph moves on by the same delta, whether or not it is connected
            // to an output. In Unity, only playables reachable from an output are processed.
            foreach (PlayableNode node in m_nodes.ToArray()) node.Advance(deltaTime);
        }

        /// <summary>Called from the Animator's update: the playing graphs that drive it move on with it.</summary>
        internal static void AdvanceGraphsDriving(Animator animator, float deltaTime)
        {
            foreach (PlayableGraphData graph in s_live.ToArray())
                if (graph.m_valid && graph.m_playing && graph.m_updateMode != DirectorUpdateMode.Manual
                    && graph.m_outputs.Any(o => ReferenceEquals(o.m_target, animator)))
                    graph.Advance(deltaTime);
        }
    }

    /// <summary>A playable in a graph: its inputs with their weights, its one output, its time and speed.</summary>
    internal class PlayableNode
    {
        internal PlayableGraphData m_graph;
        internal PlayableNode[] m_inputs;
        internal float[] m_weights;
        internal PlayableNode m_output;
        internal double m_time;
        internal double m_speed = 1d;

        internal PlayableNode(PlayableGraph graph, int inputCount)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            if (inputCount < 0) throw new ArgumentOutOfRangeException(nameof(inputCount));
            m_graph = graph.m_data;
            m_inputs = new PlayableNode[inputCount];
            m_weights = new float[inputCount];
            m_graph.m_nodes.Add(this);
        }

        internal bool IsValid => m_graph != null && m_graph.m_valid;

        internal virtual void Advance(float deltaTime) => m_time += deltaTime * m_speed;

        internal static PlayableNode Check(PlayableNode node)
            => node != null && node.IsValid ? node : throw new InvalidOperationException("The playable is invalid.");

        internal static int CheckPort(PlayableNode node, int port)
            => port >= 0 && port < Check(node).m_inputs.Length ? port : throw new ArgumentOutOfRangeException(nameof(port), $"Port {port} is out of range (inputs: {node.m_inputs.Length}).");
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal sealed class ClipNode : PlayableNode
        {
            internal AnimationClip m_clip;
            internal bool m_applyFootIK = true;
            internal bool m_applyPlayableIK;
            internal ClipNode(PlayableGraph graph) : base(graph, 0) { }
        }

        private ClipNode m_node;
        PlayableNode IPlayable.Node => m_node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
            => new AnimationClipPlayable { m_node = new ClipNode(graph) { m_clip = clip } };

        public void SetApplyFootIK(bool value) => ((ClipNode)PlayableNode.Check(m_node)).m_applyFootIK = value;
        public void SetApplyPlayableIK(bool value) => ((ClipNode)PlayableNode.Check(m_node)).m_applyPlayableIK = value;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableNode m_node;
        PlayableNode IPlayable.Node => m_node;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
            => new AnimationMixerPlayable { m_node = new PlayableNode(graph, inputCount) };
    }

    /// <summary>A mixer whose inputs are layers, each with an optional body mask and additive flag.</summary>
    public struct AnimationLayerMixerPlayable : IPlayable
    {
        internal sealed class LayerMixerNode : PlayableNode
        {
            internal readonly AvatarMask[] m_masks;
            internal readonly bool[] m_additive;
            internal LayerMixerNode(PlayableGraph graph, int inputCount) : base(graph, inputCount)
            {
                m_masks = new AvatarMask[inputCount];
                m_additive = new bool[inputCount];
            }
        }

        private LayerMixerNode m_node;
        PlayableNode IPlayable.Node => m_node;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
            => new AnimationLayerMixerPlayable { m_node = new LayerMixerNode(graph, inputCount) };

        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
            if (mask == null) throw new ArgumentNullException(nameof(mask));
            ((LayerMixerNode)PlayableNode.Check(m_node)).m_masks[PlayableNode.CheckPort(m_node, (int)layerIndex)] = mask;
        }

        public void SetLayerAdditive(uint layerIndex, bool value)
            => ((LayerMixerNode)PlayableNode.Check(m_node)).m_additive[PlayableNode.CheckPort(m_node, (int)layerIndex)] = value;
    }

    /// <summary>A controller run inside a graph, with its own layer states, weights and parameters.</summary>
    public struct AnimatorControllerPlayable : IPlayable
    {
        internal sealed class ControllerNode : PlayableNode
        {
            internal readonly AnimatorStateMachine m_machine = new AnimatorStateMachine();
            internal ControllerNode(PlayableGraph graph) : base(graph, 0) { }

            /// <summary>In a graph that drives an Animator it follows that Animator's states; alone it keeps its own time.</summary>
            internal override void Advance(float deltaTime)
            {
                base.Advance(deltaTime);
                Animator driven = m_graph.DrivenAnimator;
                // While the graph drives an Animator, this playable's own state machine never
                // runs, because each step overwrites its layer states with the Animator's. As a
                // result, Play, SetTrigger and parameter changes made on the playable are lost at
                // the next step and never change its state. In Unity, a controller playable runs
                // its own state machine from its own parameters.
                if (driven != null) m_machine.CopyStatesFrom(driven.m_machine);
                else m_machine.Advance(deltaTime * (float)m_speed);
            }
        }

        private ControllerNode m_node;
        PlayableNode IPlayable.Node => m_node;

        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
        {
            ControllerNode node = new ControllerNode(graph);
            node.m_machine.Reset(controller);
            return new AnimatorControllerPlayable { m_node = node };
        }

        private AnimatorStateMachine Machine => ((ControllerNode)PlayableNode.Check(m_node)).m_machine;

        public int GetLayerCount() => Machine.m_layers.Count;
        public float GetLayerWeight(int layerIndex) => Machine.GetLayerWeight(layerIndex);
        public void SetLayerWeight(int layerIndex, float weight) => Machine.SetLayerWeight(layerIndex, weight);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Machine.GetCurrent(layerIndex);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Machine.GetNext(layerIndex);
        public bool IsInTransition(int layerIndex) => Machine.IsInTransition(layerIndex);
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => Machine.GetTransition(layerIndex);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!Machine.Play(stateNameHash, layer, normalizedTime))
                Debug.LogWarning($"AnimatorControllerPlayable.Play: state {stateNameHash} not found in layer {layer}.");
        }

        public float GetFloat(int id) => Machine.GetFloat(id);
        public bool GetBool(int id) => Machine.GetBool(id);
        public int GetInteger(int id) => Machine.GetInteger(id);
        public void SetFloat(int id, float value) => Machine.SetFloat(id, value);
        public void SetBool(int id, bool value) => Machine.SetBool(id, value);
        public void SetInteger(int id, int value) => Machine.SetInteger(id, value);
        public void SetTrigger(string name) => Machine.SetTrigger(Animator.StringToHash(name));
    }

    /// <summary>A graph's output into an Animator: while the graph plays, it moves on with that Animator.</summary>
    public struct AnimationPlayableOutput
    {
        private PlayableGraphData.Output m_output;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            PlayableGraphData.Output output = new PlayableGraphData.Output { m_name = name ?? "", m_target = target };
            graph.m_data.m_outputs.Add(output);
            return new AnimationPlayableOutput { m_output = output };
        }

        public void SetSourcePlayable<U>(U value) where U : struct, IPlayable
        {
            if (m_output == null) throw new InvalidOperationException("The output is invalid.");
            m_output.m_source = value.Node;
        }
    }
}

// Stand-in for the engine: playable graphs as plain objects. Nodes, connections, weights, times and speeds
// are kept; nothing is evaluated.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    internal class PlayableNode
    {
        public PlayableGraph graph;
        public bool valid = true;
        public PlayableNode[] inputs;
        public float[] weights;
        public double time, speed = 1d;

        public PlayableNode(PlayableGraph graph, int inputCount)
        {
            this.graph = graph;
            inputs = new PlayableNode[inputCount];
            weights = new float[inputCount];
            graph.data?.nodes.Add(this);
        }
    }

    internal class GraphData
    {
        public string name;
        public bool valid = true, playing;
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new List<PlayableNode>();
    }

    public interface IPlayable
    {
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { name = name } };

        public bool IsValid() => data != null && data.valid;
        public void Play() { if (IsValid()) data.playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) data.updateMode = value; }

        public void Destroy()
        {
            if (!IsValid()) return;
            data.valid = false;
            foreach (PlayableNode n in data.nodes) n.valid = false;
        }

        /// <summary>
        /// Only the destination side is recorded in this stub: sourceOutputPort is ignored and the
        /// source keeps no record of its output, unlike the engine, which links both ends so that a
        /// playable's outputs can be queried.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode from = Node(source), to = Node(destination);
            if (from == null || to == null || !from.valid || !to.valid) return false;
            if (destinationInputPort < 0 || destinationInputPort >= to.inputs.Length) return false;
            to.inputs[destinationInputPort] = from;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            PlayableNode n = Node(input);
            if (n != null && inputPort >= 0 && inputPort < n.inputs.Length) n.inputs[inputPort] = null;
        }

        static PlayableNode Node(IPlayable p) => (p as IPlayableNode)?.Node;
    }

    internal interface IPlayableNode
    {
        PlayableNode Node { get; }
    }

    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1 }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable, IPlayableNode
    {
        PlayableNode node;
        PlayableNode IPlayableNode.Node => node;
        AnimationClip clip;
        bool applyFootIK;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
            => new AnimationClipPlayable { node = new PlayableNode(graph, 0), clip = clip, applyFootIK = true };

        public bool IsValid() => node != null && node.valid;
        public void Destroy() { if (node != null) node.valid = false; }
        public void SetTime(double value) { if (IsValid()) node.time = value; }
        public void SetSpeed(double value) { if (IsValid()) node.speed = value; }
        public void SetApplyFootIK(bool value) => applyFootIK = value;
    }

    public struct AnimationLayerMixerPlayable : IPlayable, IPlayableNode
    {
        PlayableNode node;
        PlayableNode IPlayableNode.Node => node;
        // Per layer: additive or not, and the avatar mask applied.
        Dictionary<uint, bool> additive;
        Dictionary<uint, AvatarMask> masks;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
            => new AnimationLayerMixerPlayable
            {
                node = new PlayableNode(graph, inputCount),
                additive = new Dictionary<uint, bool>(),
                masks = new Dictionary<uint, AvatarMask>()
            };

        public bool IsValid() => node != null && node.valid;
        public float GetInputWeight(int inputIndex) => IsValid() && inputIndex >= 0 && inputIndex < node.weights.Length ? node.weights[inputIndex] : 0f;

        public void SetInputWeight(int inputIndex, float weight)
        {
            if (IsValid() && inputIndex >= 0 && inputIndex < node.weights.Length) node.weights[inputIndex] = weight;
        }

        public void SetLayerAdditive(uint layerIndex, bool value) { if (IsValid()) additive[layerIndex] = value; }
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { if (IsValid()) masks[layerIndex] = mask; }
    }

    public struct AnimatorControllerPlayable : IPlayable, IPlayableNode
    {
        PlayableNode node;
        PlayableNode IPlayableNode.Node => node;
        RuntimeAnimatorController controller;

        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
            => new AnimatorControllerPlayable { node = new PlayableNode(graph, 0), controller = controller };
    }

    public struct AnimationPlayableOutput
    {
        Animator target;
        IPlayable source;

        /// <summary>
        /// The graph and name are ignored in this stub, so the output is not registered in the
        /// graph and is not destroyed with it, unlike the engine, where the output belongs to the
        /// graph.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
            => new AnimationPlayableOutput { target = target };

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => source = value;
    }
}

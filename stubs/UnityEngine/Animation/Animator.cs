// Stand-in for the engine: the Animator keeps its parameters and reports the state it was last told to play;
// nothing is animated. Controllers, clips, masks and avatars are plain data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> values = new Dictionary<int, float>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, int> layerStates = new Dictionary<int, int>();
        readonly Dictionary<int, float> layerStarts = new Dictionary<int, float>();
        // Time added by manual Update calls.
        float advanced;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
        public int layerCount => runtimeAnimatorController != null ? Math.Max(1, runtimeAnimatorController.layers.Length) : 0;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (runtimeAnimatorController == null) return new AnimatorControllerParameter[0];
                return (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone();
            }
        }

        // A stable number per name (FNV-1a), as the engine hashes state and parameter names.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        /// <summary>
        /// Any id is stored, even one the controller has no parameter for, and bools, floats and
        /// triggers share one store; the engine warns when a parameter does not exist or has
        /// another type and leaves it unchanged.
        /// </summary>
        public void SetBool(int id, bool value) => values[id] = value ? 1f : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => values[id] = value;

        // Eases toward the value: the gap closes by deltaTime / dampTime of itself each call.
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            int id = StringToHash(name);
            float current = GetFloat(id);
            float t = dampTime > 0f ? Mathf.Clamp01(deltaTime / dampTime) : 1f;
            values[id] = current + (value - current) * t;
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => values.TryGetValue(id, out float v) ? v : 0f;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// The trigger stays set until ResetTrigger or Rebind; the engine clears it when a
        /// transition consumes it.
        /// </summary>
        public void SetTrigger(int id) => values[id] = 1f;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => values[id] = 0f;

        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        public string GetLayerName(int layerIndex)
        {
            string[] layers = runtimeAnimatorController != null ? runtimeAnimatorController.layers : null;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Length) return layerIndex == 0 ? "Base Layer" : "";
            return layers[layerIndex];
        }

        public bool HasState(int layerIndex, int stateID)
        {
            if (runtimeAnimatorController == null) return false;
            // layerIndex is ignored: a state named anywhere in the controller counts, as it keeps
            // one flat list of states.
            foreach (string state in runtimeAnimatorController.states)
                if (StringToHash(state) == stateID) return true;
            return false;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // A layer of -1 plays on layer 0 and an unknown state is taken as given; the engine
            // picks the first layer holding that state and warns when no state matches.
            int l = Math.Max(0, layer);
            layerStates[l] = stateNameHash;
            // A state lasts one second here, so normalised time is seconds since it began.
            float start = Time.time + advanced;
            if (!float.IsNegativeInfinity(normalizedTime)) start -= normalizedTime;
            layerStarts[l] = start;
        }

        // Transitions finish at once.
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1)
            => Play(stateName, layer, 0f);

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!layerStates.TryGetValue(layerIndex, out int hash))
            {
                // Every layer falls back to the first listed state at time zero; in the engine
                // each layer starts in its own default state.
                string[] states = runtimeAnimatorController != null ? runtimeAnimatorController.states : null;
                return new AnimatorStateInfo(states != null && states.Length > 0 ? StringToHash(states[0]) : 0, 0f);
            }
            return new AnimatorStateInfo(hash, Time.time + advanced - layerStarts[layerIndex]);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public void Update(float deltaTime) => advanced += deltaTime;

        // Parameters and states go back to their defaults.
        public void Rebind()
        {
            values.Clear();
            layerStates.Clear();
            layerStarts.Clear();
            if (runtimeAnimatorController == null) return;
            foreach (AnimatorControllerParameter p in runtimeAnimatorController.parameters)
                values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f;
        }

        // The bone is the child whose name ends with the bone's name (rigs prefix theirs).
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string bone = humanBoneId.ToString();
            // Any animator finds bones here; the engine gives null when the animator is not
            // humanoid.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name.EndsWith(bone, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }

    public struct AnimatorStateInfo
    {
        readonly float elapsed;

        internal AnimatorStateInfo(int hash, float elapsed)
        {
            shortNameHash = hash;
            this.elapsed = elapsed;
        }

        public int shortNameHash { get; }
        public float length => 1f;
        public float speed => 1f;
        public float speedMultiplier => 1f;
        public float normalizedTime => elapsed / length;
        /// <summary>
        /// Only the short name matches; the engine also accepts the full path that begins with the
        /// layer name.
        /// </summary>
        public bool IsName(string name) => shortNameHash != 0 && Animator.StringToHash(name) == shortNameHash;
    }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class Motion : Object
    {
    }

    public class AnimationClip : Motion
    {
        public float length { get; set; }
        public bool legacy { get; set; }
        public bool humanMotion { get; set; }
        public bool isHumanMotion => humanMotion;
    }

    // An animator controller as data: its parameters, layer names and state names.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public string[] layers = { "Base Layer" };
        public string[] states = new string[0];
    }

    public class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; }
    }

    public class AvatarMask : Object
    {
        readonly bool[] parts = { true, true, true, true, true, true, true, true, true, true, true, true, true };

        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => parts[(int)index] = value;
    }

    public enum AvatarMaskBodyPart { Root, Body, Head, LeftLeg, RightLeg, LeftArm, RightArm, LeftFingers, RightFingers, LeftFootIK, RightFootIK, LeftHandIK, RightHandIK, LastBodyPart }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23, LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26, LeftIndexProximal = 27,
        LeftIndexIntermediate = 28, LeftIndexDistal = 29, LeftMiddleProximal = 30, LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32, LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35, LeftLittleProximal = 36,
        LeftLittleIntermediate = 37, LeftLittleDistal = 38, RightThumbProximal = 39, RightThumbIntermediate = 40,
        RightThumbDistal = 41, RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44, RightMiddleProximal = 45,
        RightMiddleIntermediate = 46, RightMiddleDistal = 47, RightRingProximal = 48, RightRingIntermediate = 49,
        RightRingDistal = 50, RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55
    }

    public static class HumanTrait
    {
        static string[] names;

        // The muscles of a humanoid: body and face, then each hand's fingers.
        public static string[] MuscleName
        {
            get
            {
                if (names != null) return names;
                var list = new List<string>
                {
                    "Spine Front-Back", "Spine Left-Right", "Spine Twist Left-Right", "Chest Front-Back", "Chest Left-Right",
                    "Chest Twist Left-Right", "UpperChest Front-Back", "UpperChest Left-Right", "UpperChest Twist Left-Right",
                    "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right", "Head Nod Down-Up", "Head Tilt Left-Right",
                    "Head Turn Left-Right", "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out",
                    "Jaw Close", "Jaw Left-Right"
                };
                foreach (string side in new[] { "Left", "Right" })
                    foreach (string m in new[] { "Upper Leg Front-Back", "Upper Leg In-Out", "Upper Leg Twist In-Out", "Lower Leg Stretch",
                        "Lower Leg Twist In-Out", "Foot Up-Down", "Foot Twist In-Out", "Toes Up-Down" })
                        list.Add(side + " " + m);
                foreach (string side in new[] { "Left", "Right" })
                    foreach (string m in new[] { "Shoulder Down-Up", "Shoulder Front-Back", "Arm Down-Up", "Arm Front-Back", "Arm Twist In-Out",
                        "Forearm Stretch", "Forearm Twist In-Out", "Hand Down-Up", "Hand In-Out" })
                        list.Add(side + " " + m);
                foreach (string side in new[] { "Left", "Right" })
                    foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                    {
                        list.Add(side + " " + finger + " 1 Stretched");
                        list.Add(side + " " + finger + " Spread");
                        list.Add(side + " " + finger + " 2 Stretched");
                        list.Add(side + " " + finger + " 3 Stretched");
                    }
                return names = list.ToArray();
            }
        }
    }

    public struct HumanPose
    {
        public float[] muscles;
    }

    // Keeps the pose it was last given; no skeleton is driven.
    public class HumanPoseHandler : IDisposable
    {
        float[] muscles;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            muscles = new float[HumanTrait.MuscleName.Length];
        }

        public void GetHumanPose(ref HumanPose humanPose) => humanPose.muscles = (float[])muscles.Clone();
        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles != null) muscles = (float[])humanPose.muscles.Clone();
        }

        public void Dispose() { }
    }
}

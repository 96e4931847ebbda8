/*
 * Makes sure a character rig has the empty child transforms that holstered weapons attach to, and
 * finds them again by name. Ensure locates the hips, chest and left hand through the Animator's
 * humanoid bone map first, falling back to searching the hierarchy for common bone names. It then
 * adds back mounts under the chest, hip mounts under the hips, and a left-hand socket when none
 * exists anywhere under root. Repeated calls add nothing new, because EnsureChild returns an
 * existing direct child of the same name. FindMount turns a mount id into a name through
 * WTWeaponHolsterProfile and searches for it with FindChild.
 */
using UnityEngine;

namespace quaviNix
{
    public static class WTWeaponHolsterMounts
    {
        public const string LeftHandSocketName = "WeaponSocket_L";

        /// <summary>
        /// The animator may be null, in which case only the name search is used; a null root makes
        /// the method do nothing.
        /// </summary>
        public static void Ensure(Animator animator, Transform root)
        {
            if (root == null)
            {
                return;
            }

            Transform hips = Bone(animator, HumanBodyBones.Hips) ?? FindNamed(root, "Hips", "mixamorig:Hips", "Pelvis");
            // The candidates run from the most specific chest bone to the plain spine, and the
            // first one found is used.
            Transform chest = Bone(animator, HumanBodyBones.UpperChest) ?? Bone(animator, HumanBodyBones.Chest) ?? Bone(animator, HumanBodyBones.Spine)
                ?? FindNamed(root, "UpperChest", "Chest", "Spine2", "Spine1", "Spine");
            Transform leftHand = Bone(animator, HumanBodyBones.LeftHand) ?? FindNamed(root, "LeftHand", "mixamorig:LeftHand", "Hand_L");

            if (chest != null)
            {
                EnsureChild(chest, "Back_2H");
                EnsureChild(chest, "Back_Shield");
                EnsureChild(chest, "Back_Ranged");
            }

            if (hips != null)
            {
                EnsureChild(hips, "LeftHip");
                EnsureChild(hips, "RightHip");
                EnsureChild(hips, "LeftHip_Claw");
                EnsureChild(hips, "RightHip_Claw");
            }

            // The check searches the whole tree under root, so a socket already present anywhere
            // prevents a second one being made on the hand.
            if (leftHand != null && FindChild(root, LeftHandSocketName) == null)
            {
                // Characters without a WeaponSocket_L get one on the left hand bone,
                // placed with the fallback values below.
                Transform socket = EnsureChild(leftHand, LeftHandSocketName);
                socket.localPosition = FemaleOrMissingLeftHandLocalPosition;
                socket.localEulerAngles = FemaleOrMissingLeftHandLocalEuler;
                socket.localScale = Vector3.one;
            }
        }

        public static Transform FindMount(Transform root, WTHolsterMountId mount)
        {
            string name = WTWeaponHolsterProfile.MountName(mount);
            return string.IsNullOrEmpty(name) ? null : FindChild(root, name);
        }

        public static Transform FindSocket(Transform root, string socketName)
        {
            return FindChild(root, socketName);
        }

        /// <summary>
        /// The search is a depth-first preorder that includes the parent itself and returns the
        /// first match it finds.
        /// </summary>
        public static Transform FindChild(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }
            if (parent.name == childName)
            {
                return parent;
            }
            for (int i = 0; i < parent.childCount; ++i)
            {
                Transform found = FindChild(parent.GetChild(i), childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static Transform Bone(Animator animator, HumanBodyBones bone)
        {
            return animator != null ? animator.GetBoneTransform(bone) : null;
        }

        /// <summary>
        /// The names are tried in the order given, and the first one found anywhere under root
        /// wins.
        /// </summary>
        private static Transform FindNamed(Transform root, params string[] names)
        {
            for (int i = 0; i < names.Length; ++i)
            {
                Transform found = FindChild(root, names[i]);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // Fallback placement of the left-hand socket for characters that lack one.
        private static readonly Vector3 FemaleOrMissingLeftHandLocalPosition = new Vector3(-0.045f, 0.122f, 0f);
        private static readonly Vector3 FemaleOrMissingLeftHandLocalEuler = new Vector3(-15f, 90f, 0f);

        private static Transform EnsureChild(Transform parent, string childName)
        {
            // Transform.Find with a plain name looks only at direct children, so a same-named
            // object deeper in the tree does not stop a new one being created.
            Transform existing = parent.Find(childName);
            if (existing != null)
            {
                return existing;
            }

            GameObject child = new GameObject(childName);
            // The new object takes its parent's layer, and SetParent with worldPositionStays false
            // makes the zeroed local values below relative to the bone.
            child.layer = parent.gameObject.layer;
            Transform t = child.transform;
            t.SetParent(parent, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            return t;
        }
    }
}

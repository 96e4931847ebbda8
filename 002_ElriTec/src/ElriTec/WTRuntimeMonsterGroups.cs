/*
 * Files runtime-spawned monsters into a folder tree in their own scene, built from a designer
 * label. Place parses the label into a tile folder name and a species name, finds or creates the
 * root object "WT Runtime Monsters" with tile and species children, and reparents the monster
 * while keeping its world pose. Folders are used only when they sit at the world origin with
 * identity rotation and unit scale and the root has no NetworkIdentity; otherwise the monster
 * stays where it is.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElriTec
{
    public static class WTRuntimeMonsterGroups
    {
        public static void Place(GameObject monster, string designerLabel)
        {
            string tile, species;
            if (monster == null || !TryNames(designerLabel, out tile, out species)) return;
            Transform speciesFolder = FindOrCreateSpeciesFolder(monster.scene, tile, species);
            if (speciesFolder == null) return;
            // With a folder at origin, identity and unit scale, keeping world pose leaves the
            // monster's local values equal to its world ones.
            monster.transform.SetParent(speciesFolder, true);
        }

        public static bool TryNames(string designerLabel, out string tile, out string species)
        {
            tile = null; species = null;
            if (string.IsNullOrEmpty(designerLabel) || !designerLabel.StartsWith("Tile ")) return false;
            // Example: "Tile 2 L5 Grey Wolf" gives split 6; the space search starts at 9, finds it
            // at 9, so prefix is "Tile 2", species "Grey Wolf" and tile "Tile 2 — R1:C2".
            int split = designerLabel.IndexOf(" L", System.StringComparison.Ordinal);
            if (split < 0) return false;
            int nameStart = designerLabel.IndexOf(' ', split + 3);
            // The species name must have at least one character after the space.
            if (nameStart < 0 || nameStart >= designerLabel.Length - 1) return false;
            string prefix = designerLabel.Substring(0, split);
            species = designerLabel.Substring(nameStart + 1);
            // Only prefixes Tile 1 to 4 map to folders; any other returns false even though
            // species was already set.
            switch (prefix)
            {
                case "Tile 1": tile = "Tile 1 — City A"; break;
                case "Tile 2": tile = "Tile 2 — R1:C2"; break;
                case "Tile 3": tile = "Tile 3 — R2:C2"; break;
                case "Tile 4": tile = "Tile 4 — R2:C1"; break;
                default: return false;
            }
            return true;
        }

        private static Transform FindOrCreateSpeciesFolder(Scene scene, string tile, string species)
        {
            if (!scene.IsValid()) return null;
            Transform root = null;
            // Only root objects are searched, and the first one with the name wins.
            foreach (GameObject item in scene.GetRootGameObjects())
                if (item.name == "WT Runtime Monsters") { root = item.transform; break; }
            if (root == null)
            {
                GameObject created = new GameObject("WT Runtime Monsters");
                // A new GameObject is created in the active scene, so it is moved into the
                // monster's scene.
                SceneManager.MoveGameObjectToScene(created, scene);
                root = created.transform;
            }
            // The root has no parent, so the NetworkIdentity check effectively covers only the
            // root object itself.
            if (!IsSafeOrigin(root) || HasNetworkIdentity(root.gameObject)) return null;
            Transform tileFolder = Child(root, tile);
            Transform speciesFolder = Child(tileFolder, species);
            // Existing tile or species folders may have been moved, so the species folder's world
            // pose is checked again.
            if (!IsSafeOrigin(speciesFolder)) return null;
            return speciesFolder;
        }

        private static Transform Child(Transform parent, string name)
        {
            Transform existing = parent.Find(name);
            if (existing != null) return existing;
            GameObject created = new GameObject(name);
            // Parenting without keeping world pose, then resetting local values, makes the new
            // folder sit exactly on its parent.
            created.transform.SetParent(parent, false);
            created.transform.localPosition = Vector3.zero;
            created.transform.localRotation = Quaternion.identity;
            created.transform.localScale = Vector3.one;
            return created.transform;
        }

        private static bool IsSafeOrigin(Transform transform)
        {
            // Tolerances: position within 0.01 units of the origin, rotation under 0.1 degrees,
            // and lossy scale within 0.01 of one.
            return transform.position.sqrMagnitude < 0.0001f &&
                Quaternion.Angle(transform.rotation, Quaternion.identity) < 0.1f &&
                (transform.lossyScale - Vector3.one).sqrMagnitude < 0.0001f;
        }

        private static bool HasNetworkIdentity(GameObject gameObject)
        {
            return gameObject.GetComponent<Mirror.NetworkIdentity>() != null ||
                gameObject.GetComponentInParent<Mirror.NetworkIdentity>() != null;
        }
    }
}

// Stand-in for the engine: the object registry (what Find* and the scenes see) and the transform tree.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Registry
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Object> s_Assets = new List<Object>();
        static int s_Dead;

        // Game objects made while a prefab is being built are assets: outside every scene, never awake.
        internal static int AssetDepth;

        internal static void AddNew(GameObject go)
        {
            s_GameObjects.Add(go);
            if (AssetDepth > 0)
            {
                go.m_IsAsset = true;
                return;
            }
            go.m_Scene = SceneManager.TargetScene();
            go.m_Scene.roots.Add(go.m_Transform);
        }

        internal static void AddBare(GameObject go) => s_GameObjects.Add(go);

        internal static void AddAsset(Object asset) => s_Assets.Add(asset);

        internal static void Removed()
        {
            if (++s_Dead > 256) Compact();
        }

        static void Compact()
        {
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Assets.RemoveAll(a => a.m_Destroyed);
            s_Dead = 0;
        }

        // Live game objects in loaded scenes, in creation order.
        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && !go.m_IsAsset && go.m_Scene != null && go.m_Scene.isLoaded) yield return go;
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed) yield return go;
        }

        internal static IEnumerable<Object> AllAssets()
        {
            foreach (Object a in s_Assets.ToArray())
                if (!a.m_Destroyed) yield return a;
        }

        // What FindObjectsByType sees: scene objects (active ones unless includeInactive) and their
        // components, and loaded assets that are not game objects; everything with includeAssets.
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive, bool includeAssets)
        {
            bool wantsGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantsComponents = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type == typeof(Object);
            foreach (GameObject go in includeAssets ? AllGameObjects() : SceneObjects())
            {
                if (!includeAssets && (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantsGo) yield return go;
                if (!wantsComponents) continue;
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (Object a in AllAssets())
                if (type.IsInstanceOfType(a)) yield return a;
        }

        // Assets outlive a reset, as they outlive a scene change in the engine: what was read from the
        // data folder and the prefabs built in code, which the game's static caches keep pointing at.
        internal static bool SurvivesReset(Object o) =>
            Resources.IsLoadedAsset(o) || (o is GameObject go && go.m_IsAsset && !go.m_Destroyed);

        internal static void Clear()
        {
            s_GameObjects.RemoveAll(go => !SurvivesReset(go));
            s_Assets.RemoveAll(a => !SurvivesReset(a));
            s_Dead = 0;
            AssetDepth = 0;
        }
    }

    internal static class TransformTree
    {
        static readonly List<Transform> s_NoSiblings = new List<Transform>();

        internal static List<Transform> Siblings(Transform t)
        {
            if (t.m_Parent != null) return t.m_Parent.m_Children;
            GameObject go = t.m_GameObject;
            return go.m_Scene != null ? go.m_Scene.roots : s_NoSiblings;
        }

        internal static void SetParent(Transform t, Transform parent, bool worldPositionStays)
        {
            if (parent == t.m_Parent) return;
            if (parent != null && parent.IsChildOf(t))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its own child.");
                return;
            }
            GameObject go = t.m_GameObject;
            Vector3 position = t.position;
            Quaternion rotation = t.rotation;
            Vector3 scale = t.lossyScale;
            bool wasActive = go.activeInHierarchy;

            Detach(t);
            t.m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(t);
                SetSceneOf(t, parent.m_GameObject.m_Scene, parent.m_GameObject.m_IsAsset);
            }
            else if (go.m_Scene != null)
            {
                go.m_Scene.roots.Add(t);
            }
            else if (!go.m_IsAsset)
            {
                SetSceneOf(t, SceneManager.TargetScene(), false);
                go.m_Scene.roots.Add(t);
            }

            if (worldPositionStays)
            {
                t.position = position;
                t.rotation = rotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                t.localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
            }
            Lifecycle.OnHierarchyActiveChanged(go, wasActive);
        }

        static float Div(float a, float b) => b != 0f ? a / b : a;

        // Takes t out of its parent's children or its scene's roots.
        internal static void Detach(Transform t)
        {
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else t.m_GameObject.m_Scene?.roots.Remove(t);
            t.m_Parent = null;
        }

        internal static void SetSceneOf(Transform t, SceneData scene, bool asset)
        {
            t.m_GameObject.m_Scene = asset ? null : scene;
            t.m_GameObject.m_IsAsset = asset;
            foreach (Transform c in t.m_Children) SetSceneOf(c, scene, asset);
        }
    }
}

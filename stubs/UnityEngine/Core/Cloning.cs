// Stand-in for the engine: Instantiate. A game object is copied with its whole tree and components
// (serialized fields copied; references to objects inside the tree point at the copies); Awake and
// OnEnable run once the copy is complete. Other objects (scriptable objects, ...) are copied alone.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Cloning
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null) return CloneAsset(original);

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            Lifecycle.Suspend();
            try
            {
                List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
                GameObject root = CopyTree(source.m_Transform, null, map, pairs);
                root.name = source.name + "(Clone)";
                foreach (KeyValuePair<Component, Component> pair in pairs)
                    EngineSerializer.CopyFields(pair.Key, pair.Value, map);

                Transform rt = root.m_Transform;
                Transform st = source.m_Transform;
                if (parent != null)
                {
                    rt.m_Parent = parent;
                    parent.m_Children.Add(rt);
                    TransformTree.SetSceneOf(rt, parent.m_GameObject.m_Scene, parent.m_GameObject.m_IsAsset);
                }
                else
                {
                    bool asset = Registry.AssetDepth > 0;
                    TransformTree.SetSceneOf(rt, asset ? null : SceneManagement.SceneManager.TargetScene(), asset);
                    root.m_Scene?.roots.Add(rt);
                }
                if (position.HasValue)
                {
                    rt.position = position.Value;
                    rt.rotation = rotation.Value;
                }
                else if (parent == null || worldPositionStays)
                {
                    rt.position = st.position;
                    rt.rotation = st.rotation;
                }

                if (root.activeInHierarchy)
                    foreach (GameObject go in root.Hierarchy(false))
                        foreach (Component c in go.m_Components)
                            if (c is Behaviour b) Lifecycle.Activate(b);
            }
            finally
            {
                Lifecycle.Resume();
            }
            return map[original];
        }

        static GameObject CopyTree(Transform src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject s = src.m_GameObject;
            GameObject go = new GameObject(s, src is RectTransform);
            go.m_ActiveSelf = s.m_ActiveSelf;
            go.layer = s.layer;
            go.tag = s.tag;
            go.isStatic = s.isStatic;
            go.hideFlags = s.hideFlags;
            Transform t = go.m_Transform;
            t.m_LocalPosition = src.m_LocalPosition;
            if (src is RectTransform srcRect && t is RectTransform rect)
            {
                rect.anchorMin = srcRect.anchorMin;
                rect.anchorMax = srcRect.anchorMax;
                rect.pivot = srcRect.pivot;
                rect.sizeDelta = srcRect.sizeDelta;
                rect.anchoredPosition = srcRect.anchoredPosition;
            }
            t.m_LocalRotation = src.m_LocalRotation;
            t.m_LocalScale = src.m_LocalScale;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            map[s] = go;
            map[src] = t;
            pairs.Add(new KeyValuePair<Component, Component>(src, t));
            foreach (Component c in s.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = (Component)EngineSerializer.New(c.GetType());
                Lifecycle.Attach(go, copy);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.m_Children)
                if (!child.m_Destroyed) CopyTree(child, t, map, pairs);
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Object copy;
            if (original is ScriptableObject so)
            {
                copy = ScriptableObject.CreateUnawake(so.GetType());
                EngineSerializer.CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                Messages.AwakeAsset((ScriptableObject)copy);
                return copy;
            }
            copy = (Object)EngineSerializer.New(original.GetType());
            EngineSerializer.CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}

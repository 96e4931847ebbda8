// Stand-in for the engine: the lifecycle of behaviours (Awake, OnEnable, Start, the update messages,
// OnDisable, OnDestroy), component adding and destruction. Messages are found by reflection on any
// Behaviour subclass, whatever their access.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly List<Behaviour> s_Live = new List<Behaviour>();
        static readonly HashSet<Behaviour> s_InLive = new HashSet<Behaviour>(ReferenceEqualityComparer.Instance);
        static readonly List<Behaviour> s_StartQueue = new List<Behaviour>();
        static readonly List<Behaviour> s_PendingAwake = new List<Behaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> s_TimedDestroy = new List<KeyValuePair<float, Object>>();
        static bool s_LiveDirty;
        static long s_Sequence;
        static int s_Suspend;

        // ---- adding components ----

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!Object.IsAlive(go)) return null;
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a concrete component type.");
                return null;
            }
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return MakeRect(go);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && r != type && !r.IsAbstract && go.GetComponent(r) == null) AddComponent(go, r);

            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            Attach(go, c);
            if (c is Behaviour b && go.activeInHierarchy) Activate(b);
            return c;
        }

        internal static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is Behaviour b) b.m_Sequence = ++s_Sequence;
        }

        // The engine swaps a game object's transform for a rect transform, keeping its place and children.
        static RectTransform MakeRect(GameObject go)
        {
            Transform old = go.m_Transform;
            if (old is RectTransform existing) return existing;
            RectTransform rt = new RectTransform();
            rt.m_GameObject = go;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            rt.LocalPosition = old.m_LocalPosition;
            List<Transform> siblings = TransformTree.Siblings(old);
            int index = siblings.IndexOf(old);
            if (index >= 0) siblings[index] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rt.m_Children) child.m_Parent = rt;
            old.m_Children.Clear();
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            go.m_Transform = rt;
            old.m_Destroyed = true;
            return rt;
        }

        // ---- activation ----

        // While suspended (a scene being built, a tree being instantiated), Awake and OnEnable wait until
        // the whole batch exists, as when the engine loads a scene.
        internal static void Suspend() { s_Suspend++; }

        internal static void Resume()
        {
            if (--s_Suspend > 0) return;
            while (s_PendingAwake.Count > 0)
            {
                Behaviour[] batch = s_PendingAwake.ToArray();
                s_PendingAwake.Clear();
                Array.Sort(batch, CompareOrder);
                foreach (Behaviour b in batch)
                {
                    b.m_AwakePending = false;
                    ActivateNow(b);
                }
            }
        }

        internal static bool Suspended => s_Suspend > 0;

        internal static void Activate(Behaviour b)
        {
            if (s_Suspend > 0)
            {
                if (!b.m_AwakePending)
                {
                    b.m_AwakePending = true;
                    s_PendingAwake.Add(b);
                }
                return;
            }
            ActivateNow(b);
        }

        static void ActivateNow(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Messages.Call(b, Messages.Awake);
                if (b.m_Destroyed || !b.m_GameObject.activeInHierarchy) return;
            }
            if (b.m_Enabled && !b.m_Live)
            {
                b.m_Live = true;
                if (s_InLive.Add(b)) s_Live.Add(b);
                Messages.Call(b, Messages.OnEnable);
                if (!b.m_Started) s_StartQueue.Add(b);
            }
        }

        static void Deactivate(Behaviour b)
        {
            if (!b.m_Live) return;
            b.m_Live = false;
            s_LiveDirty = true;
            Messages.Call(b, Messages.OnDisable);
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null) return;
            if (b.m_Enabled)
            {
                if (b.m_GameObject.activeInHierarchy) Activate(b);
            }
            else
            {
                Deactivate(b);
            }
        }

        // After a game object's active state or parent changed: the subtree's behaviours are enabled or
        // disabled; deactivation also stops their coroutines.
        internal static void OnHierarchyActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (GameObject g in go.Hierarchy(true))
            {
                if (g != go && !g.m_ActiveSelf) continue;
                if (g != go && !SubtreeActivePath(g, go)) continue;
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (!(c is Behaviour b) || c.m_Destroyed) continue;
                    if (now)
                    {
                        Activate(b);
                    }
                    else
                    {
                        Deactivate(b);
                        if (b is MonoBehaviour mb) Coroutines.StopAll(mb);
                    }
                }
            }
        }

        // True when every object between g and the subtree root is active itself.
        static bool SubtreeActivePath(GameObject g, GameObject root)
        {
            for (Transform t = g.m_Transform; t != null && t != root.m_Transform; t = t.m_Parent)
                if (!t.m_GameObject.m_ActiveSelf) return false;
            return true;
        }

        static int CompareOrder(Behaviour a, Behaviour b)
        {
            int oa = Messages.Order(a.GetType()), ob = Messages.Order(b.GetType());
            return oa != ob ? oa.CompareTo(ob) : a.m_Sequence.CompareTo(b.m_Sequence);
        }

        // ---- the frame's phases ----

        internal static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                Behaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                Array.Sort(batch, CompareOrder);
                foreach (Behaviour b in batch)
                {
                    if (b.m_Started || !b.m_Live || b.m_Destroyed) continue;
                    b.m_Started = true;
                    object result = Messages.Call(b, Messages.Start);
                    if (result is IEnumerator routine && b is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                        Coroutines.Start(mb, routine);
                }
            }
        }

        // The update messages go to started behaviours; OnApplicationQuit to every enabled one.
        internal static void RunMessage(string message)
        {
            bool needsStart = message != Messages.OnApplicationQuit;
            foreach (Behaviour b in LiveSnapshot())
                if (b.m_Live && (b.m_Started || !needsStart) && !b.m_Destroyed) Messages.Call(b, message);
        }

        internal static Behaviour[] LiveSnapshot()
        {
            if (s_LiveDirty)
            {
                s_Live.RemoveAll(b =>
                {
                    if (b.m_Live) return false;
                    s_InLive.Remove(b);
                    return true;
                });
                s_LiveDirty = false;
            }
            Behaviour[] snapshot = s_Live.ToArray();
            Array.Sort(snapshot, CompareOrder);
            return snapshot;
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f)
            {
                s_TimedDestroy.Add(new KeyValuePair<float, Object>(Time.time + delay, obj));
                return;
            }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_DestroyQueue.Add(obj);
        }

        // End of frame: objects whose Destroy is due go.
        internal static void RunDestroys()
        {
            for (int i = 0; i < s_TimedDestroy.Count; i++)
            {
                if (s_TimedDestroy[i].Key > Time.time) continue;
                QueueDestroy(s_TimedDestroy[i].Value, 0f);
                s_TimedDestroy.RemoveAt(i--);
            }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                // Destroying a Transform removes its whole game object here, unlike Unity, which
                // refuses and logs an error saying to destroy the game object instead.
                case Transform t:
                    DestroyGameObject(t.m_GameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    Messages.Call(so, Messages.OnDisable);
                    Messages.Call(so, Messages.OnDestroy);
                    so.m_Destroyed = true;
                    Registry.Removed();
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            List<GameObject> tree = new List<GameObject>(root.Hierarchy(true));
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is Behaviour b) { Deactivate(b); if (b is MonoBehaviour mb) Coroutines.StopAll(mb); }
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) Messages.Call(b, Messages.OnDestroy);
            if (root.m_Destroyed) return;
            TransformTree.Detach(root.m_Transform);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
                go.m_Destroyed = true;
                Registry.Removed();
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                Deactivate(b);
                if (b is MonoBehaviour mb) Coroutines.StopAll(mb);
                if (b.m_Awoken) Messages.Call(b, Messages.OnDestroy);
            }
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        // Every object goes, with OnDisable and OnDestroy; queues and lists are emptied.
        internal static void Clear()
        {
            foreach (GameObject go in Registry.AllGameObjects())
                if (go.m_Transform.m_Parent == null && !Registry.SurvivesReset(go)) DestroyNow(go);
            foreach (Object a in Registry.AllAssets())
                if (!Registry.SurvivesReset(a)) DestroyNow(a);
            s_Live.Clear();
            s_InLive.Clear();
            s_StartQueue.Clear();
            s_PendingAwake.Clear();
            s_DestroyQueue.Clear();
            s_TimedDestroy.Clear();
            s_LiveDirty = false;
            s_Suspend = 0;
        }
    }

    internal static class Messages
    {
        internal const string Awake = "Awake", OnEnable = "OnEnable", Start = "Start", Update = "Update",
            LateUpdate = "LateUpdate", FixedUpdate = "FixedUpdate", OnDisable = "OnDisable", OnDestroy = "OnDestroy",
            OnApplicationQuit = "OnApplicationQuit";

        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Receivers = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        // The parameterless method of that name, declared on the type or a base, most derived first.
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
            s_Methods[(type, name)] = m;
            return m;
        }

        internal static object Call(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            return Invoke(m, target, null);
        }

        internal static object Invoke(MethodInfo m, object target, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // SendMessage: the method of that name with no parameter or one the value fits.
        internal static bool Send(Behaviour b, string name, object value)
        {
            Type type = b.GetType();
            if (!s_Receivers.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                    foreach (MethodInfo candidate in t.GetMethods(AnyInstance))
                        if (candidate.Name == name && candidate.GetParameters().Length <= 1 && !candidate.IsGenericMethodDefinition) { m = candidate; break; }
                s_Receivers[(type, name)] = m;
            }
            if (m == null) return false;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == 1 && value != null && !ps[0].ParameterType.IsInstanceOfType(value)) return false;
            Invoke(m, b, ps.Length == 0 ? null : new[] { value });
            return true;
        }

        internal static int Order(Type type)
        {
            if (s_Order.TryGetValue(type, out int order)) return order;
            DefaultExecutionOrder attr = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            order = attr != null ? attr.order : 0;
            s_Order[type] = order;
            return order;
        }

        // Assets (scriptable objects) are sent Awake and OnEnable when created or loaded.
        internal static void AwakeAsset(ScriptableObject so)
        {
            Call(so, Awake);
            if (!so.m_Destroyed) Call(so, OnEnable);
        }
    }
}

// Replacement for the networking library's SyncVar change detection. No weaver rewrites field
// writes here, so once a frame the [SyncVar] fields that name a hook are compared, on every object
// the client has spawned, with their values at the previous check; a changed one calls its hook
// (old, new), as the client does when an update arrives. The first look (at spawn) calls nothing.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    internal static class SyncVarHooks
    {
        sealed class HookedField
        {
            public FieldInfo field;
            public MethodInfo hook;
        }

        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, HookedField[]> byType = new Dictionary<Type, HookedField[]>();

        /// <summary>
        /// A hook name with no method taking (old, new) of the field's type is only logged here,
        /// the first time the type is looked up, and that field then never calls anything; the
        /// library's weaver rejects such a hook when it builds the code.
        /// </summary>
        static HookedField[] For(Type type)
        {
            if (byType.TryGetValue(type, out HookedField[] found))
                return found;
            List<HookedField> hooked = new List<HookedField>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Members))
                {
                    SyncVarAttribute syncVar = field.GetCustomAttribute<SyncVarAttribute>();
                    if (syncVar == null || string.IsNullOrEmpty(syncVar.hook))
                        continue;
                    MethodInfo hook = FindHook(type, syncVar.hook, field.FieldType);
                    if (hook == null)
                        Debug.LogError("SyncVar " + t.Name + "." + field.Name + ": no method " + syncVar.hook + "(" + field.FieldType.Name + " old, " + field.FieldType.Name + " new).");
                    else
                        hooked.Add(new HookedField { field = field, hook = hook });
                }
            }
            found = hooked.ToArray();
            byType[type] = found;
            return found;
        }

        static MethodInfo FindHook(Type type, string name, Type valueType)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(Members))
                {
                    if (method.Name != name)
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 2 && parameters[0].ParameterType == valueType && parameters[1].ParameterType == valueType)
                        return method;
                }
            }
            return null;
        }

        // Takes the values the client starts from.
        internal static void Snapshot(NetworkIdentity identity)
        {
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
            {
                HookedField[] fields = For(behaviour.GetType());
                object[] values = new object[fields.Length];
                for (int i = 0; i < fields.Length; ++i)
                    values[i] = fields[i].field.GetValue(behaviour);
                behaviour.hookSnapshot = values;
            }
        }

        internal static void Detect()
        {
            if (NetworkClient.spawned.Count == 0)
                return;
            // Hooks may spawn or destroy objects.
            List<NetworkIdentity> identities = new List<NetworkIdentity>(NetworkClient.spawned.Values);
            foreach (NetworkIdentity identity in identities)
            {
                if (identity == null || !identity.isClient)
                    continue;
                foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
                {
                    if (behaviour == null || behaviour.hookSnapshot == null)
                        continue;
                    HookedField[] fields = For(behaviour.GetType());
                    for (int i = 0; i < fields.Length; ++i)
                    {
                        object current = fields[i].field.GetValue(behaviour);
                        object previous = behaviour.hookSnapshot[i];
                        // Values are compared with object.Equals on boxed copies. Any number of
                        // writes between two checks give one hook call, with the value seen at the
                        // last check and the value now, whereas the library calls the hook once
                        // for each update it applies.
                        if (Equals(current, previous))
                            continue;
                        behaviour.hookSnapshot[i] = current;
                        try
                        {
                            fields[i].hook.Invoke(behaviour, new[] { previous, current });
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogError("SyncVar hook " + behaviour.GetType().Name + "." + fields[i].hook.Name + " failed: " + e.InnerException);
                        }
                    }
                }
            }
        }
    }
}

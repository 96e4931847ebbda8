using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace quaviNix
{
    public static class Utils
    {
        // Distance between the two entities' collider bounds, 0 when they touch or overlap. Used
        // for every range check, so a large monster can be hit from the edge of its body rather
        // than from its centre.
        public static float ClosestDistance(this Entity a, Entity b)
        {
            if (a == null || b == null) return float.MaxValue;
            if (a.collider == null || b.collider == null)
                return Vector3.Distance(a.transform.position, b.transform.position);

            Bounds first = a.collider.bounds;
            Bounds second = b.collider.bounds;
            // Per axis, the gap is the centre distance minus both half sizes; a negative gap means
            // the boxes overlap on that axis.
            Vector3 delta = first.center - second.center;
            Vector3 reach = first.extents + second.extents;
            Vector3 gap = new Vector3(
                Mathf.Max(0f, Mathf.Abs(delta.x) - reach.x),
                Mathf.Max(0f, Mathf.Abs(delta.y) - reach.y),
                Mathf.Max(0f, Mathf.Abs(delta.z) - reach.z));
            return gap.magnitude;
        }

        // The point on the entity's collider nearest to the given point, e.g. where a pursuer
        // should walk to. Without a collider the entity's position is used.
        public static Vector3 ClosestPoint(this Entity entity, Vector3 point)
        {
            if (entity == null) return point;
            if (entity.collider == null) return entity.transform.position;
            return entity.collider.ClosestPointOnBounds(point);
        }

        // Addon hooks: calls every method of the type whose name starts with the prefix, e.g.
        // all "Load_" methods of a message after it was filled.
        public static void InvokeMany(Type type, object onObject, string methodPrefix, params object[] args)
        {
            foreach (MethodInfo method in GetMethodsByPrefix(type, methodPrefix))
                method.Invoke(onObject, args);
        }

        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo[]> lookup =
            new Dictionary<KeyValuePair<Type, string>, MethodInfo[]>();

        // Reflection is slow, so the methods of a type and prefix are looked up once.
        static MethodInfo[] GetMethodsByPrefix(Type type, string methodPrefix)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, methodPrefix);
            if (!lookup.TryGetValue(key, out MethodInfo[] methods))
            {
                List<MethodInfo> found = new List<MethodInfo>();
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    if (method.Name.StartsWith(methodPrefix, StringComparison.Ordinal))
                        found.Add(method);
                methods = found.ToArray();
                lookup[key] = methods;
            }
            return methods;
        }

        // True while the mouse is over any UI element, so world clicks can be ignored.
        public static bool IsCursorOverUserInterface()
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        // Short human readable durations for tooltips: "45s", "2m 5s", "1h 3m".
        public static string PrettySeconds(float seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            string result = "";
            if (t.Days > 0) result += t.Days + "d";
            if (t.Hours > 0) result += " " + t.Hours + "h";
            if (t.Minutes > 0) result += " " + t.Minutes + "m";
            // Fractions are kept only below one minute, where 1.5s still matters.
            if (t.TotalSeconds < 60 && seconds != Mathf.Floor(seconds)) result += " " + seconds.ToString("0.#") + "s";
            else if (t.Seconds > 0) result += " " + t.Seconds + "s";
            return result == "" ? "0s" : result.Trim();
        }

        // Tooltip texts are authored in one inspector line, so "\n" is written as two characters.
        public static string UnescapeNewlines(string text)
        {
            return text != null ? text.Replace("\\n", "\n") : text;
        }
    }
}

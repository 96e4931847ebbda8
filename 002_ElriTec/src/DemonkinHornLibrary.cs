/*
 * Loads the prefabs under one Resources folder once, keeps those carrying a DemonkinHornFit in
 * ordinal name order, and serves them by clamped index; StyleCount and GetStyle both trigger the
 * load first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Resources-loaded registry of the horn styles, sorted by prefab name.
/// </summary>
public static class DemonkinHornLibrary
{
    private const string ResourcePath = "Characters/Demonkin";

    private static DemonkinHornFit[] styles;

    public static int StyleCount
    {
        get
        {
            EnsureLoaded();
            return styles.Length;
        }
    }

    public static DemonkinHornFit GetStyle(int index)
    {
        EnsureLoaded();
        if (styles.Length == 0) return null;
        // Out-of-range indexes clamp to the ends: with 4 styles, -1 gives style 0 and 9 gives
        // style 3.
        index = Mathf.Clamp(index, 0, styles.Length - 1);
        return styles[index];
    }

    public static void EnsureLoaded()
    {
        if (styles != null) return;

        GameObject[] loaded = Resources.LoadAll<GameObject>(ResourcePath);
        // Ordinal comparison keeps the index of each style fixed by its prefab name, independent
        // of culture.
        Array.Sort(loaded, (a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));

        var found = new List<DemonkinHornFit>(loaded.Length);
        for (int i = 0; i < loaded.Length; i++)
        {
            if (loaded[i] == null) continue;
            DemonkinHornFit fit = loaded[i].GetComponent<DemonkinHornFit>();
            if (fit != null) found.Add(fit);
        }
        styles = found.ToArray();
    }
}

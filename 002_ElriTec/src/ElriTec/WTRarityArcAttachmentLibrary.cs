/*
 * Holds baked per-mesh attachment data (points, normals, bones) as a Unity asset and resolves a
 * mesh to its entry through static caches. The caches are built lazily on the first query, from a
 * library installed with Use or else from the asset in Resources, and only a library whose version
 * equals CurrentVersion is indexed. An exact key of name, vertex count and rounded bounds size is
 * tried first, then a looser name-and-count key. Use and ClearForced drop the caches so the next
 * query rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ElriTec
{
  /// <summary>
  /// Generated library of WT attachment probe vertices and skin correspondence,
  /// looked up by mesh so arc generation can use baked points.
  /// </summary>
  public sealed class WTRarityArcAttachmentLibrary : ScriptableObject
  {
    /// <summary>
    /// A library with any other version yields an empty lookup, so raising this value makes older
    /// baked assets resolve nothing until they are baked again.
    /// </summary>
    public const int CurrentVersion = 4;
    public const string ResourcePath = "VFX/WTRarityArcAttachmentLibrary";

    public int version = CurrentVersion;
    public Entry[] entries = Array.Empty<Entry>();

    [Serializable]
    public sealed class Entry
    {
      public string key;
      public string meshName;
      public Vector3[] points;
      public Vector3[] normals;
      public int[] bones;
    }

    private static WTRarityArcAttachmentLibrary loaded;
    private static Dictionary<string, Entry> lookup;
    private static Dictionary<string, Entry> looseLookup;
    /// <summary>
    /// When true, EnsureLookup uses loaded as given and never falls back to Resources, even if its
    /// version does not match.
    /// </summary>
    private static bool forced;

    public static void Use(WTRarityArcAttachmentLibrary library)
    {
      loaded = library;
      forced = library != null;
      // Nulling lookup is what makes EnsureLookup rebuild from the new library on the next query.
      lookup = null;
      looseLookup = null;
    }

    public static void ClearForced()
    {
      forced = false;
      loaded = null;
      lookup = null;
      looseLookup = null;
    }

    public static bool ContainsMesh(string meshName)
    {
      EnsureLookup();
      if (lookup == null || string.IsNullOrEmpty(meshName)) return false;
      // A linear scan is needed because meshName is only part of the dictionary key.
      foreach (Entry entry in lookup.Values)
      {
        if (entry != null && entry.meshName == meshName) return true;
      }
      return false;
    }

    public static bool TryGet(Mesh mesh, out Entry entry)
    {
      entry = null;
      if (mesh == null) return false;
      EnsureLookup();
      if (lookup == null) return false;
      if (lookup.TryGetValue(Key(mesh), out entry) && entry != null) return true;
      entry = null;
      // The mesh bounds may differ slightly from the baked ones; retry with
      // just meshName and vertex count.
      return looseLookup != null && looseLookup.TryGetValue(LooseKey(mesh.name, mesh.vertexCount), out entry) && entry != null;
    }

    private static string LooseKey(string meshName, int vertexCount)
    {
      return meshName + "|" + vertexCount.ToString(CultureInfo.InvariantCulture);
    }

    public static string Key(Mesh mesh)
    {
      Vector3 size = mesh.bounds.size;
      // The 0.### format rounds to three decimals and drops trailing zeros, so a mesh "Arm" with
      // 120 vertices and bounds size (0.5, 1.23456, 2) gives "Arm|120|0.5,1.235,2".
      return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.###},{3:0.###},{4:0.###}",
        mesh.name, mesh.vertexCount, size.x, size.y, size.z);
    }

    private static void EnsureLookup()
    {
      if (lookup != null) return;
      looseLookup = new Dictionary<string, Entry>();
      WTRarityArcAttachmentLibrary library = loaded;
      // Without Use, a previously loaded library is reused only if its version matches; otherwise
      // the asset is loaded from Resources.
      if (!forced && (library == null || library.version != CurrentVersion))
      {
        library = Resources.Load<WTRarityArcAttachmentLibrary>(ResourcePath);
      }
      if (library == null || library.version != CurrentVersion || library.entries == null)
      {
        // An empty, non-null lookup caches the miss, so Resources is not queried again until Use
        // or ClearForced resets it.
        lookup = new Dictionary<string, Entry>();
        return;
      }
      lookup = new Dictionary<string, Entry>(library.entries.Length);
      for (int i = 0; i < library.entries.Length; i++)
      {
        Entry entry = library.entries[i];
        if (entry == null || string.IsNullOrEmpty(entry.key)) continue;
        // If several entries share a key, the last one wins.
        lookup[entry.key] = entry;
      }
      // Build a secondary lookup keyed by meshName|vertexCount alone so a mesh
      // whose local-space bounds differ slightly still resolves to the baked
      // entry. Keys shared by several entries are dropped as ambiguous.
      HashSet<string> ambiguousLoose = new HashSet<string>();
      for (int i = 0; i < library.entries.Length; i++)
      {
        Entry entry = library.entries[i];
        // Entries without points are left out of the loose lookup only.
        if (entry == null || string.IsNullOrEmpty(entry.key) || entry.points == null) continue;
        int firstBar = entry.key.IndexOf('|');
        int secondBar = firstBar >= 0 ? entry.key.IndexOf('|', firstBar + 1) : -1;
        if (secondBar < 0) continue;
        // The text before the second bar is name and vertex count, so "Arm|120|0.5,1.235,2"
        // becomes "Arm|120", which matches what LooseKey builds.
        string looseKey = entry.key.Substring(0, secondBar);
        if (looseLookup.ContainsKey(looseKey))
        {
          ambiguousLoose.Add(looseKey);
          continue;
        }
        looseLookup[looseKey] = entry;
      }
      // Removing the ambiguous keys after the loop rather than inside it stops a third entry with
      // the same key from being added back.
      foreach (string looseKey in ambiguousLoose) looseLookup.Remove(looseKey);
      loaded = library;
    }
  }
}

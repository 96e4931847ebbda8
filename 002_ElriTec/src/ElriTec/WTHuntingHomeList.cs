/*
 * Asset holding parallel arrays: home positions with hotspot and NavMesh-valid flags. Count reads
 * only homes, so the flag arrays must match its length.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>Committed snapshot of eligible wandering returns.</summary>
    [CreateAssetMenu(fileName = "WTHuntingHomeList", menuName = "Wandering Tales/Hunting Home List")]
    public sealed class WTHuntingHomeList : ScriptableObject
    {
        public Vector3[] homes = new Vector3[0];
        public bool[] hotspots = new bool[0];
        public bool[] navMeshValid = new bool[0];
        public int Count { get { return homes == null ? 0 : homes.Length; } }
    }
}

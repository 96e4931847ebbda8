/*
 * Data-only component describing one world overview region: biome, city, source scene, grid row
 * and column, status, and named border points. Both border arrays start empty rather than null.
 */
using System;
using UnityEngine;

namespace ElriTec.World
{
    public sealed class WTWorldOverviewRegion : MonoBehaviour
    {
        public const float PlayableSize = 1500f;
        public const float GridSpacing = 1500f;
        public string biome;
        public string cityName;
        public string sourceScene;
        public int row = 1;
        public int column = 1;
        public string status = "Playable";
        public string[] borderNames = Array.Empty<string>();
        public Vector3[] borderLocalPoints = Array.Empty<Vector3>();
    }
}

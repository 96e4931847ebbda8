/*
 * Inspector-serialized data for one portal invasion site, naming its marker, hunting spot, giant
 * prefab and levels; it has no behaviour.
 */
using System;
using UnityEngine;

namespace ElriTec
{
    [Serializable]
    public sealed class WTPortalInvasionLocation
    {
        public string label;
        public Transform marker;
        public HuntingSpot sourceHuntingSpot;
        public GameObject giantMonsterPrefab;
        [Min(1)] public int monsterContentLevel = 1;
        [Min(1)] public int giantLevel = 8;
        public bool allowGiantFinale = true;
    }
}

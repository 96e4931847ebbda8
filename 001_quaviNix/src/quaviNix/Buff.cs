using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// An active buff or status on an entity: which BuffSkill (by hash), at which level, and
    /// until when.
    /// </summary>
    [Serializable]
    public struct Buff
    {
        public int hash;
        public int level;
        public double buffTimeEnd;

        public Buff(BuffSkill data, int level)
        {
            hash = data.name.GetStableHashCode();
            this.level = level;
            buffTimeEnd = NetworkTime.time + data.buffTime.Get(level);
        }

        public BuffSkill data => ScriptableSkill.All.TryGetValue(hash, out ScriptableSkill skill) ? skill as BuffSkill : null;
        public string name => data.name;
        public Sprite image => data.image;
        public float buffTime => data.buffTime.Get(level);

        public string ToolTip()
        {
            return data.ToolTip(level);
        }

        public float BuffTimeRemaining()
        {
            return NetworkTime.time >= buffTimeEnd ? 0 : (float)(buffTimeEnd - NetworkTime.time);
        }
    }
}

/*
 * Holds one status icon for a target display, built either from explicit values (a non-buff entry
 * that is neutral by default) or from a Buff, whose harmful flag sets the polarity.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    // UI data for displaying the target's status effects
    public struct TargetStatusDisplay
    {
        public Sprite image;
        public string toolTip;
        public double timeEnd;
        public float duration;
        public Buff buff;
        public bool isBuff;
        // Usable for buffs/debuffs.
        public int stacks;
        // Used for combat buffs/debuffs.
        public TargetStatusPolarity polarity;

        public TargetStatusDisplay(
            Sprite image,
            string toolTip,
            double timeEnd,
            float duration,
            int stacks = 0,
            TargetStatusPolarity polarity = TargetStatusPolarity.Neutral)
        {
            this.image = image;
            this.toolTip = toolTip;
            this.timeEnd = timeEnd;
            this.duration = duration;
            this.buff = default;
            this.isBuff = false;
            this.stacks = stacks;
            this.polarity = polarity;
        }

        /// <summary>
        /// Buff entries carry no tooltip string, while isBuff and buff are set and stacks stays 0.
        /// </summary>
        public TargetStatusDisplay(Buff buff)
        {
            this.image = buff.image;
            this.toolTip = null;
            // Remaining time is added to the current network time, so timeEnd is an absolute
            // moment; 5 s left at network time 100 gives 105.
            this.timeEnd = NetworkTime.time + buff.BuffTimeRemaining();
            this.duration = buff.buffTime;
            this.buff = buff;
            this.isBuff = true;
            this.stacks = 0;
            this.polarity = buff.data.isHarmful
                ? TargetStatusPolarity.Negative
                : TargetStatusPolarity.Positive;
        }
    }
}

/*
 * Serializable settings records for unit frames: how health and resource values are shown and
 * whether they are abbreviated, plus a versioned container that holds layout and text settings for
 * the player, target and focus frames, an unlock flag and a normalized position.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    [Serializable]
    public sealed class WTUnitFrameTextSettings
    {
        public WTUnitFrameValueDisplayMode healthMode;
        public WTUnitFrameValueDisplayMode resourceMode;
        public bool abbreviateValues;
    }

    [Serializable]
    internal sealed class WTUnitFrameSettings
    {
        public int version = 1;
        public bool framesUnlocked;
        public WTUnitFrameLayout player;
        public WTUnitFrameLayout target;
        public WTUnitFrameLayout focus;
        public WTUnitFrameTextSettings playerText;
        public WTUnitFrameTextSettings targetText;
        public WTUnitFrameTextSettings focusText;
        public Vector2 settingsNormalizedPosition;
    }
}

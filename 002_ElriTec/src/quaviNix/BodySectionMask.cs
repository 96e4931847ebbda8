using System;

namespace quaviNix
{
    /// <summary>
    /// Body sections of the base mesh that equipment hides or covers with an underlayer. Items
    /// combine several, so each section is one bit.
    /// </summary>
    [Flags]
    public enum BodySectionMask
    {
        None = 0,
        HeadNeck = 1 << 0,
        Torso = 1 << 1,
        Arms = 1 << 2,
        Hands = 1 << 3,
        PelvisUpperLegs = 1 << 4
    }
}

using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Animator controller used while the equipped weapon's category starts with categoryPrefix.
    /// </summary>
    [Serializable]
    public struct WeaponAnimatorProfile
    {
        public string categoryPrefix;
        public RuntimeAnimatorController controller;
    }
}

// Stand-in for the soldier animation sample that GalriDex's state machine behaviour plugs into:
// the soldier's controller, which only keeps the weapon it was told to draw.
using UnityEngine;

namespace GalriDex
{
    public class HumanSoldierController : MonoBehaviour
    {
        /// <summary>The weapon last drawn.</summary>
        public SoldierWeapons currentWeapon;

        public void ChangeWeapon(SoldierWeapons weapon)
        {
            currentWeapon = weapon;
        }
    }
}

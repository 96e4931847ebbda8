/*
 * When the animator enters the state this behaviour sits on, it tells the animated object's
 * HumanSoldierController to switch to weaponToDraw.
 */
using UnityEngine;

namespace GalriDex
{
    public class HumanSoldierChangeWeaponSMB : StateMachineBehaviour
    {
        public SoldierWeapons weaponToDraw;
        HumanSoldierController hSC;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {

            // The controller is looked up once and cached; the lookup is repeated only while none
            // has been found.
            if (hSC == null)
            {
                hSC = animator.GetComponent<HumanSoldierController>();
            }

            if (hSC)
            {
                hSC.ChangeWeapon(weaponToDraw);
            }
        }
    }
}

/*
 * Passive skill asset for racial traits, with no behaviour beyond PassiveSkill.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Racial Passive")]
    public sealed class RacialPassiveSkill : PassiveSkill { }
}

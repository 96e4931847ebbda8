/*
 * Agility player attribute component, limited to one per object, reporting the Agility attribute
 * type.
 */
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Agility : PlayerAttribute
    {
        public override PrimaryAttributeType attributeType => PrimaryAttributeType.Agility;
    }
}

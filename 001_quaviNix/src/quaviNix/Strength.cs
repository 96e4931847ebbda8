/*
 * Strength attribute component, one per object, with no bonus logic of its own.
 */
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    public class Strength : PlayerAttribute
    {
        public override PrimaryAttributeType attributeType => PrimaryAttributeType.Strength;
    }
}

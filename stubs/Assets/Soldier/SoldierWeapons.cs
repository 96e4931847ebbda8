// Stand-in for the soldier animation sample: the weapon a state asks the soldier to draw. The
// game's files name no weapon; animator states store it as its saved integer.
namespace GalriDex
{
    public enum SoldierWeapons
    {
    }
}

using UnityEngine;

namespace quaviNix
{
    //this dummy script is identical to the normal Skills script, but it is specific
    //to mounts to be used for mount skills in the future. note that we need a seperate
    //script for mount skills in order to have a seperate inspector variable e.g.
    //"skills" and "mountSkills" for the mount prefabs
    public class MountSkills : Skills
    {
        // always weaved since monster mounts don't use it
        public override bool Weaved() { return true; }
    }
}

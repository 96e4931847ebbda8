// Replacement for the networking library's on-screen log console (GUIConsole). The console device
// has no immediate-mode GUI to draw it on, so it is a component the game only switches on and off.
using UnityEngine;

namespace Mirror
{
    public class GUIConsole : MonoBehaviour { }
}

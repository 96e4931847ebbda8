/*
 * A serializable UnityEvent passing a string, editable in the inspector.
 */
using System;
using UnityEngine.Events;

namespace quaviNix
{
    [Serializable] public class UnityEventString : UnityEvent<string> {}
}

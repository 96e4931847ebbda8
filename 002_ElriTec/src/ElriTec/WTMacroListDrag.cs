using UnityEngine;
using UnityEngine.EventSystems;

namespace ElriTec
{
    internal sealed class WTMacroListDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public string macroId;

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A macro that fails CanDrag clears DragId to null, so no stale id from an earlier
            // drag survives.
            WTMacroExecutor.DragId = WTMacroStore.CanDrag(WTMacroStore.GetById(macroId)) ? macroId : null;
        }

        // The event system starts a drag only on an object that takes its moves; the row has nothing to move.
        public void OnDrag(PointerEventData eventData) { }
    }
}

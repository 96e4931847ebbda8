using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// A slot that can be dragged onto another. The slot's object name is its index and its tag
    /// its kind ("InventorySlot", "EquipmentSlot", "SkillbarSlot", ...). A drop tells the local
    /// player "OnDragAndDrop_{fromTag}_{toTag}" with {fromIndex, toIndex}; a drag that ends on no
    /// slot tells it "OnDragAndClear_{tag}" with the index. The player's components decide.
    /// </summary>
    public class UIDragAndDropable : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        public bool dragable = true;
        public bool dropable = true;

        // What follows the pointer while dragging; it shows this slot's icon.
        public GameObject drageePrefab;

        // Set by whatever took the drop, so the end of the drag knows it was not a miss.
        [HideInInspector] public bool draggedToSlot;
        [HideInInspector] public bool droppedToSlotThisDrag;

        GameObject dragee;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!dragable) return;
            draggedToSlot = false;
            droppedToSlotThisDrag = false;
            UIUtils.BeginUIDrag(this);

            Canvas canvas = GetComponentInParent<Canvas>();
            if (drageePrefab != null && canvas != null)
            {
                dragee = Instantiate(drageePrefab, canvas.rootCanvas.transform, false);
                dragee.transform.SetAsLastSibling();
                dragee.transform.position = eventData.position;
                Image icon = dragee.GetComponentInChildren<Image>();
                Image own = GetComponent<Image>();
                if (icon != null && own != null)
                {
                    icon.sprite = own.sprite;
                    icon.color = own.color;
                    // The dragee must not catch the drop meant for the slot beneath it.
                    icon.raycastTarget = false;
                }
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (dragee != null) dragee.transform.position = eventData.position;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (dragee != null) Destroy(dragee);
            dragee = null;
            UIUtils.EndUIDrag(this);
            if (!dragable) return;

            if (!draggedToSlot && int.TryParse(name, out int index))
            {
                Player player = Player.localPlayer;
                if (player != null)
                    player.SendMessage("OnDragAndClear_" + tag, index, SendMessageOptions.DontRequireReceiver);
            }
            draggedToSlot = false;
        }

        public void OnDrop(PointerEventData eventData)
        {
            if (!dropable || eventData == null || eventData.pointerDrag == null) return;
            Player player = Player.localPlayer;
            if (player == null || !int.TryParse(name, out int to)) return;

            UIDragAndDropable source = eventData.pointerDrag.GetComponent<UIDragAndDropable>();
            if (source == null)
            {
                // Something that is not a slot (a macro row) dropped on an action slot: the
                // action bar's own hook places it, and the bar is kept as any other placement.
                if (CompareTag("SkillbarSlot") && PlayerSkillbar.assignCustomSlotFromDrag != null)
                {
                    PlayerSkillbar.assignCustomSlotFromDrag(to);
                    player.skillbar.PersistSlots();
                }
                return;
            }
            if (source == this || !source.dragable || !int.TryParse(source.name, out int from)) return;

            source.draggedToSlot = true;
            source.droppedToSlotThisDrag = true;
            player.SendMessage("OnDragAndDrop_" + source.tag + "_" + tag, new int[] { from, to },
                SendMessageOptions.DontRequireReceiver);
        }

        void OnDisable()
        {
            // A slot hidden mid-drag gets no end; its dragee and drag flag go now.
            if (dragee != null) Destroy(dragee);
            dragee = null;
            UIUtils.EndUIDrag(this);
        }
    }
}

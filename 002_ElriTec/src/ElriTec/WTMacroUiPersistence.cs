/*
 * Saves and restores where the macro window and its help panel sit, per character, as positions
 * normalized to the canvas size so they survive a resolution change. Load reads the JSON from
 * PlayerPrefs, and SaveWindow and SaveHelp each load, change one panel's fields and write the
 * whole record back. WTMacroPanelDragHandle moves a panel with the pointer, keeps it inside the
 * canvas through ClampToCanvas and calls a supplied callback when a drag ends.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// hasWindow and hasHelp mark which of the two positions were ever saved, since a zero vector
    /// is also a valid position.
    /// </summary>
    [Serializable]
    public sealed class WTMacroUiSave
    {
        public int version = 1;
        public Vector2 windowNormalized;
        public Vector2 helpNormalized;
        public bool hasWindow;
        public bool hasHelp;
    }

    public static class WTMacroUiPersistence
    {
        const int SaveVersion = 1;

        public static string Key(string characterName)
        {
            return characterName + "_WT_MacroUi_v" + SaveVersion;
        }

        public static WTMacroUiSave Load()
        {
            Player player = Player.localPlayer;
            // Any missing, unreadable or wrong-version data yields a fresh default record, never
            // null.
            if (player == null)
                return new WTMacroUiSave();
            string json = PlayerPrefs.GetString(Key(player.name), "");
            if (string.IsNullOrEmpty(json))
                return new WTMacroUiSave();
            WTMacroUiSave save;
            try { save = JsonUtility.FromJson<WTMacroUiSave>(json); }
            catch (Exception) { save = null; }
            return save != null && save.version == SaveVersion ? save : new WTMacroUiSave();
        }

        /// <summary>
        /// Load, modify, write: the help panel's saved position is kept while the window's is
        /// replaced.
        /// </summary>
        public static void SaveWindow(Vector2 normalized)
        {
            WTMacroUiSave save = Load();
            save.version = SaveVersion;
            save.windowNormalized = normalized;
            save.hasWindow = true;
            Write(save);
        }

        public static void SaveHelp(Vector2 normalized)
        {
            WTMacroUiSave save = Load();
            save.version = SaveVersion;
            save.helpNormalized = normalized;
            save.hasHelp = true;
            Write(save);
        }

        static void Write(WTMacroUiSave save)
        {
            Player player = Player.localPlayer;
            if (player == null)
                return;
            PlayerPrefs.SetString(Key(player.name), JsonUtility.ToJson(save));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Divides the anchored position by the canvas size: on a 1920x1080 canvas, (480, -270)
        /// becomes (0.25, -0.25); a zero-sized canvas gives zero.
        /// </summary>
        public static Vector2 ToNormalized(RectTransform panel, RectTransform canvas)
        {
            if (panel == null || canvas == null || canvas.rect.width == 0f || canvas.rect.height == 0f)
                return Vector2.zero;
            return new Vector2(panel.anchoredPosition.x / canvas.rect.width,
                               panel.anchoredPosition.y / canvas.rect.height);
        }

        public static Vector2 FromNormalized(Vector2 normalized, RectTransform canvas)
        {
            if (canvas == null)
                return Vector2.zero;
            return Vector2.Scale(normalized, canvas.rect.size);
        }

        /// <summary>
        /// Limits each axis to plus or minus half the size difference: a 400-wide panel on a
        /// 1920-wide canvas may move from -760 to 760, and a panel wider than the canvas is pinned
        /// at 0.
        /// </summary>
        public static Vector2 ClampToCanvas(RectTransform panel, RectTransform canvas, Vector2 position)
        {
            if (panel == null || canvas == null)
                return position;
            Vector2 limit = (canvas.rect.size - panel.rect.size) * 0.5f;
            position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, limit.x), Mathf.Max(0f, limit.x));
            position.y = Mathf.Clamp(position.y, -Mathf.Max(0f, limit.y), Mathf.Max(0f, limit.y));
            return position;
        }
    }

    sealed class WTMacroPanelDragHandle : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RectTransform panel;
        RectTransform canvas;
        Action onSaved;
        /// <summary>
        /// Difference between the panel position and the grab point, so the panel keeps its place
        /// under the pointer instead of jumping.
        /// </summary>
        Vector2 offset;
        bool dragging;

        public void Configure(RectTransform panelRect, RectTransform canvasRect, Action saved)
        {
            panel = panelRect;
            canvas = canvasRect;
            onSaved = saved;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (panel == null || canvas == null)
                return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvas, eventData.position, eventData.pressEventCamera, out local))
                return;
            // Pointer and panel positions are both in the canvas's local space, which is what
            // makes this difference valid for later drag events.
            offset = panel.anchoredPosition - local;
            dragging = true;
            UIUtils.BeginUIDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || panel == null || canvas == null)
                return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvas, eventData.position, eventData.pressEventCamera, out local))
                return;
            // Each move is clamped as it happens, so the panel never leaves the canvas during the
            // drag.
            panel.anchoredPosition = WTMacroUiPersistence.ClampToCanvas(panel, canvas, local + offset);
        }

        /// <summary>
        /// Only a drag that actually began fires onSaved; the callback receives nothing and must
        /// read the panel position itself.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging)
                return;
            dragging = false;
            UIUtils.EndUIDrag(this);
            if (onSaved != null)
                onSaved();
        }

        void OnDisable()
        {
            EndDrag();
        }

        void OnDestroy()
        {
            EndDrag();
        }

        /// <summary>
        /// Pairs the BeginUIDrag from drag start with an EndUIDrag even when the object is disabled
        /// or destroyed mid-drag; it is called even if no drag had begun.
        /// </summary>
        void EndDrag()
        {
            dragging = false;
            UIUtils.EndUIDrag(this);
        }
    }
}

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Shared UI helpers: slot pooling, the "is the keyboard taken" checks that gate hotkeys and
    /// movement, and the bookkeeping of window drags that block clicks into the world.
    /// </summary>
    public static class UIUtils
    {
        // Set while a keybinding window waits for the next key.
        public static bool keyCaptureActive;

        // Set while the action bars are in keybind mode (hover a slot, press a key).
        public static bool actionBarKeybindCaptureActive;

        // An extra reason to ignore world clicks (ground targeting chains onto it).
        public static Func<bool> extraWorldClickBlock;

        // Owners of window drags in progress; a set so a repeated Begin or End counts once.
        static readonly HashSet<object> uiDrags = new HashSet<object>();

        public static bool IsUIDragActive
        {
            get
            {
                // Destroyed owners never send their End, so they are dropped here.
                uiDrags.RemoveWhere(owner => owner is UnityEngine.Object o && o == null);
                return uiDrags.Count > 0;
            }
        }

        public static void BeginUIDrag(object owner)
        {
            if (owner != null) uiDrags.Add(owner);
        }

        public static void EndUIDrag(object owner)
        {
            if (owner != null) uiDrags.Remove(owner);
        }

        // Instantiates or destroys children of parent until it holds amount copies of prefab.
        public static void BalancePrefabs(GameObject prefab, int amount, Transform parent)
        {
            for (int i = parent.childCount; i < amount; ++i)
                UnityEngine.Object.Instantiate(prefab, parent, false);

            // Destroy waits for the end of the frame, so the surplus is counted from the end.
            for (int i = parent.childCount - 1; i >= amount; --i)
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
        }

        // A text field holds the keyboard while it is the selected object and can be typed into.
        public static bool AnyTextInputActive()
        {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            if (selected == null || !selected.activeInHierarchy) return false;
            InputField legacy = selected.GetComponent<InputField>();
            if (legacy != null && legacy.isActiveAndEnabled && legacy.IsInteractable()) return true;
            TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
            return tmp != null && tmp.isActiveAndEnabled && tmp.IsInteractable();
        }

        // Typing or a key capture: hotkeys must not fire.
        public static bool AnyInputActive()
        {
            return AnyTextInputActive() || keyCaptureActive || actionBarKeybindCaptureActive;
        }

        // Action-bar keybind mode only takes the keys pressed over a slot; the character may still
        // walk meanwhile. Typing or a keybinding-window capture stops movement.
        public static bool AllowMovementDespiteHotkeys()
        {
            return actionBarKeybindCaptureActive && !keyCaptureActive && !AnyTextInputActive();
        }

        public static bool WorldClicksBlocked()
        {
            return IsUIDragActive || (extraWorldClickBlock != null && extraWorldClickBlock());
        }

        // Leaves the focused text field without touching anything else that is selected.
        public static void DeselectCarefully()
        {
            EventSystem events = EventSystem.current;
            if (events != null && AnyTextInputActive())
                events.SetSelectedGameObject(null);
        }

        // A window moved under a canvas keeps the canvas' scale, whatever scale it was built with.
        public static void ScaleToCanvasScaler(GameObject go, Transform canvas)
        {
            if (go == null || canvas == null) return;
            if (go.transform.parent == canvas)
                go.transform.localScale = Vector3.one;
            else
            {
                Vector3 canvasScale = canvas.lossyScale;
                Vector3 parentScale = go.transform.parent != null ? go.transform.parent.lossyScale : Vector3.one;
                go.transform.localScale = new Vector3(
                    parentScale.x != 0f ? canvasScale.x / parentScale.x : 1f,
                    parentScale.y != 0f ? canvasScale.y / parentScale.y : 1f,
                    parentScale.z != 0f ? canvasScale.z / parentScale.z : 1f);
            }
        }
    }
}

/*
 * Moves an existing window under a host rectangle and later puts it back. Host records the
 * window's parent, layout, image colour and cancel-panel state once per instance ID. It then
 * reparents the window, re-lays it out, dims its image, disables its cancel panel, hides its
 * active Close buttons and disables its drag behaviours, remembering each change. Release undoes
 * those changes from the record and drops it, so each Host pairs with one Release.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using quaviNix;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace ElriTec
{
    /// <summary>Temporarily hosts an existing panel without creating a duplicate controller path.</summary>
    public static class WTOptionsHostedPanel
    {
        sealed class State
        {
            public Transform parent;
            public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
            public Color color;
            public bool cancelEnabled, hadCancel;
            public readonly List<Behaviour> drags = new List<Behaviour>();
            public readonly List<GameObject> hiddenCloses = new List<GameObject>();
        }
        static readonly Dictionary<int, State> states = new Dictionary<int, State>();

        public static void Host(GameObject window, RectTransform host, bool stretch)
        {
            if (window == null || host == null) return;
            int id = window.GetInstanceID();
            RectTransform rect = window.transform as RectTransform;
            // The snapshot is taken only on the first Host; later calls reuse it, so the original
            // layout survives repeated hosting.
            if (!states.TryGetValue(id, out State state))
            {
                state = new State();
                state.parent = window.transform.parent;
                state.anchorMin = rect.anchorMin; state.anchorMax = rect.anchorMax; state.pivot = rect.pivot;
                state.anchoredPosition = rect.anchoredPosition; state.sizeDelta = rect.sizeDelta;
                Image image = window.GetComponent<Image>();
                state.color = image != null ? image.color : Color.white;
                UICancelPanel cancel = window.GetComponent<UICancelPanel>();
                state.hadCancel = cancel != null;
                state.cancelEnabled = cancel != null && cancel.enabled;
                states[id] = state;
            }

            window.transform.SetParent(host, false);
            if (stretch)
            {
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, .5f);
                rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            }
            else
            {
                // Makes a top-anchored, full-width strip at least 120 tall, based on the recorded
                // height: 90 becomes 120, while 300 stays 300.
                float height = Mathf.Max(120f, state.sizeDelta.y);
                rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(1, 1);
                rect.pivot = new Vector2(.5f, 1f); rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(0, height);
            }

            Image hosted = window.GetComponent<Image>();
            // Keeps the tint and sets alpha to .28; the recorded colour is restored on Release.
            if (hosted != null) hosted.color = new Color(hosted.color.r, hosted.color.g, hosted.color.b, .28f);
            UICancelPanel cancelPanel = window.GetComponent<UICancelPanel>();
            if (cancelPanel != null) cancelPanel.enabled = false;
            Button[] buttons = window.GetComponentsInChildren<Button>(true);
            // Only Close buttons that are active now are hidden and recorded. A repeat Host
            // therefore does not record them twice, and Release leaves buttons that were already
            // hidden alone.
            for (int i = 0; i < buttons.Length; i++)
                if (buttons[i].name == "Close" && buttons[i].gameObject.activeSelf)
                {
                    buttons[i].gameObject.SetActive(false); state.hiddenCloses.Add(buttons[i].gameObject);
                }
            MonoBehaviour[] behaviours = window.GetComponentsInChildren<MonoBehaviour>(true);
            // Any enabled behaviour whose type name contains Drag, case-sensitive, is switched
            // off. Behaviours that were already disabled are not recorded, so Release will not
            // turn them on.
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour != null && behaviour.enabled && behaviour.GetType().Name.IndexOf("Drag", StringComparison.Ordinal) >= 0)
                {
                    behaviour.enabled = false; state.drags.Add(behaviour);
                }
            // Activated whatever its earlier state; Release does not deactivate it.
            window.SetActive(true);
        }

        public static void Release(GameObject window)
        {
            if (window == null) return;
            int id = window.GetInstanceID();
            // A window that was never hosted is left untouched.
            if (!states.TryGetValue(id, out State state)) return;
            RectTransform rect = window.transform as RectTransform;
            // With no recorded parent, the window stays under the host.
            if (state.parent != null) window.transform.SetParent(state.parent, false);
            rect.anchorMin = state.anchorMin; rect.anchorMax = state.anchorMax; rect.pivot = state.pivot;
            rect.anchoredPosition = state.anchoredPosition; rect.sizeDelta = state.sizeDelta;
            Image image = window.GetComponent<Image>();
            if (image != null) image.color = state.color;
            UICancelPanel cancel = window.GetComponent<UICancelPanel>();
            // The cancel panel is restored only if one existed when the record was taken.
            if (cancel != null && state.hadCancel) cancel.enabled = state.cancelEnabled;
            // Entries destroyed in the meantime are skipped.
            for (int i = 0; i < state.hiddenCloses.Count; i++) if (state.hiddenCloses[i] != null) state.hiddenCloses[i].SetActive(true);
            for (int i = 0; i < state.drags.Count; i++) if (state.drags[i] != null) state.drags[i].enabled = true;
            states.Remove(id);
        }
    }
}

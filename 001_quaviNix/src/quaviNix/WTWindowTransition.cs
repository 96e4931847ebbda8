using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Opens and closes a window with a short fade and slide. The window stays active while it
    /// closes and is deactivated when the fade ends; a closing window takes no input.
    /// </summary>
    [DisallowMultipleComponent]
    public class WTWindowTransition : MonoBehaviour
    {
        enum State { Closed, Opening, Open, Closing }

        public float openSeconds = 0.11f;
        public float closeSeconds = 0.09f;
        public float openOffsetPixels = 10f;
        public float closeOffsetPixels = 10f;

        State state = State.Closed;
        float elapsed;
        bool restKnown;
        Vector2 restPosition;
        CanvasGroup group;
        Action onHidden;

        // Opening or open: the window counts as shown from the first frame of its fade.
        public bool IsOpen => gameObject.activeSelf && (state == State.Open || state == State.Opening);
        public bool IsClosing => gameObject.activeSelf && state == State.Closing;
        public bool IsTransitioning => gameObject.activeSelf && (state == State.Opening || state == State.Closing);
        public bool IsInteractable => IsOpen;

        public void Configure(float openSeconds, float closeSeconds, float openOffsetPixels, float closeOffsetPixels)
        {
            this.openSeconds = Mathf.Max(0f, openSeconds);
            this.closeSeconds = Mathf.Max(0f, closeSeconds);
            this.openOffsetPixels = openOffsetPixels;
            this.closeOffsetPixels = closeOffsetPixels;
        }

        // Takes whatever the window shows now as its settled state.
        public void InitializeFromCurrentState()
        {
            Settle();
            state = gameObject.activeSelf ? State.Open : State.Closed;
        }

        public void ShowAnimated()
        {
            if (IsOpen) return;
            // A window reopened while closing starts its fade from the settled place.
            Settle();
            onHidden = null;
            state = State.Opening;
            elapsed = 0f;
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            RememberRest();
            Apply(0f);
            if (openSeconds <= 0f) Finish();
        }

        public void HideAnimated()
        {
            HideAnimated(null);
        }

        // onHiddenCallback runs once the window is gone (at once when it is already hidden).
        public void HideAnimated(Action onHiddenCallback)
        {
            if (!gameObject.activeSelf || state == State.Closed)
            {
                state = State.Closed;
                if (gameObject.activeSelf) gameObject.SetActive(false);
                onHiddenCallback?.Invoke();
                return;
            }
            if (state == State.Closing)
            {
                onHidden += onHiddenCallback;
                return;
            }
            Settle();
            RememberRest();
            onHidden = onHiddenCallback;
            state = State.Closing;
            elapsed = 0f;
            if (closeSeconds <= 0f) Finish();
        }

        public void HideImmediate()
        {
            Settle();
            state = State.Closed;
            if (gameObject.activeSelf) gameObject.SetActive(false);
            Action callback = onHidden;
            onHidden = null;
            callback?.Invoke();
        }

        void OnEnable()
        {
            // Shown by someone else (SetActive): it is simply open.
            if (state == State.Closed) state = State.Open;
        }

        void OnDisable()
        {
            // Hidden by someone else mid-fade: put it back where it rests, closed.
            Settle();
            state = State.Closed;
        }

        void Update()
        {
            if (state != State.Opening && state != State.Closing) return;
            elapsed += Time.unscaledDeltaTime;
            float duration = state == State.Opening ? openSeconds : closeSeconds;
            float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            Apply(t);
            if (t >= 1f) Finish();
        }

        void RememberRest()
        {
            if (restKnown) return;
            RectTransform rect = transform as RectTransform;
            if (rect != null) restPosition = rect.anchoredPosition;
            restKnown = true;
        }

        // t runs 0..1 through the current fade.
        void Apply(float t)
        {
            if (group == null) group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            RectTransform rect = transform as RectTransform;
            float eased = 1f - (1f - t) * (1f - t);
            if (state == State.Opening)
            {
                group.alpha = eased;
                group.interactable = true;
                if (rect != null) rect.anchoredPosition = restPosition + new Vector2(0f, -openOffsetPixels * (1f - eased));
            }
            else if (state == State.Closing)
            {
                group.alpha = 1f - eased;
                group.interactable = false;
                if (rect != null) rect.anchoredPosition = restPosition + new Vector2(0f, -closeOffsetPixels * eased);
            }
        }

        void Finish()
        {
            if (state == State.Opening)
            {
                Settle();
                state = State.Open;
            }
            else if (state == State.Closing)
            {
                HideImmediate();
            }
        }

        // Back to the resting place, fully visible, taking input.
        void Settle()
        {
            RectTransform rect = transform as RectTransform;
            if (restKnown && rect != null) rect.anchoredPosition = restPosition;
            restKnown = false;
            if (group == null) group = GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.alpha = 1f;
                group.interactable = true;
            }
        }
    }
}
